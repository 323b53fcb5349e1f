/*
 * Turns guild screens and server replies into translation keys, each a string beginning with
 * "gremio.". The constants are fixed interface keys, grouped by their second segment: accion for
 * actions, campo for input fields, estado for empty or waiting states, seccion for panels, formato
 * for formatted lines, permiso for rank permissions and cuota for quota text. Operacion and
 * ClaveMotivo map the protocol's OperacionGremio and MotivoOperacionGremio values to keys. Each
 * has a catch-all key for values its switch does not list, so neither method throws. Nothing here
 * looks a key up; every member only returns the key string.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Gremios, lado cliente: las claves de traducción de la interfaz y los rótulos de
/// las operaciones y de los motivos que devuelve el servidor. Los motivos se
/// traducen aquí, nunca se muestran crudos.
/// </summary>
internal static class ClavesGremioCliente
{
  /// <summary>
  /// Action keys share the gremio.accion. prefix and are separate from the gremio.operacion. keys
  /// that Operacion returns. The action label Crear and the operation name for
  /// OperacionGremio.Crear are therefore two different keys.
  /// </summary>
  public const string Abrir = "gremio.accion.abrir";
  public const string Cerrar = "gremio.accion.cerrar";
  public const string Actualizar = "gremio.accion.actualizar";
  public const string Titulo = "gremio.titulo";
  /// <summary>
  /// Motivo is a field key under campo, distinct from the gremio.motivo. keys that ClaveMotivo
  /// returns. MotivoPredeterminado does share that gremio.motivo. prefix, yet no case of
  /// ClaveMotivo produces it.
  /// </summary>
  public const string Motivo = "gremio.campo.motivo";
  public const string MotivoPredeterminado = "gremio.motivo.predeterminado";
  public const string SinRespuesta = "gremio.estado.sin_respuesta";
  public const string FormatoResultado = "gremio.formato.resultado";
  public const string Resumen = "gremio.seccion.resumen";
  public const string Miembros = "gremio.seccion.miembros";
  public const string Rangos = "gremio.seccion.rangos";
  public const string Almacen = "gremio.seccion.almacen";
  public const string IdGremio = "gremio.campo.id";
  public const string ConsultarId = "gremio.accion.consultar_id";
  public const string SinFicha = "gremio.estado.sin_ficha";
  public const string FormatoFicha = "gremio.formato.ficha";
  public const string FormatoMiembro = "gremio.formato.miembro";
  public const string FormatoFecha = "gremio.formato.fecha";
  public const string Crear = "gremio.accion.crear";
  public const string Nombre = "gremio.campo.nombre";
  public const string Disolver = "gremio.accion.disolver";
  public const string Salir = "gremio.accion.salir";
  public const string Invitaciones = "gremio.seccion.invitaciones";
  public const string SinInvitaciones = "gremio.estado.sin_invitaciones";
  public const string FormatoInvitacion = "gremio.formato.invitacion";
  public const string Aceptar = "gremio.accion.aceptar";
  public const string Rechazar = "gremio.accion.rechazar";
  public const string MiembrosActuales = "gremio.seccion.miembros_actuales";
  public const string Rango = "gremio.campo.rango";
  public const string CambiarRango = "gremio.accion.cambiar_rango";
  public const string Expulsar = "gremio.accion.expulsar";
  public const string Traspasar = "gremio.accion.traspasar";
  public const string JugadoresVisibles = "gremio.seccion.jugadores_visibles";
  public const string SinJugadoresVisibles = "gremio.estado.sin_jugadores_visibles";
  public const string Invitar = "gremio.accion.invitar";
  /// <summary>
  /// Two keys exist for an empty list of offerable ranks, one plain and one with a _lider suffix.
  /// Nothing in this class chooses between them.
  /// </summary>
  public const string SinRangosOfrecibles = "gremio.estado.sin_rangos_ofrecibles";
  public const string SinRangosOfreciblesLider = "gremio.estado.sin_rangos_ofrecibles_lider";
  public const string SinRangos = "gremio.estado.sin_rangos";
  public const string FormatoRango = "gremio.formato.rango";
  /// <summary>
  /// Four permission keys, one per permiso entry: invitar, expulsar, anuncios and guerras. A
  /// further rank permission would need its own key under the same prefix.
  /// </summary>
  public const string PermisoInvitar = "gremio.permiso.invitar";
  public const string PermisoExpulsar = "gremio.permiso.expulsar";
  public const string PermisoAnuncios = "gremio.permiso.anuncios";
  public const string PermisoGuerras = "gremio.permiso.guerras";
  public const string CrearRango = "gremio.accion.crear_rango";
  public const string RenombrarRango = "gremio.accion.renombrar_rango";
  public const string GuardarPermisos = "gremio.accion.guardar_permisos";
  public const string EliminarRango = "gremio.accion.eliminar_rango";
  /// <summary>
  /// The withdrawal-limit group has one section, one empty state, one line format and three
  /// actions. The action suffixes declarar_limite, cambiar_limite and quitar_limite match the
  /// suffixes of the corresponding Operacion keys, which differ only in the accion or operacion
  /// segment.
  /// </summary>
  public const string Limites = "gremio.seccion.limites";
  public const string SinLimites = "gremio.estado.sin_limites";
  public const string FormatoLimite = "gremio.formato.limite";
  public const string Objeto = "gremio.campo.objeto";
  public const string Cantidad = "gremio.campo.cantidad";
  public const string PeriodoHoras = "gremio.campo.periodo_horas";
  public const string DeclararLimite = "gremio.accion.declarar_limite";
  public const string CambiarLimite = "gremio.accion.cambiar_limite";
  public const string QuitarLimite = "gremio.accion.quitar_limite";
  /// <summary>
  /// Bag and stock are two sections that share the single empty-state key SinObjetos. Each has its
  /// own line format, FormatoObjetoBolsa or FormatoExistencia, while Depositar and Retirar serve as
  /// their actions.
  /// </summary>
  public const string Bolsa = "gremio.seccion.bolsa";
  public const string Existencias = "gremio.seccion.existencias";
  public const string SinObjetos = "gremio.estado.sin_objetos";
  public const string FormatoObjetoBolsa = "gremio.formato.objeto_bolsa";
  public const string FormatoExistencia = "gremio.formato.existencia";
  public const string Depositar = "gremio.accion.depositar";
  public const string Retirar = "gremio.accion.retirar";
  /// <summary>
  /// Quota texts use their own cuota segment rather than estado. Only the line format FormatoCuota
  /// sits under formato.
  /// </summary>
  public const string CuotaNoDisponible = "gremio.cuota.no_disponible";
  public const string FormatoCuota = "gremio.formato.cuota";
  public const string CuotaServidor = "gremio.cuota.servidor";

  /// <summary>
  /// Maps each listed OperacionGremio to a gremio.operacion. key. Suffixes do not always repeat the
  /// enum name: TraspasarLiderazgo gives traspasar_liderazgo, but DeclararLimiteRetirada gives
  /// declarar_limite and DepositarAlmacen gives depositar, so a key cannot be rebuilt from the
  /// name. For example, Operacion(OperacionGremio.RetirarAlmacen) returns gremio.operacion.retirar.
  /// Any value without a case, including an integer cast to the enum that matches no member,
  /// returns gremio.operacion.desconocida. ClaveMotivo below works the same way for reasons, with
  /// gremio.motivo.desconocido as its catch-all. A new enum member needs its own case in either
  /// switch, or it falls to the catch-all.
  /// </summary>
  public static string Operacion(OperacionGremio operacion) => operacion switch
  {
    OperacionGremio.Crear => "gremio.operacion.crear",
    OperacionGremio.Disolver => "gremio.operacion.disolver",
    OperacionGremio.Invitar => "gremio.operacion.invitar",
    OperacionGremio.AceptarInvitacion => "gremio.operacion.aceptar_invitacion",
    OperacionGremio.RechazarInvitacion => "gremio.operacion.rechazar_invitacion",
    OperacionGremio.Expulsar => "gremio.operacion.expulsar",
    OperacionGremio.Salir => "gremio.operacion.salir",
    OperacionGremio.TraspasarLiderazgo => "gremio.operacion.traspasar_liderazgo",
    OperacionGremio.CrearRango => "gremio.operacion.crear_rango",
    OperacionGremio.CambiarNombreRango => "gremio.operacion.cambiar_nombre_rango",
    OperacionGremio.CambiarPermisosRango => "gremio.operacion.cambiar_permisos_rango",
    OperacionGremio.EliminarRango => "gremio.operacion.eliminar_rango",
    OperacionGremio.CambiarRangoMiembro => "gremio.operacion.cambiar_rango_miembro",
    OperacionGremio.DeclararLimiteRetirada => "gremio.operacion.declarar_limite",
    OperacionGremio.CambiarLimiteRetirada => "gremio.operacion.cambiar_limite",
    OperacionGremio.QuitarLimiteRetirada => "gremio.operacion.quitar_limite",
    OperacionGremio.DepositarAlmacen => "gremio.operacion.depositar",
    OperacionGremio.RetirarAlmacen => "gremio.operacion.retirar",
    _ => "gremio.operacion.desconocida",
  };

  /// <summary>
  /// Motivo de una operación de gremio como clave de traducción.
  /// </summary>
  public static string ClaveMotivo(MotivoOperacionGremio motivo) => motivo switch
  {
    MotivoOperacionGremio.Permitida => "gremio.motivo.permitida",
    MotivoOperacionGremio.IdentificadorInvalido => "gremio.motivo.identificador_invalido",
    MotivoOperacionGremio.NombreInvalido => "gremio.motivo.nombre_invalido",
    MotivoOperacionGremio.NombreYaUsado => "gremio.motivo.nombre_ya_usado",
    MotivoOperacionGremio.YaPerteneceAGremio => "gremio.motivo.ya_pertenece",
    MotivoOperacionGremio.GremioNoEncontrado => "gremio.motivo.gremio_no_encontrado",
    MotivoOperacionGremio.SoloLiderPuedeDisolver => "gremio.motivo.solo_lider_disuelve",
    MotivoOperacionGremio.AlmacenNoVacio => "gremio.motivo.almacen_no_vacio",
    MotivoOperacionGremio.SinPermisoInvitar => "gremio.motivo.sin_permiso_invitar",
    MotivoOperacionGremio.InvitacionPropia => "gremio.motivo.invitacion_propia",
    MotivoOperacionGremio.InvitadoYaPerteneceAGremio => "gremio.motivo.invitado_ya_pertenece",
    MotivoOperacionGremio.InvitacionCaducada => "gremio.motivo.invitacion_caducada",
    MotivoOperacionGremio.InvitacionNoEncontrada => "gremio.motivo.invitacion_no_encontrada",
    MotivoOperacionGremio.SinPermisoExpulsar => "gremio.motivo.sin_permiso_expulsar",
    MotivoOperacionGremio.MiembroNoEncontrado => "gremio.motivo.miembro_no_encontrado",
    MotivoOperacionGremio.LiderDebeTraspasarAntes => "gremio.motivo.lider_debe_traspasar",
    MotivoOperacionGremio.SoloLiderActualPuedeTraspasar => "gremio.motivo.solo_lider_traspasa",
    MotivoOperacionGremio.NuevoLiderNoEsMiembro => "gremio.motivo.nuevo_lider_no_miembro",
    MotivoOperacionGremio.ErrorPersistencia => "gremio.motivo.error_persistencia",
    MotivoOperacionGremio.MotivoInvalido => "gremio.motivo.motivo_invalido",
    MotivoOperacionGremio.NombreRangoInvalido => "gremio.motivo.nombre_rango_invalido",
    MotivoOperacionGremio.NombreRangoYaUsado => "gremio.motivo.nombre_rango_ya_usado",
    MotivoOperacionGremio.RangoNoEncontrado => "gremio.motivo.rango_no_encontrado",
    MotivoOperacionGremio.SoloLiderPuedeAdministrarRangos => "gremio.motivo.solo_lider_administra_rangos",
    MotivoOperacionGremio.RangoEnUso => "gremio.motivo.rango_en_uso",
    MotivoOperacionGremio.LimiteRetiradaYaDeclarado => "gremio.motivo.limite_ya_declarado",
    MotivoOperacionGremio.LimiteRetiradaNoEncontrado => "gremio.motivo.limite_no_encontrado",
    MotivoOperacionGremio.ObjetoInvalido => "gremio.motivo.objeto_invalido",
    MotivoOperacionGremio.ObjetoNoEncontrado => "gremio.motivo.objeto_no_encontrado",
    MotivoOperacionGremio.CantidadInvalida => "gremio.motivo.cantidad_invalida",
    MotivoOperacionGremio.PeriodoInvalido => "gremio.motivo.periodo_invalido",
    MotivoOperacionGremio.PersonajeNoPerteneceAlGremio => "gremio.motivo.personaje_no_pertenece",
    MotivoOperacionGremio.InstanciaNoEncontrada => "gremio.motivo.instancia_no_encontrada",
    MotivoOperacionGremio.ObjetoVinculado => "gremio.motivo.objeto_vinculado",
    MotivoOperacionGremio.ContenedorNoAdmitido => "gremio.motivo.contenedor_no_admitido",
    MotivoOperacionGremio.EstadoIndividualSinPieza => "gremio.motivo.estado_sin_pieza",
    MotivoOperacionGremio.ExistenciaNoEncontrada => "gremio.motivo.existencia_no_encontrada",
    MotivoOperacionGremio.CantidadNoDisponible => "gremio.motivo.cantidad_no_disponible",
    MotivoOperacionGremio.SinPermisoRetirar => "gremio.motivo.sin_permiso_retirar",
    MotivoOperacionGremio.LimiteAgotado => "gremio.motivo.limite_agotado",
    MotivoOperacionGremio.RangoSuperiorAlInvitador => "gremio.motivo.rango_superior_al_invitador",
    _ => "gremio.motivo.desconocido",
  };
}

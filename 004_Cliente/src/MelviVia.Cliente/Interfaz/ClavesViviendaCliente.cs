/*
 * Turns housing operations and their outcome reasons into fixed dotted text keys under the
 * "vivienda." prefix. It also holds constant keys for the actions, fields and states of the
 * housing interface. Both methods are pure switches over enums from the shared protocol namespace.
 * They keep no state and can be called in any order.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Every member is either a compile-time constant or a stateless lookup, so the class needs no
/// instance, and its const fields can be used in constant contexts such as switch labels.
/// </summary>
internal static class ClavesViviendaCliente
{
    /// <summary>
    /// Keys are lowercase dotted paths grouped by their second segment (accion, titulo, campo,
    /// motivo, estado, formato, operacion), and every key defined in this class keeps the
    /// "vivienda." first segment.
    /// </summary>
    public const string Abrir = "vivienda.accion.abrir";
    public const string Cerrar = "vivienda.accion.cerrar";
    public const string Actualizar = "vivienda.accion.actualizar";
    public const string Titulo = "vivienda.titulo";
    public const string Motivo = "vivienda.campo.motivo";
    /// <summary>
    /// This key is separate from everything ClaveMotivo returns, so no reason value ever produces
    /// it; ClaveMotivo falls back to "vivienda.motivo.desconocido" instead.
    /// </summary>
    public const string MotivoPredeterminado = "vivienda.motivo.predeterminado";
    public const string SinRespuesta = "vivienda.estado.sin_respuesta";
    public const string FormatoResultado = "vivienda.formato.resultado";

    /// <summary>
    /// The key text does not always mirror the member name: PagarMantenimiento gives
    /// "vivienda.operacion.pagar" and AdquirirSedeGremio gives "vivienda.operacion.adquirir_sede".
    /// Any value without its own arm, such as a newly added member or an integer cast to the enum,
    /// falls to the discard arm and yields "vivienda.operacion.desconocida" rather than throwing. A
    /// new operation therefore needs its own arm here to get a distinct key.
    /// </summary>
    public static string Operacion(OperacionVivienda operacion) => operacion switch
    {
        OperacionVivienda.AdquirirPersonal => "vivienda.operacion.adquirir_personal",
        OperacionVivienda.AdquirirSedeGremio => "vivienda.operacion.adquirir_sede",
        OperacionVivienda.AdquirirSingular => "vivienda.operacion.adquirir_singular",
        OperacionVivienda.Renunciar => "vivienda.operacion.renunciar",
        OperacionVivienda.PagarMantenimiento => "vivienda.operacion.pagar",
        OperacionVivienda.Entrar => "vivienda.operacion.entrar",
        OperacionVivienda.Salir => "vivienda.operacion.salir",
        OperacionVivienda.Colocar => "vivienda.operacion.colocar",
        OperacionVivienda.Mover => "vivienda.operacion.mover",
        OperacionVivienda.Recoger => "vivienda.operacion.recoger",
        OperacionVivienda.ConcederPermiso => "vivienda.operacion.conceder_permiso",
        OperacionVivienda.RevocarPermiso => "vivienda.operacion.revocar_permiso",
        OperacionVivienda.RecuperarDeposito => "vivienda.operacion.recuperar_deposito",
        _ => "vivienda.operacion.desconocida"
    };

    /// <summary>
    /// Covers the success value Permitida as well as each listed failure reason, so a result can be
    /// labelled whatever its outcome. As in Operacion, names are often shortened:
    /// SoloLiderPuedeAdministrarSede gives "vivienda.motivo.solo_lider_sede" and
    /// LimiteSingularesCuenta gives "vivienda.motivo.limite_singulares". Any unlisted or
    /// out-of-range value returns "vivienda.motivo.desconocido" instead of throwing.
    /// </summary>
    public static string ClaveMotivo(MotivoOperacionVivienda motivo) => motivo switch
    {
        MotivoOperacionVivienda.Permitida => "vivienda.motivo.permitida",
        MotivoOperacionVivienda.IdentificadorInvalido => "vivienda.motivo.identificador_invalido",
        MotivoOperacionVivienda.CantidadInvalida => "vivienda.motivo.cantidad_invalida",
        MotivoOperacionVivienda.PlantillaInvalida => "vivienda.motivo.plantilla_invalida",
        MotivoOperacionVivienda.PuertaInvalida => "vivienda.motivo.puerta_invalida",
        MotivoOperacionVivienda.ZonaInvalida => "vivienda.motivo.zona_invalida",
        MotivoOperacionVivienda.CategoriaInvalida => "vivienda.motivo.categoria_invalida",
        MotivoOperacionVivienda.ColocacionInvalida => "vivienda.motivo.colocacion_invalida",
        MotivoOperacionVivienda.MotivoInvalido => "vivienda.motivo.motivo_invalido",
        MotivoOperacionVivienda.ViviendaNoEncontrada => "vivienda.motivo.vivienda_no_encontrada",
        MotivoOperacionVivienda.PropietarioNoEncontrado => "vivienda.motivo.propietario_no_encontrado",
        MotivoOperacionVivienda.GremioNoEncontrado => "vivienda.motivo.gremio_no_encontrado",
        MotivoOperacionVivienda.SoloLiderPuedeAdministrarSede => "vivienda.motivo.solo_lider_sede",
        MotivoOperacionVivienda.SoloPropietarioPuedeAdministrar => "vivienda.motivo.solo_propietario",
        MotivoOperacionVivienda.ViviendaYaAdquirida => "vivienda.motivo.ya_adquirida",
        MotivoOperacionVivienda.PuertaSingularOcupada => "vivienda.motivo.puerta_singular_ocupada",
        MotivoOperacionVivienda.LimiteSingularesCuenta => "vivienda.motivo.limite_singulares",
        MotivoOperacionVivienda.AdjudicacionSingularNoDisponible => "vivienda.motivo.singular_no_disponible",
        MotivoOperacionVivienda.SinMoneda => "vivienda.motivo.sin_moneda",
        MotivoOperacionVivienda.AccesoDenegado => "vivienda.motivo.acceso_denegado",
        MotivoOperacionVivienda.PermisoInvalido => "vivienda.motivo.permiso_invalido",
        MotivoOperacionVivienda.PermisoYaConcedido => "vivienda.motivo.permiso_ya_concedido",
        MotivoOperacionVivienda.PermisoNoEncontrado => "vivienda.motivo.permiso_no_encontrado",
        MotivoOperacionVivienda.SujetoNoEncontrado => "vivienda.motivo.sujeto_no_encontrado",
        MotivoOperacionVivienda.ColocacionNoEncontrada => "vivienda.motivo.colocacion_no_encontrada",
        MotivoOperacionVivienda.PlantillaNoEncontrada => "vivienda.motivo.plantilla_no_encontrada",
        MotivoOperacionVivienda.PlantillaInconsistente => "vivienda.motivo.plantilla_inconsistente",
        MotivoOperacionVivienda.CasillaNoTransitable => "vivienda.motivo.casilla_no_transitable",
        MotivoOperacionVivienda.FueraDeZona => "vivienda.motivo.fuera_de_zona",
        MotivoOperacionVivienda.CategoriaNoPermitida => "vivienda.motivo.categoria_no_permitida",
        MotivoOperacionVivienda.Colision => "vivienda.motivo.colision",
        MotivoOperacionVivienda.CapacidadSuperada => "vivienda.motivo.capacidad_superada",
        MotivoOperacionVivienda.LimiteColocacionesSuperado => "vivienda.motivo.limite_colocaciones",
        MotivoOperacionVivienda.LimiteLucesSuperado => "vivienda.motivo.limite_luces",
        MotivoOperacionVivienda.SinPermiso => "vivienda.motivo.sin_permiso",
        MotivoOperacionVivienda.InstanciaInventarioNoEncontrada => "vivienda.motivo.instancia_no_encontrada",
        MotivoOperacionVivienda.CantidadNoDisponible => "vivienda.motivo.cantidad_no_disponible",
        MotivoOperacionVivienda.ContenedorInventarioNoAdmitido => "vivienda.motivo.contenedor_no_admitido",
        MotivoOperacionVivienda.ObjetoVinculado => "vivienda.motivo.objeto_vinculado",
        MotivoOperacionVivienda.EstadoIndividualSinPieza => "vivienda.motivo.estado_sin_pieza",
        MotivoOperacionVivienda.PiezaDuplicada => "vivienda.motivo.pieza_duplicada",
        MotivoOperacionVivienda.ExistenciaNoEncontrada => "vivienda.motivo.existencia_no_encontrada",
        MotivoOperacionVivienda.DestinoNoEsPropietario => "vivienda.motivo.destino_no_propietario",
        MotivoOperacionVivienda.NoEstaEnVivienda => "vivienda.motivo.no_esta_en_vivienda",
        MotivoOperacionVivienda.IdentificadorRepetido => "vivienda.motivo.identificador_repetido",
        MotivoOperacionVivienda.ErrorPersistencia => "vivienda.motivo.error_persistencia",
        _ => "vivienda.motivo.desconocido"
    };
}

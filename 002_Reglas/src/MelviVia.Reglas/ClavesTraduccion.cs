/*
 * Declares the translation keys for player-visible text as string constants, grouped in nested
 * static classes by game area, and gathers them all by reflection. Todas creates an empty list and
 * hands it to Recolectar. Recolectar adds the value of each public string constant in a type, then
 * recurses into that type's public nested types, so a constant added to any nested class is picked
 * up with no registration step. Only const fields are gathered; a static readonly string, or a
 * method such as Tienda.ClavePrecio, is not. Many values are dotted paths: area first, then often
 * a kind such as error, aviso, estado or accion, then a name.
 */
namespace MelviVia.Reglas;

/// <summary>Claves fuertemente tipadas de texto visible configurable por datos.</summary>
public static class ClavesTraduccion
{
    /// <summary>Todas las claves declaradas, para verificar la consistencia de los árboles de
    /// traducción.</summary>
    public static IReadOnlyList<string> Todas()
    {
        // A new list is built on each call, so each call repeats the reflection walk over every
        // nested class. A caller that checks keys often can keep the returned list instead of
        // calling again.
        List<string> claves = new();
        // The walk starts at the outer class, so its own constants come first if it declares any,
        // followed by those of each nested class reached through Recolectar. Each constant adds
        // one entry, so a value declared under two member names would appear twice; nothing here
        // removes duplicates.
        Recolectar(typeof(ClavesTraduccion), claves);
        // Reflection does not promise declaration order for fields or nested types, so a
        // consistency check should compare this result as a set rather than by position.
        return claves;
    }

    /// <summary>
    /// Recursive helper. All levels append to the one destination list passed in, fields of the
    /// current type before its nested types. The depth of the recursion is the depth of class
    /// nesting, which here is one level below ClavesTraduccion.
    /// </summary>
    private static void Recolectar(Type tipo, List<string> destino)
    {
        // Public, Static and FlattenHierarchy select public static fields, including public static
        // ones inherited from base types. The nested classes here are static, so they derive only
        // from object, which contributes none.
        foreach (System.Reflection.FieldInfo? campo in tipo.GetFields(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.FlattenHierarchy))
        {
            // IsLiteral is true only for const fields, and IsInitOnly marks readonly fields, so
            // together they keep constants and exclude static readonly ones. GetRawConstantValue
            // reads the compile-time value, and the type pattern then skips any constant that is
            // not a string, for example an int const.
            if (campo is not null && campo.IsLiteral && !campo.IsInitOnly
                && campo.GetRawConstantValue() is string valor)
            {
                // Only the value is stored, not the field or class name, so the result cannot say
                // which member a key came from.
                destino.Add(valor);
            }
        }

        // GetNestedTypes with Public returns only the public types nested directly in this type;
        // the recursive call is what reaches deeper levels. A nested class that is not public
        // would be skipped along with all its constants.
        foreach (Type anidado in tipo.GetNestedTypes(System.Reflection.BindingFlags.Public))
        {
            // The same destination list is passed down, so keys from every level end up in the
            // single list returned by Todas.
            Recolectar(anidado, destino);
        }
    }

    /// <summary>
    /// Character creation and loading failures. Every value sits under personaje.error.
    /// </summary>
    public static class Personaje
    {
        public const string NombreEnUso = "personaje.error.nombre_en_uso";
        public const string VocacionEnUso = "personaje.error.vocacion_en_uso";
        public const string VocacionNoDisponible = "personaje.error.vocacion_no_disponible";
        public const string OrigenInvalido = "personaje.error.origen_invalido";
        public const string NoPertenece = "personaje.error.no_pertenece";
        public const string DatosInvalidos = "personaje.error.datos_invalidos";
        public const string GuardadoPendiente = "personaje.error.guardado_pendiente";
    }

    /// <summary>
    /// The middle segment of the session keys spans four kinds: error, aviso, expulsado and estado.
    /// The kind is part of the key itself.
    /// </summary>
    public static class Sesion
    {
        public const string Credenciales = "sesion.error.credenciales";
        public const string CuentaSuspendida = "sesion.error.cuenta_suspendida";
        public const string TokenInvalido = "sesion.error.token_invalido";
        /// <summary>Aviso no sancionador: la sesión murió por el proceso, no por la conexión. El
        /// jugador ve el aviso ANTES del acceso para no arrastrar un restaurado antiguo.</summary>
        public const string ServidorReiniciado = "sesion.aviso.servidor_reiniciado";
        public const string DemasiadosIntentos = "sesion.error.demasiados_intentos";
        public const string ExpulsadoOtraSesion = "sesion.expulsado.otra_sesion";
        public const string ExpulsadoGenerico = "sesion.expulsado.generico";
        /// <summary>
        /// Separate from Entrada.Autenticando, whose value is entrada.estado.autenticando. The
        /// member names match, but the keys differ, so each needs its own translation.
        /// </summary>
        public const string Autenticando = "sesion.estado.autenticando";
        public const string ContrasenaCambiada = "sesion.aviso.contrasena_cambiada";
    }

    /// <summary>
    /// Network keys. One condition can have both an error key and an aviso key: ServidorLleno is
    /// red.error.servidor_lleno and EsperandoSitio is red.aviso.servidor_lleno, which differ only
    /// in the kind segment.
    /// </summary>
    public static class Red
    {
        public const string VersionIncompatible = "red.error.version_incompatible";
        public const string Protocolo = "red.error.protocolo";
        public const string SinConexion = "red.error.sin_conexion";
        /// <summary>
        /// Separate from Entrada.Reanudando, whose value is entrada.estado.reanudando.
        /// </summary>
        public const string Reanudando = "red.estado.reanudando";
        public const string Conectado = "red.estado.conectado";
        /// <summary>Razón que el cliente muestra cuando el servidor corta la sesión con
        /// <c>Desconexion</c>. No es aviso: el juego vuelve a la entrada.</summary>
        public const string Expulsado = "red.error.expulsado";
        public const string OrdenNoCompletada = "red.error.orden_no_completada";
        public const string DemasiadasOrdenes = "red.error.demasiadas_ordenes";
        /// <summary>
        /// red.aviso.servidor_reiniciando is not the same key as Sesion.ServidorReiniciado,
        /// sesion.aviso.servidor_reiniciado; the two differ in both area and ending.
        /// </summary>
        public const string ServidorReiniciando = "red.aviso.servidor_reiniciando";
        public const string ConexionLenta = "red.error.conexion_lenta";
        public const string Inactividad = "red.error.inactividad";
        /// <summary>Servidor lleno. No es aviso: es la razón de la espera y la
        /// del corte de la conexión cuando ni siquiera se espera.</summary>
        public const string ServidorLleno = "red.error.servidor_lleno";
        /// <summary>Aviso mientras se espera puesto en una cola llena: es el estado principal, no
        /// un mensaje pasajero.</summary>
        public const string EsperandoSitio = "red.aviso.servidor_lleno";
    }

    /// <summary>
    /// Name validation failures, all under nombre.error. EnUso here is nombre.error.en_uso, a
    /// different key from Personaje.NombreEnUso, personaje.error.nombre_en_uso.
    /// </summary>
    public static class Nombre
    {
        public const string Vacio = "nombre.error.vacio";
        public const string EspaciosAlrededor = "nombre.error.espacios_alrededor";
        public const string Longitud = "nombre.error.longitud";
        public const string Caracteres = "nombre.error.caracteres";
        public const string DemasiadosEspacios = "nombre.error.demasiados_espacios";
        public const string Reservado = "nombre.error.reservado";
        public const string EnUso = "nombre.error.en_uso";
    }

    /// <summary>
    /// Account errors under cuenta.error. ContrasenaCorta and ContrasenaInvalida are separate keys,
    /// so a password that is too short and one rejected for another reason can read differently.
    /// </summary>
    public static class Cuenta
    {
        public const string CorreoInvalido = "cuenta.error.correo_invalido";
        public const string CorreoEnUso = "cuenta.error.correo_en_uso";
        public const string ContrasenaCorta = "cuenta.error.contrasena_corta";
        public const string ContrasenaInvalida = "cuenta.error.contrasena_invalida";
    }

    /// <summary>
    /// Entry screen keys: login and registration fields, actions, progress states, the character
    /// list, character creation, options and password change. Most values start with entrada, but
    /// the three privacy keys use the cliente prefix.
    /// </summary>
    public static class Entrada
    {
        public const string Titulo = "entrada.titulo";
        public const string Subtitulo = "entrada.subtitulo";
        public const string Correo = "entrada.campo.correo";
        public const string Contrasena = "entrada.campo.contrasena";
        public const string ConfirmarContrasena = "entrada.campo.confirmar_contrasena";
        public const string Entrar = "entrada.accion.entrar";
        public const string MostrarRegistro = "entrada.accion.mostrar_registro";
        public const string Registrar = "entrada.accion.registrar";
        public const string Opciones = "entrada.accion.opciones";
        public const string Volver = "entrada.accion.volver";
        public const string Conectando = "entrada.estado.conectando";
        public const string Registrando = "entrada.estado.registrando";
        public const string Autenticando = "entrada.estado.autenticando";
        public const string CargandoPersonajes = "entrada.estado.cargando_personajes";
        public const string Creando = "entrada.estado.creando";
        public const string Entrando = "entrada.estado.entrando";
        public const string Reanudando = "entrada.estado.reanudando";
        public const string ContrasenasDistintas = "entrada.error.contrasenas_distintas";
        /// <summary>
        /// These three keys sit under cliente.privacidad rather than entrada. A translation tree
        /// must hold them in that branch even though they are grouped with the entry screens here.
        /// </summary>
        public const string PrivacidadTitulo = "cliente.privacidad.titulo";
        public const string PrivacidadResumen = "cliente.privacidad.resumen";
        public const string PrivacidadEnlace = "cliente.privacidad.enlace";
        public const string PersonajesTitulo = "entrada.personajes.titulo";
        public const string PersonajesSubtitulo = "entrada.personajes.subtitulo";
        public const string RanuraVacia = "entrada.personajes.ranura_vacia";
        public const string Nivel = "entrada.personajes.nivel";
        public const string UltimaConexion = "entrada.personajes.ultima_conexion";
        public const string Nunca = "entrada.personajes.nunca";
        public const string CrearTitulo = "entrada.crear.titulo";
        public const string Vocacion = "entrada.crear.vocacion";
        public const string Origen = "entrada.crear.origen";
        public const string Nombre = "entrada.crear.nombre";
        public const string Crear = "entrada.crear.accion";
        public const string Cancelar = "entrada.crear.cancelar";
        public const string OpcionesTitulo = "entrada.opciones.titulo";
        public const string Idioma = "entrada.opciones.idioma";
        public const string Volumen = "entrada.opciones.volumen";
        /// <summary>Escala fija de la interfaz.</summary>
        public const string Escala = "entrada.opciones.escala";
        /// <summary>Alternar a pantalla completa. Estado guardado junto al idioma y el volumen.</summary>
        public const string PantallaCompleta = "entrada.opciones.pantalla_completa";
        /// <summary>Recordar el correo en este equipo. No guarda la contraseña.</summary>
        public const string RecordarCorreo = "entrada.opciones.recordar_correo";
        /// <summary>Etiqueta corta en la propia pantalla de acceso.</summary>
        public const string RecordarCredenciales = "entrada.acceso.recordar_credenciales";
        /// <summary>
        /// Guardar sits under entrada.opciones with the option labels above. RecordarCredenciales,
        /// just above it, uses entrada.acceso instead.
        /// </summary>
        public const string Guardar = "entrada.opciones.guardar";
        /// <summary>
        /// The password change keys use entrada.contrasena. Their member names start with
        /// CambiarContrasena or Contrasena, but the value segments are titulo, abrir, actual, nueva
        /// and cambiar.
        /// </summary>
        public const string CambiarContrasenaTitulo = "entrada.contrasena.titulo";
        public const string CambiarContrasenaAbrir = "entrada.contrasena.abrir";
        public const string ContrasenaActual = "entrada.contrasena.actual";
        public const string ContrasenaNueva = "entrada.contrasena.nueva";
        public const string CambiarContrasenaAccion = "entrada.contrasena.cambiar";
        /// <summary>
        /// Vocation labels for the creation screen live under entrada.vocacion. Vocaciones further
        /// down holds separate vocacion.&lt;id&gt;.nombre keys for the same four ids.
        /// </summary>
        public const string VocacionCombatiente = "entrada.vocacion.combatiente";
        public const string VocacionExplorador = "entrada.vocacion.explorador";
        public const string VocacionArcanista = "entrada.vocacion.arcanista";
        public const string VocacionCustodio = "entrada.vocacion.custodio";
        /// <summary>
        /// Origin labels follow the same pattern under entrada.origen, with four ids: puerto,
        /// manglar, volcanico and cayos.
        /// </summary>
        public const string OrigenPuerto = "entrada.origen.puerto";
        public const string OrigenManglar = "entrada.origen.manglar";
        public const string OrigenVolcanico = "entrada.origen.volcanico";
        public const string OrigenCayos = "entrada.origen.cayos";
        /// <summary>
        /// Each description key extends its label key with a .descripcion segment. For example,
        /// entrada.vocacion.combatiente becomes entrada.vocacion.combatiente.descripcion, so the
        /// shorter key is a dotted prefix of the longer one.
        /// </summary>
        public const string DescripcionCombatiente = "entrada.vocacion.combatiente.descripcion";
        public const string DescripcionExplorador = "entrada.vocacion.explorador.descripcion";
        public const string DescripcionArcanista = "entrada.vocacion.arcanista.descripcion";
        public const string DescripcionCustodio = "entrada.vocacion.custodio.descripcion";
        /// <summary>
        /// The origin descriptions extend the origin labels in the same way, for example
        /// entrada.origen.cayos and entrada.origen.cayos.descripcion.
        /// </summary>
        public const string DescripcionPuerto = "entrada.origen.puerto.descripcion";
        public const string DescripcionManglar = "entrada.origen.manglar.descripcion";
        public const string DescripcionVolcanico = "entrada.origen.volcanico.descripcion";
        public const string DescripcionCayos = "entrada.origen.cayos.descripcion";
        /// <summary>Aclara cuándo el origen se estrena y de dónde nace por defecto.</summary>
        public const string OrigenNota = "entrada.crear.origen_nota";
        /// <summary>Una única vista previa: el cuerpo preview personalizado de la vocación y el origen
        /// elegidos. Antes había un selector de vista previa que repetía la misma imagen y ocupaba el
        /// formulario; al quedarse sólo el cuerpo, el selector sobra.</summary>
        public const string Aspecto = "entrada.crear.aspecto";
        /// <summary>
        /// Language names, keyed by the segments es and en.
        /// </summary>
        public const string IdiomaEspanol = "entrada.idioma.es";
        public const string IdiomaIngles = "entrada.idioma.en";
    }

    /// <summary>Textos del mapa y del diario de encargos. Los propios del carril de
    /// encargos viven en <see cref="EncargoNpc"/>.</summary>
    public static class Diario
    {
        /// <summary>
        /// Map and journal keys under diario. Apart from Titulo, each has a middle segment: accion,
        /// pestana, seccion, estado, formato or mapa.
        /// </summary>
        public const string Titulo = "diario.titulo";
        public const string Abrir = "diario.accion.abrir";
        public const string Cerrar = "diario.accion.cerrar";
        public const string PestanaMapa = "diario.pestana.mapa";
        public const string PestanaDiario = "diario.pestana.diario";
        public const string EnCurso = "diario.seccion.en_curso";
        public const string Terminados = "diario.seccion.terminados";
        public const string NadaEnCurso = "diario.estado.nada_en_curso";
        /// <summary>
        /// Vacio is diario.estado.vacio, distinct from NadaEnCurso in the same estado branch and
        /// from the Vacio keys of Nombre and Contenedores.
        /// </summary>
        public const string Vacio = "diario.estado.vacio";
        public const string Progreso = "diario.formato.progreso";
        public const string SinMapa = "diario.mapa.sin_mapa";
        public const string LeyendaPersonaje = "diario.mapa.leyenda_personaje";
        public const string LeyendaEncargo = "diario.mapa.leyenda_encargo";
    }

    /// <summary>
    /// Single zone name key in the pattern area.id.nombre.
    /// </summary>
    public static class Zona
    {
        public const string PuertoInicial = "zona.puerto_inicial.nombre";
    }

    /// <summary>
    /// Creature name keys in the pattern criatura.&lt;id&gt;.nombre, one per id.
    /// </summary>
    public static class Criatura
    {
        public const string LoboGris = "criatura.lobo_gris.nombre";
        public const string LoboAlfa = "criatura.lobo_alfa.nombre";
        public const string LoboPardo = "criatura.lobo_pardo.nombre";
    }

    /// <summary>
    /// Vocation display names as vocacion.&lt;id&gt;.nombre, separate from the entrada.vocacion
    /// labels used on the creation screen.
    /// </summary>
    public static class Vocaciones
    {
        public const string Combatiente = "vocacion.combatiente.nombre";
        public const string Explorador = "vocacion.explorador.nombre";
        public const string Arcanista = "vocacion.arcanista.nombre";
        public const string Custodio = "vocacion.custodio.nombre";
    }

    /// <summary>
    /// Fifteen status effect name keys, each estado.&lt;id&gt;.nombre, including Desconocido.
    /// </summary>
    public static class Estado
    {
        public const string Veneno = "estado.veneno.nombre";
        public const string Sangrado = "estado.sangrado.nombre";
        public const string Quemadura = "estado.quemadura.nombre";
        public const string Ralentizacion = "estado.ralentizacion.nombre";
        public const string Inmovilizacion = "estado.inmovilizacion.nombre";
        public const string Empuje = "estado.empuje.nombre";
        public const string Atraccion = "estado.atraccion.nombre";
        public const string Silencio = "estado.silencio.nombre";
        public const string Desarme = "estado.desarme.nombre";
        public const string Aturdimiento = "estado.aturdimiento.nombre";
        public const string DebilidadDefensa = "estado.debilidad_defensa.nombre";
        public const string DebilidadPrecision = "estado.debilidad_precision.nombre";
        public const string DebilidadCuracion = "estado.debilidad_curacion.nombre";
        public const string DebilidadResistencia = "estado.debilidad_resistencia.nombre";
        public const string Desconocido = "estado.desconocido.nombre";
    }

    /// <summary>
    /// Single key for a function reported as unavailable, under funcion.error.
    /// </summary>
    public static class Funcion
    {
        public const string NoDisponible = "funcion.error.no_disponible";
    }

    /// <summary>
    /// Single ability name key, habilidad.&lt;id&gt;.nombre.
    /// </summary>
    public static class Habilidad
    {
        public const string GolpeVigoroso = "habilidad.golpe_vigoroso.nombre";
    }

    /// <summary>
    /// Equipment keys. First come error and aviso outcomes of equipping and upgrading, then slot
    /// names, then labels of the bag window.
    /// </summary>
    public static class Equipo
    {
        public const string NoSeLleva = "equipo.error.no_se_lleva";
        public const string RanuraEquivocada = "equipo.error.ranura_equivocada";
        public const string NoLoTienes = "equipo.error.no_lo_tienes";
        public const string YaEquipado = "equipo.error.ya_equipado";
        public const string NivelInsuficiente = "equipo.error.nivel_insuficiente";
        /// <summary>
        /// equipo.aviso.sobrecargado is a different key from EstadoSobrecargado,
        /// equipo.estado.sobrecargado, further down. Rota and EstadoRota split the same way between
        /// aviso and estado.
        /// </summary>
        public const string Sobrecargado = "equipo.aviso.sobrecargado";
        public const string NivelMaximo = "equipo.error.nivel_maximo";
        public const string MejoraSubida = "equipo.aviso.mejora_subida";
        public const string MejoraFallida = "equipo.aviso.mejora_fallida";
        public const string Vinculada = "equipo.aviso.vinculada";
        public const string Rota = "equipo.aviso.rota";
        public const string RanuraArma = "equipo.ranura.arma";
        public const string RanuraArmadura = "equipo.ranura.armadura";
        // Cliente RTS multiventana.
        public const string TituloBolsa = "equipo.titulo.bolsa";
        /// <summary>
        /// Vacia is under equipo.titulo, alongside TituloBolsa and SinEquipo, not under an estado
        /// branch.
        /// </summary>
        public const string Vacia = "equipo.titulo.vacia";
        public const string FormatoPeso = "equipo.formato.peso";
        public const string FormatoMonedero = "equipo.formato.monedero";
        public const string EstadoSobrecargado = "equipo.estado.sobrecargado";
        public const string EstadoPuesto = "equipo.estado.puesto";
        public const string EstadoRota = "equipo.estado.rota";
        public const string AccionReparar = "equipo.accion.reparar";
        public const string AccionMejorar = "equipo.accion.mejorar";
        public const string AccionRestaurar = "equipo.accion.restaurar";
        public const string AyudaBolsa = "equipo.ayuda.bolsa";
        public const string AyudaBolsaTactil = "equipo.ayuda.bolsa_tactil";
        public const string AyudaPiezaElegida = "equipo.ayuda.pieza_elegida";
        public const string AtajosBolsa = "equipo.atajos.bolsa";
        /// <summary>
        /// These four stat keys mirror the Interaccion stat keys from EstadisticaDano to
        /// EstadisticaRecurso, but use the equipo prefix, so the two sets are translated
        /// separately.
        /// </summary>
        public const string EstadisticaDano = "equipo.estadistica.dano";
        public const string EstadisticaArmadura = "equipo.estadistica.armadura";
        public const string EstadisticaVida = "equipo.estadistica.vida";
        public const string EstadisticaRecurso = "equipo.estadistica.recurso";
        public const string SinEquipo = "equipo.titulo.sin_equipo";
        public const string HuecoReservado = "equipo.hueco.reservado";
    }

    /// <summary>
    /// Death screen keys with no kind segment: each value is caida followed by a single name.
    /// </summary>
    public static class Caida
    {
        // Pantalla de caída al morir contra enemigo: fin de encuentro y vuelta a la posición segura.
        public const string Titulo = "caida.titulo";
        public const string Vencedor = "caida.vencedor";
        public const string Experiencia = "caida.experiencia";
        public const string SinPerdida = "caida.sin_perdida";
        public const string Seguir = "caida.seguir";
        public const string Chat = "caida.chat";
    }

    /// <summary>
    /// Backpack keys: one error for a full backpack and one aviso.
    /// </summary>
    public static class Mochila
    {
        public const string Llena = "mochila.error.llena";
        public const string BotinAlSuelo = "mochila.aviso.botin_al_suelo";
    }

    /// <summary>
    /// The class name does not match the prefix: its one key sits under mision, not nivel or
    /// encargo.
    /// </summary>
    public static class NivelEncargo
    {
        public const string Requiere = "mision.requiere_nivel";
    }

    /// <summary>
    /// Damage type keys have two parts, dano.&lt;type&gt;, unlike the three-part name keys of
    /// Estado and Criatura. Desconocido is one of the nine.
    /// </summary>
    public static class Dano
    {
        public const string Corte = "dano.corte";
        public const string Perforacion = "dano.perforacion";
        public const string Contundencia = "dano.contundencia";
        public const string FuegoVolcanico = "dano.fuego_volcanico";
        public const string Marea = "dano.marea";
        public const string Tormenta = "dano.tormenta";
        public const string Naturaleza = "dano.naturaleza";
        public const string Espiritu = "dano.espiritu";
        public const string Desconocido = "dano.desconocido";
    }

    /// <summary>
    /// Group keys: errors, one aviso, panel labels, and four loot rule labels under grupo.regla.
    /// </summary>
    public static class Grupo
    {
        public const string Lleno = "grupo.error.lleno";
        public const string YaEnUnGrupo = "grupo.error.ya_en_un_grupo";
        public const string NoEsMiembro = "grupo.error.no_es_miembro";
        public const string NoLidera = "grupo.error.no_lidera";
        public const string NoTeInvitaron = "grupo.error.no_te_invitaron";
        public const string NoEstaCerca = "grupo.error.no_esta_cerca";
        /// <summary>
        /// The member name and the value differ: InvitacionRecibida maps to grupo.aviso.invitacion.
        /// </summary>
        public const string InvitacionRecibida = "grupo.aviso.invitacion";
        public const string EncuentroActivo = "grupo.error.encuentro_activo";
        public const string ReglaNoOperativa = "grupo.error.regla_no_operativa";
        /// <summary>
        /// Titulo, SinGrupo and Invitado have no kind segment; each is grupo followed by one name.
        /// </summary>
        public const string Titulo = "grupo.titulo";
        public const string SinGrupo = "grupo.sin_grupo";
        public const string Invitado = "grupo.invitado";
        public const string ReglaNecesidadCodicia = "grupo.regla.necesidad_codicia";
        public const string ReglaTurnos = "grupo.regla.turnos";
        public const string ReglaAsignacion = "grupo.regla.asignacion";
        public const string ReglaLibre = "grupo.regla.libre";
    }

    /// <summary>
    /// Guild keys: one motivo key and two estado keys.
    /// </summary>
    public static class Gremio
    {
        /// <summary>Motivo de un <c>PuedeInvitar</c> falso cuando el invitador no está rankeado por
        /// encima del rango que ofrece: el cliente deja puesto el botón y enseña el motivo.</summary>
        public const string MotivoRangoSuperiorAlInvitador = "gremio.motivo.rango_superior_al_invitador";
        /// <summary>Mensaje que sustituye al selector cuando no hay rango ofrecible.</summary>
        public const string SinRangosOfrecibles = "gremio.estado.sin_rangos_ofrecibles";
        /// <summary>Variante para el líder: aparte de que nadie más puede ser Adjunto, nadie más puede
        /// ser Líder (un gremio, un Líder), así que explica las dos llaves a la vez.</summary>
        public const string SinRangosOfreciblesLider = "gremio.estado.sin_rangos_ofrecibles_lider";
    }

    /// <summary>
    /// Travel errors, all under viaje.error.
    /// </summary>
    public static class Viaje
    {
        /// <summary>El pasaje entre mesas vale dinero y el jugador no lo tiene encima.</summary>
        public const string PasajeSinFondos = "viaje.error.pasaje_sin_fondos";
        public const string SinSello = "viaje.error.sin_sello";
        /// <summary>La ruta tiene ya un viaje activo, de modo que un segundo viaje aquí no es legítimo.</summary>
        public const string EnTransito = "viaje.error.en_transito";
        public const string NoCompletado = "viaje.error.no_completado";
    }

    /// <summary>
    /// Chat keys in three groups: errors plus one aviso, channel names under chat.canal, and format
    /// keys under chat.formato. Received and sent private lines each have their own format key.
    /// </summary>
    public static class Chat
    {
        /// <summary>
        /// chat.error.silenciado is separate from Combate.Silenciado, combate.error.silenciado,
        /// although the member names match.
        /// </summary>
        public const string Silenciado = "chat.error.silenciado";
        public const string DemasiadoRapido = "chat.error.demasiado_rapido";
        public const string CanalNoDisponible = "chat.error.canal_no_disponible";
        public const string DemasiadoLargo = "chat.error.demasiado_largo";
        public const string SinGrupo = "chat.error.sin_grupo";
        public const string SinDestinatarioPrivado = "chat.error.sin_destinatario_privado";
        public const string NoSePudoDecir = "chat.error.no_se_pudo_decir";
        public const string DenunciaNoAceptada = "chat.error.denuncia_no_aceptada";
        /// <summary>Aviso al denunciante: no garantizamos la resolución, solo el registro y que se
        /// mira. Genérico a propósito para quien denunció sin motivo.</summary>
        public const string DenunciaRecibida = "chat.aviso.denuncia_recibida";
        public const string CanalProximidad = "chat.canal.proximidad";
        public const string CanalGeneral = "chat.canal.general";
        public const string CanalComercio = "chat.canal.comercio";
        public const string CanalGrupo = "chat.canal.grupo";
        public const string CanalPrivado = "chat.canal.privado";
        public const string FormatoCanalPrivado = "chat.formato.canal_privado";
        public const string FormatoMensaje = "chat.formato.mensaje";
        public const string FormatoPrivadoRecibido = "chat.formato.privado_recibido";
        public const string FormatoPrivadoEnviado = "chat.formato.privado_enviado";
    }

    /// <summary>
    /// Four keys under npc.encargo: accept and deliver, each with a second variant whose member
    /// name starts with Acercate.
    /// </summary>
    public static class EncargoNpc
    {
        public const string AceptarUno = "npc.encargo.aceptar_uno";
        public const string EntregarUno = "npc.encargo.entregar_uno";
        public const string AcercateAceptarUno = "npc.encargo.acercate_aceptar_uno";
        public const string AcercateEntregarUno = "npc.encargo.acercate_entregar_uno";
    }

    /// <summary>
    /// Refusals of combat actions, all under combate.error.
    /// </summary>
    public static class Combate
    {
        public const string SinObjetivo = "combate.error.sin_objetivo";
        public const string ObjetivoMuerto = "combate.error.objetivo_muerto";
        public const string ObjetivoInvalido = "combate.error.objetivo_invalido";
        public const string FueraDeAlcance = "combate.error.fuera_de_alcance";
        public const string EnRecarga = "combate.error.en_recarga";
        public const string SinVigor = "combate.error.sin_vigor";
        public const string ZonaSegura = "combate.error.zona_segura";
        public const string Silenciado = "combate.error.silenciado";
        public const string Aturdido = "combate.error.aturdido";
        /// <summary>
        /// combate.error.modo_seguro is a different key from Tactica.ModoSeguro,
        /// tactica.modo_seguro.
        /// </summary>
        public const string ModoSeguro = "combate.error.modo_seguro";
        public const string SinEfecto = "combate.error.sin_efecto";
    }

    /// <summary>
    /// Tactics panel keys. Option keys extend their heading key, for example tactica.postura and
    /// tactica.postura.ofensiva, so each heading is a dotted prefix of its options.
    /// </summary>
    public static class Tactica
    {
        public const string Titulo = "tactica.titulo";
        public const string Postura = "tactica.postura";
        public const string Equilibrada = "tactica.postura.equilibrada";
        public const string Ofensiva = "tactica.postura.ofensiva";
        public const string Defensiva = "tactica.postura.defensiva";
        public const string Movimiento = "tactica.movimiento";
        public const string MantenerPosicion = "tactica.movimiento.mantener";
        public const string Perseguir = "tactica.movimiento.perseguir";
        public const string ModoSeguro = "tactica.modo_seguro";
        public const string EstadoInvalido = "tactica.error.estado_invalido";
    }

    /// <summary>
    /// Single appearance error under apariencia.error.
    /// </summary>
    public static class Apariencia
    {
        public const string NoGuardada = "apariencia.error.no_guardada";
    }

    /// <summary>
    /// Social panel keys. Most use the social prefix, but the block from AjustesAbrir to
    /// CategoriaVulgaridadLeve uses ajustes, and the entries after it return to social.
    /// </summary>
    public static class Social
    {
        public const string DemasiadoRapido = "social.error.demasiado_rapido";
        public const string MaximoAmigos = "social.error.maximo_amigos";
        public const string NoHaySolicitud = "social.error.no_hay_solicitud";
        public const string CuentaInvalida = "social.error.cuenta_invalida";
        public const string MismaCuenta = "social.error.misma_cuenta";
        public const string NotaInvalida = "social.error.nota_invalida";
        public const string ErrorPersistencia = "social.error.persistencia";
        public const string SolicitudProcesada = "social.aviso.solicitud_procesada";
        public const string AmistadAceptada = "social.aviso.amistad_aceptada";
        public const string AmistadEliminada = "social.aviso.amistad_eliminada";
        public const string PreferenciasGuardadas = "social.aviso.preferencias_guardadas";
        public const string NotaGuardada = "social.aviso.nota_guardada";
        public const string Titulo = "social.titulo";
        public const string Abrir = "social.accion.abrir";
        public const string Cerrar = "social.accion.cerrar";
        public const string Privado = "social.accion.privado";
        public const string Solicitar = "social.accion.solicitar";
        public const string Quitar = "social.accion.quitar";
        public const string Aceptar = "social.accion.aceptar";
        public const string Rechazar = "social.accion.rechazar";
        public const string Amigos = "social.seccion.amigos";
        public const string Solicitudes = "social.seccion.solicitudes";
        public const string SinAmigos = "social.estado.sin_amigos";
        public const string SinSolicitudes = "social.estado.sin_solicitudes";
        public const string EnLinea = "social.estado.en_linea";
        public const string Desconectado = "social.estado.desconectado";
        public const string Presencia = "social.preferencia.presencia";
        public const string Ubicacion = "social.preferencia.ubicacion";
        public const string Actividad = "social.preferencia.actividad";
        public const string PermitirSolicitudes = "social.preferencia.permitir_solicitudes";
        public const string PermitirInvitaciones = "social.preferencia.permitir_invitaciones";
        public const string PermitirPrivados = "social.preferencia.permitir_privados";
        // Acceso a Ajustes y el filtro de lenguaje.
        public const string AjustesAbrir = "ajustes.accion.abrir";
        /// <summary>
        /// These settings keys are members of Social, but their values belong in the ajustes branch
        /// of a translation tree, not the social one.
        /// </summary>
        public const string AjustesTitulo = "ajustes.titulo";
        public const string AjustesPestanaJuego = "ajustes.pestana.juego";
        public const string AjustesPestanaSocial = "ajustes.pestana.social";
        public const string AjustesCerrar = "ajustes.accion.cerrar";
        public const string FiltrarLenguaje = "ajustes.filtro_lenguaje.nombre";
        public const string FiltrarLenguajeExplicacion = "ajustes.filtro_lenguaje.explicacion";
        /// <summary>
        /// The filter categories nest one level deeper than the filter name and explanation:
        /// ajustes.filtro_lenguaje.categoria.&lt;name&gt;.
        /// </summary>
        public const string CategoriaInsultoFuerte = "ajustes.filtro_lenguaje.categoria.insulto_fuerte";
        public const string CategoriaVulgaridadLeve = "ajustes.filtro_lenguaje.categoria.vulgaridad_leve";

        public const string VisibilidadNadie = "social.visibilidad.nadie";
        public const string VisibilidadAmigos = "social.visibilidad.amigos";
        public const string VisibilidadTodos = "social.visibilidad.todos";
        /// <summary>
        /// Four activity keys under social.actividad, including ActividadOculta.
        /// </summary>
        public const string ActividadOculta = "social.actividad.oculta";
        public const string ActividadDisponible = "social.actividad.disponible";
        public const string ActividadEnGrupo = "social.actividad.en_grupo";
        public const string ActividadEnCombate = "social.actividad.en_combate";
        /// <summary>
        /// Format keys for list rows: one for a friend and one for a request.
        /// </summary>
        public const string FormatoAmigo = "social.formato.amigo";
        public const string FormatoSolicitud = "social.formato.solicitud";
    }

    /// <summary>
    /// Interaction keys in the groups marked by the comments below: menu actions, errors,
    /// positional errors, target selection, confirmations, then examine panel fields and the values
    /// shown in them.
    /// </summary>
    public static class Interaccion
    {
        // Menú de comandos del objetivo activo y saludo simple.
        public const string Titulo = "interaccion.titulo";
        public const string Examinar = "interaccion.accion.examinar";
        public const string Usar = "interaccion.accion.usar";
        public const string UsarConObjetivo = "interaccion.accion.usar_con_objetivo";
        public const string Abrir = "interaccion.accion.abrir";
        public const string Cerrar = "interaccion.accion.cerrar";
        public const string Recoger = "interaccion.accion.recoger";
        public const string Mover = "interaccion.accion.mover";
        public const string Soltar = "interaccion.accion.soltar";
        public const string Equipar = "interaccion.accion.equipar";
        public const string AccionesObjeto = "interaccion.accion.acciones_objeto";
        public const string FueraDeAlcance = "interaccion.error.fuera_de_alcance";
        public const string SinLineaDeVision = "interaccion.error.sin_linea_de_vision";
        public const string ObjetivoInvalido = "interaccion.error.objetivo_invalido";
        public const string NoExiste = "interaccion.error.no_existe";
        public const string NoPertenece = "interaccion.error.no_pertenece";
        public const string EstadoInvalido = "interaccion.error.estado_invalido";
        /// <summary>
        /// The value ends in capacidad, not capacidad_agotada. Contenedores.CapacidadAgotada uses
        /// the same ending under contenedor.error.
        /// </summary>
        public const string CapacidadAgotada = "interaccion.error.capacidad";
        public const string SinPermiso = "interaccion.error.sin_permiso";
        public const string DestinoRequerido = "interaccion.error.destino_requerido";
        public const string AccionNoDisponible = "interaccion.error.accion_no_disponible";
        public const string SinRegla = "interaccion.error.sin_regla";
        public const string ConfirmacionInvalida = "interaccion.error.confirmacion_invalida";
        public const string Persistencia = "interaccion.error.persistencia";
        // Carril posicional: recurso útil, suelo dinámico y examen ampliado.
        public const string SinCargas = "interaccion.error.sin_cargas";
        /// <summary>
        /// A full floor has two separate keys: one for the casilla and one for the zona.
        /// </summary>
        public const string SueloLlenoCasilla = "interaccion.error.suelo_lleno_casilla";
        public const string SueloLlenoZona = "interaccion.error.suelo_lleno_zona";
        // Orden de usar sobre un objetivo: selección en el mundo/cartel.
        public const string SeleccionarObjetivo = "interaccion.apuntar.seleccionar";
        // Acción de objeto concreta y confirmación fuerte del soltar.
        public const string AccionCompletada = "interaccion.aviso.accion_completada";
        /// <summary>
        /// Two confirmation texts for dropping, plus three more keys in the same
        /// interaccion.confirmacion branch.
        /// </summary>
        public const string ConfirmarSoltarVinculado = "interaccion.confirmacion.soltar_vinculado";
        public const string ConfirmarSoltarValioso = "interaccion.confirmacion.soltar_valioso";
        public const string Comprendo = "interaccion.confirmacion.comprendo";
        public const string Confirmar = "interaccion.confirmacion.confirmar";
        /// <summary>
        /// Separate from Entrada.Cancelar, entrada.crear.cancelar, and from Mercado.Cancelar,
        /// mercado.accion.cancelar.
        /// </summary>
        public const string Cancelar = "interaccion.confirmacion.cancelar";
        // Lectura del examen: campos del panel de interacción.
        public const string FormatoNombre = "interaccion.examen.nombre";
        public const string FormatoNivel = "interaccion.examen.nivel";
        public const string FormatoSalud = "interaccion.examen.salud";
        public const string FormatoFamilia = "interaccion.examen.familia";
        public const string FormatoConducta = "interaccion.examen.conducta";
        public const string FormatoAtaque = "interaccion.examen.ataque";
        public const string FormatoAfinidad = "interaccion.examen.afinidad";
        public const string FormatoBotin = "interaccion.examen.botin";
        public const string FormatoCasilla = "interaccion.examen.casilla";
        public const string FormatoTerreno = "interaccion.examen.terreno";
        /// <summary>Aviso de paso que se cierra con pisar, usar u observar.</summary>
        public const string PasoPisar = "interaccion.examen.paso_pisar";
        public const string PasoUsar = "interaccion.examen.paso_usar";
        public const string PasoCaer = "interaccion.examen.paso_caer";
        /// <summary>Lectura breve de una pieza: clase, peso, valor, vinculación, estadística
        /// y capacidad si es contenedor.</summary>
        public const string FormatoClase = "interaccion.examen.clase";
        public const string FormatoPeso = "interaccion.examen.peso";
        public const string FormatoValor = "interaccion.examen.valor";
        public const string FormatoVinculacion = "interaccion.examen.vinculacion";
        public const string FormatoEstadistica = "interaccion.examen.estadistica";
        public const string FormatoCapacidad = "interaccion.examen.capacidad";
        /// <summary>
        /// Three health bands: intacta, herida and malherida. Nothing here picks the band, so that
        /// choice happens where the keys are used.
        /// </summary>
        public const string SaludIntacta = "interaccion.salud.intacta";
        public const string SaludHerida = "interaccion.salud.herida";
        public const string SaludMalherida = "interaccion.salud.malherida";
        public const string TerrenoTransitable = "interaccion.terreno.transitable";
        public const string TerrenoBloqueado = "interaccion.terreno.bloqueado";
        public const string VinculacionLibre = "interaccion.vinculacion.libre";
        public const string VinculacionPersonaje = "interaccion.vinculacion.al_personaje";
        public const string VinculacionCuenta = "interaccion.vinculacion.a_la_cuenta";
        /// <summary>
        /// Mirror of the Equipo stat keys under the interaccion prefix.
        /// </summary>
        public const string EstadisticaDano = "interaccion.estadistica.dano";
        public const string EstadisticaArmadura = "interaccion.estadistica.armadura";
        public const string EstadisticaVida = "interaccion.estadistica.vida";
        public const string EstadisticaRecurso = "interaccion.estadistica.recurso";
        /// <summary>
        /// Five behaviour keys under interaccion.conducta.
        /// </summary>
        public const string ConductaAgresiva = "interaccion.conducta.agresiva";
        public const string ConductaDefensiva = "interaccion.conducta.defensiva";
        public const string ConductaDistante = "interaccion.conducta.distante";
        public const string ConductaHuidiza = "interaccion.conducta.huidiza";
        public const string ConductaProtectora = "interaccion.conducta.protectora";
        /// <summary>
        /// Five affinity steps, from muy_resistente to muy_debil, with normal in the middle.
        /// </summary>
        public const string AfinidadMuyResistente = "interaccion.afinidad.muy_resistente";
        public const string AfinidadResistente = "interaccion.afinidad.resistente";
        public const string AfinidadNormal = "interaccion.afinidad.normal";
        public const string AfinidadDebil = "interaccion.afinidad.debil";
        public const string AfinidadMuyDebil = "interaccion.afinidad.muy_debil";
    }

    /// <summary>
    /// The class name is plural, but every key here uses the singular prefix contenedor.
    /// </summary>
    public static class Contenedores
    {
        public const string NoExiste = "contenedor.error.no_existe";
        public const string NoEsContenedor = "contenedor.error.no_es_contenedor";
        public const string NoPertenece = "contenedor.error.no_pertenece";
        public const string CantidadInvalida = "contenedor.error.cantidad_invalida";
        public const string Ciclo = "contenedor.error.ciclo";
        /// <summary>
        /// ProfundidadMaxima maps to contenedor.error.profundidad, without maxima.
        /// </summary>
        public const string ProfundidadMaxima = "contenedor.error.profundidad";
        public const string CapacidadAgotada = "contenedor.error.capacidad";
        public const string CategoriaNoAdmitida = "contenedor.error.categoria";
        public const string ErrorPersistencia = "contenedor.error.persistencia";
        public const string MovimientoConfirmado = "contenedor.aviso.movimiento_confirmado";
        public const string Abrir = "contenedor.accion.abrir";
        public const string Cerrar = "contenedor.accion.cerrar";
        public const string AbrirContenido = "contenedor.accion.abrir_contenido";
        public const string Mover = "contenedor.accion.mover";
        public const string Destino = "contenedor.campo.destino";
        public const string Cantidad = "contenedor.campo.cantidad";
        public const string Raiz = "contenedor.raiz";
        public const string Vacio = "contenedor.estado.vacio";
        public const string SinRestriccion = "contenedor.estado.sin_restriccion";
        public const string FormatoCapacidad = "contenedor.formato.capacidad";
        public const string FormatoElemento = "contenedor.formato.elemento";
        public const string IndicadorContenedor = "contenedor.indicador.contenedor";
        public const string FormatoEspecializacion = "contenedor.formato.especializacion";
        /// <summary>
        /// Six category keys under contenedor.categoria: material, moneda, consumible, arma,
        /// armadura and llave.
        /// </summary>
        public const string CategoriaMaterial = "contenedor.categoria.material";
        public const string CategoriaMoneda = "contenedor.categoria.moneda";
        public const string CategoriaConsumible = "contenedor.categoria.consumible";
        public const string CategoriaArma = "contenedor.categoria.arma";
        public const string CategoriaArmadura = "contenedor.categoria.armadura";
        public const string CategoriaLlave = "contenedor.categoria.llave";
    }

    /// <summary>Comercio NPC–jugador: tienda de referencia y su interfaz cliente.</summary>
    public static class Tienda
    {
        /// <summary>
        /// Todas gathers the Tienda constants like those of every other class. Its ClavePrecio
        /// method is not gathered, because only const fields are collected.
        /// </summary>
        public const string Abierta = "tienda.abierta";
        public const string FueraDeAlcance = "tienda.error.fuera_de_alcance";
        public const string NoLoVende = "tienda.error.no_lo_vende";
        public const string NoLoCompra = "tienda.error.no_lo_compra";
        public const string CantidadInvalida = "tienda.error.cantidad_invalida";
        public const string SinMoneda = "tienda.error.sin_moneda";
        public const string SinExistencias = "tienda.error.sin_existencias";
        public const string PiezaInvalida = "tienda.error.pieza_invalida";
        public const string ErrorPersistencia = "tienda.error.persistencia";
        /// <summary>
        /// tienda.comerciar and tienda.accion.comerciar are two different keys.
        /// </summary>
        public const string Comerciar = "tienda.comerciar";
        public const string Titulo = "tienda.titulo";
        public const string AccionComerciar = "tienda.accion.comerciar";
        public const string AccionAcercate = "tienda.accion.acercate";
        public const string SeccionVende = "tienda.seccion.vende";
        public const string SeccionCompra = "tienda.seccion.compra";
        public const string AccionComprar = "tienda.accion.comprar";
        public const string AccionVender = "tienda.accion.vender";
        public const string AccionCerrar = "tienda.accion.cerrar";
        public const string FormatoMonedas = "tienda.formato.monedas";
        /// <summary>
        /// ClavePrecio returns this key for every price other than exactly 1. A price of 2 or 0, or
        /// a negative one, gives tienda.formato.precio, and only 1 gives FormatoPrecioUna.
        /// </summary>
        public const string FormatoPrecio = "tienda.formato.precio";
        /// <summary>Precio en singular para la línea "1 plata".</summary>
        public const string FormatoPrecioUna = "tienda.formato.precio_una";
        public const string FormatoCantidad = "tienda.formato.cantidad";
        public const string NadaQueVender = "tienda.estado.nada_que_vender";
        public const string Comprado = "tienda.aviso.comprado";
        public const string Vendido = "tienda.aviso.vendido";

        /// <summary>
        /// Clave del precio según sea uno o varios. La decisión de plural se toma aquí
        /// y se pasa ya resuelta.
        /// </summary>
        public static string ClavePrecio(long precio) =>
            precio == 1 ? FormatoPrecioUna : FormatoPrecio;
    }

    /// <summary>Casa de subastas: mercado uniforme entre iguales.</summary>
    public static class Mercado
    {
        /// <summary>
        /// Market keys: errors, window actions, fields, order type and section labels, states,
        /// avisos, format keys and one pieza key.
        /// </summary>
        public const string CantidadInvalida = "mercado.error.cantidad_invalida";
        public const string PrecioInvalido = "mercado.error.precio_invalido";
        /// <summary>
        /// PrecioFueraDeRango and ImporteFueraDeRango are separate keys, one for the price and one
        /// for the amount.
        /// </summary>
        public const string PrecioFueraDeRango = "mercado.error.precio_fuera_de_rango";
        public const string ImporteFueraDeRango = "mercado.error.importe_fuera_de_rango";
        public const string SinExistencias = "mercado.error.sin_existencias";
        public const string SinMoneda = "mercado.error.sin_moneda";
        public const string ObjetoNoComerciable = "mercado.error.objeto_no_comerciable";
        public const string PiezaInvalida = "mercado.error.pieza_invalida";
        public const string SoloCiudadPrincipal = "mercado.error.solo_ciudad_principal";
        public const string OrdenNoEncontrada = "mercado.error.orden_no_encontrada";
        public const string OrdenAjena = "mercado.error.orden_ajena";
        public const string ErrorPersistencia = "mercado.error.persistencia";
        public const string Titulo = "mercado.titulo";
        public const string Abrir = "mercado.accion.abrir";
        public const string Cerrar = "mercado.accion.cerrar";
        public const string Actualizar = "mercado.accion.actualizar";
        public const string Publicar = "mercado.accion.publicar";
        /// <summary>
        /// mercado.accion.cancelar is the action; Cancelada further down is a state, and
        /// CancelacionConfirmada is an aviso.
        /// </summary>
        public const string Cancelar = "mercado.accion.cancelar";
        public const string Filtro = "mercado.campo.filtro";
        public const string Tipo = "mercado.campo.tipo";
        public const string Objeto = "mercado.campo.objeto";
        public const string Cantidad = "mercado.campo.cantidad";
        public const string Precio = "mercado.campo.precio";
        public const string Pieza = "mercado.campo.pieza";
        public const string Compra = "mercado.tipo.compra";
        public const string Venta = "mercado.tipo.venta";
        public const string Libro = "mercado.seccion.libro";
        public const string OrdenesPropias = "mercado.seccion.ordenes_propias";
        public const string Historial = "mercado.seccion.historial";
        /// <summary>
        /// EligeObjeto and SeleccionaObjeto are two distinct estado keys with similar names.
        /// </summary>
        public const string EligeObjeto = "mercado.estado.elige_objeto";
        public const string MercadoVacio = "mercado.estado.mercado_vacio";
        public const string LibroVacio = "mercado.estado.libro_vacio";
        public const string SinOrdenes = "mercado.estado.sin_ordenes";
        public const string SinHistorial = "mercado.estado.sin_historial";
        public const string SeleccionaObjeto = "mercado.estado.selecciona_objeto";
        /// <summary>
        /// Four order states, vigente, ejecutada, cancelada and caducada, share mercado.estado with
        /// the empty-list states above.
        /// </summary>
        public const string Vigente = "mercado.estado.vigente";
        public const string Ejecutada = "mercado.estado.ejecutada";
        public const string Cancelada = "mercado.estado.cancelada";
        public const string Caducada = "mercado.estado.caducada";
        public const string PublicacionConfirmada = "mercado.aviso.publicacion_confirmada";
        public const string CancelacionConfirmada = "mercado.aviso.cancelacion_confirmada";
        public const string FormatoLibro = "mercado.formato.libro";
        public const string FormatoOrden = "mercado.formato.orden";
        public const string FormatoHistorial = "mercado.formato.historial";
        public const string FormatoImpuesto = "mercado.formato.impuesto";
        public const string FormatoDeposito = "mercado.formato.deposito";
        /// <summary>
        /// The only key under mercado.pieza. The Pieza field label above is mercado.campo.pieza.
        /// </summary>
        public const string PiezaUnica = "mercado.pieza.unica";
    }
}

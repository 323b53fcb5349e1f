/*
 * Classifies incoming frames and decides how the client closes. Evaluar checks a frame's first
 * byte against the two direction sets, then against the connection phase, then against the oldest
 * pending access request. Diagnostico describes a rejection. The SecuelaCierre factories describe
 * each close outcome: whether reconnection is allowed, whether credentials are kept, the close
 * code and reason, whether the outcome is final, and an optional reconnect wait. CierreDelServidor
 * maps server close codes and reasons onto those factories, and PlazoAgotado accumulates waiting
 * time into a counter the caller owns.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal static class PoliticaRecepcionProtocolo
{
    /// <summary>
    /// Seconds to wait for an access reply; the longer limit applies during authentication or while
    /// an alta is in flight.
    /// </summary>
    internal const double PlazoRespuestaAccesoSegundos = 6;
    internal const double PlazoRespuestaConDerivacionSegundos = 12;
    /// <summary>
    /// Maximum characters kept by Acotar before it truncates and appends an ellipsis.
    /// </summary>
    internal const int MaximoDiagnostico = 160;
    /// <summary>
    /// Reconnect waits in seconds that the DemasiadasOrdenes and ConexionLenta outcomes carry.
    /// </summary>
    internal const double EsperaTrasDemasiadasOrdenes = 5.0;
    internal const double EsperaTrasConexionLenta = 3.0;

    /// <summary>
    /// True in the four phases that await an access reply, or in any phase when an operation is
    /// pending; EnSesion alone gives false.
    /// </summary>
    internal static bool EsperaRespuestaDeAcceso(FaseConexion fase, bool hayOperacionPendiente = false) =>
        hayOperacionPendiente
        || fase is FaseConexion.EsperandoBienvenida or FaseConexion.EsperandoReconexion
            or FaseConexion.EsperandoAutenticacion or FaseConexion.Conectada;

    internal static bool PlazoAgotado(
        FaseConexion fase, double delta, double limite, ref double transcurrido, bool hayOperacionPendiente = false)
    {
        // Outside the waiting phases, transcurrido is left untouched, so time spent there does not
        // count.
        if (!EsperaRespuestaDeAcceso(fase, hayOperacionPendiente)) return false;
        // Example: transcurrido 5.9, delta 0.2, limit 6 gives 6.1, so the limit has run out;
        // exactly 6 has not yet run out, because the comparison is strict.
        transcurrido += delta;
        return transcurrido > limite;
    }

    /// <summary>
    /// 12 seconds during authentication or with an alta in flight, otherwise 6.
    /// </summary>
    internal static double LimiteEsperaDeAcceso(FaseConexion fase, bool hayAltaEnVuelo) =>
        fase == FaseConexion.EsperandoAutenticacion || hayAltaEnVuelo
            ? PlazoRespuestaConDerivacionSegundos
            : PlazoRespuestaAccesoSegundos;

    /// <summary>
    /// Before the session only Bienvenida and Rechazo pass, and SesionIniciada also passes while
    /// reconnecting or authenticating. In EnSesion every type except SesionIniciada passes, and any
    /// other phase rejects everything.
    /// </summary>
    internal static bool FaseAdmite(TipoMensaje tipo, FaseConexion fase) => fase switch
    {
        FaseConexion.EsperandoBienvenida =>
            tipo is TipoMensaje.Bienvenida or TipoMensaje.Rechazo,
        FaseConexion.EsperandoReconexion or FaseConexion.EsperandoAutenticacion =>
            tipo is TipoMensaje.Bienvenida or TipoMensaje.Rechazo
                 or TipoMensaje.SesionIniciada,
        FaseConexion.Conectada =>
            tipo is TipoMensaje.Bienvenida or TipoMensaje.Rechazo,
        FaseConexion.EnSesion => tipo != TipoMensaje.SesionIniciada,
        _ => false,
    };

    /// <summary>
    /// cabeza is the oldest pending access request. Bienvenida must answer a Saludo or an Alta, and
    /// SesionIniciada must answer an Acceso. A Rechazo needs some pending request unless the client
    /// is in session. All other types ignore correlation.
    /// </summary>
    internal static bool CorrelacionAdmite(
        TipoMensaje tipo, PeticionAcceso? cabeza, FaseConexion fase) => tipo switch
        {
            TipoMensaje.Bienvenida =>
                cabeza is PeticionAcceso.Saludo or PeticionAcceso.Alta,
            TipoMensaje.SesionIniciada => cabeza == PeticionAcceso.Acceso,
            TipoMensaje.Rechazo => cabeza is not null || fase == FaseConexion.EnSesion,
            _ => true,
        };

    /// <summary>
    /// The checks run in order and the first failure decides the verdict, so a server-bound type is
    /// reported as SentidoInvertido, never as TipoDesconocido.
    /// </summary>
    internal static VeredictoTrama Evaluar(
        ReadOnlySpan<byte> trama, FaseConexion fase, PeticionAcceso? cabeza)
    {
        if (trama.Length == 0) return VeredictoTrama.TramaVacia;
        // Any byte value is cast; values found in neither set become TipoDesconocido.
        var tipo = (TipoMensaje)trama[0];
        if (HaciaElServidor.Contains(tipo)) return VeredictoTrama.SentidoInvertido;
        if (!HaciaElCliente.Contains(tipo)) return VeredictoTrama.TipoDesconocido;
        if (!FaseAdmite(tipo, fase)) return VeredictoTrama.FaseIncorrecta;
        if (!CorrelacionAdmite(tipo, cabeza, fase)) return VeredictoTrama.CorrelacionIncorrecta;
        return VeredictoTrama.Aceptada;
    }

    /// <summary>Por qué se rechaza una trama: su tipo, el veredicto, la fase y la petición en cabeza.</summary>
    internal static string Diagnostico(
        VeredictoTrama veredicto, ReadOnlySpan<byte> trama, FaseConexion fase, PeticionAcceso? cabeza) =>
        Acotar(trama.Length == 0
            ? $"trama {veredicto} en fase {fase}"
            : $"trama {(TipoMensaje)trama[0]} ({trama.Length} byte(s)): {veredicto} en fase {fase}, "
              + $"cabeza {cabeza?.ToString() ?? "ninguna"}");

    /// <summary>
    /// Protocol violation: a final outcome that forbids reconnection, drops credentials and keeps a
    /// truncated diagnostic.
    /// </summary>
    internal static SecuelaCierre Descartar(string diagnostico) => new(
        FaseConexion.Desconectada, ReconexionPermitida: false,
        ConservaCredenciales: false, CierraPeer: true,
        ClaveEstado: "red.error.protocolo", Diagnostico: Acotar(diagnostico),
        CodigoCierre: 1002, RazonCierre: "protocolo", EsFinal: true);

    /// <summary>
    /// The given key becomes the status key shown for the expulsion; the outcome is final.
    /// </summary>
    internal static SecuelaCierre Expulsar(string motivoClave) => new(
        FaseConexion.Desconectada, ReconexionPermitida: false,
        ConservaCredenciales: false, CierraPeer: true,
        ClaveEstado: motivoClave, Diagnostico: "",
        CodigoCierre: 1000, RazonCierre: "expulsado", EsFinal: true);

    /// <summary>
    /// Known protocol constants are matched first, then code 1000 is told apart by its reason text.
    /// Any other code, or a 1000 with another reason, gives null. intentoTrasReinicio only affects
    /// the restart wait.
    /// </summary>
    internal static SecuelaCierre? CierreDelServidor(int codigo, string razon, int intentoTrasReinicio = 0) => codigo switch
    {
        CierreSesionProtocolo.Terminal => Expulsar(CierreSesionProtocolo.ClaveTerminal(razon)),
        CierreSesionProtocolo.DemasiadasOrdenes => DemasiadasOrdenes(),
        CierreSesionProtocolo.ServidorReiniciando => ServidorReiniciando(intentoTrasReinicio),
        CierreSesionProtocolo.ConexionLenta => ConexionLenta(),
        1000 when razon == "red.error.inactividad" => CerradoPorInactividad(),
        1000 when razon == "sesion.aviso.contrasena_cambiada" => ContrasenaCambiada(),
        1000 when razon == "red.error.version_incompatible" => VersionIncompatible(),
        _ => null,
    };

    /// <summary>
    /// Keeps credentials but forbids automatic reconnection.
    /// </summary>
    internal static SecuelaCierre VersionIncompatible() => new(
        FaseConexion.Desconectada, ReconexionPermitida: false,
        ConservaCredenciales: true, CierraPeer: true,
        ClaveEstado: "red.error.version_incompatible", Diagnostico: "",
        CodigoCierre: 1000, RazonCierre: "red.error.version_incompatible",
        EsFinal: true);

    /// <summary>
    /// Restart waits in seconds, indexed by attempt through EsperaTrasReinicio.
    /// </summary>
    internal static readonly System.Collections.Immutable.ImmutableArray<double>
        EsperasTrasReinicio = [5.0, 10.0, 20.0, 30.0];

    /// <summary>
    /// Not final, and reconnection with the same credentials is allowed.
    /// </summary>
    internal static SecuelaCierre CerradoPorInactividad() => new(
        FaseConexion.Desconectada, ReconexionPermitida: true,
        ConservaCredenciales: true, CierraPeer: true,
        ClaveEstado: "red.error.inactividad", Diagnostico: "",
        CodigoCierre: 1000, RazonCierre: "red.error.inactividad",
        EsFinal: false);

    /// <summary>
    /// Closing the session from the player's side is final and drops credentials.
    /// </summary>
    internal static SecuelaCierre SesionCerrada() => new(
        FaseConexion.Desconectada, ReconexionPermitida: false,
        ConservaCredenciales: false, CierraPeer: true,
        ClaveEstado: "sesion.cerrada_por_jugador", Diagnostico: "",
        CodigoCierre: 1000, RazonCierre: "sesion cerrada por el jugador",
        EsFinal: true);

    /// <summary>
    /// The old credentials no longer apply, so they are dropped and reconnection is forbidden.
    /// </summary>
    internal static SecuelaCierre ContrasenaCambiada() => new(
        FaseConexion.Desconectada, ReconexionPermitida: false,
        ConservaCredenciales: false, CierraPeer: true,
        ClaveEstado: "sesion.aviso.contrasena_cambiada", Diagnostico: "",
        CodigoCierre: 1000, RazonCierre: "sesion.aviso.contrasena_cambiada",
        EsFinal: true);

    /// <summary>
    /// Server full after a restart: reconnection is allowed with credentials kept, and the close
    /// code is 1001.
    /// </summary>
    internal static SecuelaCierre EsperarSitioTrasReinicio() => new(
        FaseConexion.Desconectada, ReconexionPermitida: true,
        ConservaCredenciales: true, CierraPeer: true,
        ClaveEstado: "red.aviso.servidor_lleno",
        Diagnostico: "", CodigoCierre: 1001,
        RazonCierre: "red.error.servidor_lleno", EsFinal: false);

    /// <summary>
    /// Never gives up while reconnecting after a restart. Otherwise, with reconectando 30 and tope
    /// 30 it gives up, because the comparison is inclusive.
    /// </summary>
    internal static bool InsistenciaAgotada(bool trasReinicio, double reconectando, double tope) =>
        !trasReinicio && reconectando >= tope;

    internal static SecuelaCierre DemasiadasOrdenes() => new(
        FaseConexion.Desconectada, ReconexionPermitida: true,
        ConservaCredenciales: true, CierraPeer: true,
        ClaveEstado: "red.error.demasiadas_ordenes", Diagnostico: "",
        CodigoCierre: CierreSesionProtocolo.DemasiadasOrdenes,
        RazonCierre: "red.error.demasiadas_ordenes",
        EsFinal: false,
        EsperaReconexion: EsperaTrasDemasiadasOrdenes);

    internal static SecuelaCierre ConexionLenta() => new(
        FaseConexion.Desconectada, ReconexionPermitida: true,
        ConservaCredenciales: true, CierraPeer: true,
        ClaveEstado: "red.error.conexion_lenta", Diagnostico: "",
        CodigoCierre: CierreSesionProtocolo.ConexionLenta,
        RazonCierre: "red.error.conexion_lenta",
        EsFinal: false,
        EsperaReconexion: EsperaTrasConexionLenta);

    /// <summary>
    /// The attempt is clamped into the table: -1 or 0 gives 5, 2 gives 20, and 7 gives 30.
    /// </summary>
    internal static double EsperaTrasReinicio(int intento) =>
        EsperasTrasReinicio[Math.Clamp(intento, 0, EsperasTrasReinicio.Length - 1)];

    internal static SecuelaCierre ServidorReiniciando(int intento) => new(
        FaseConexion.Desconectada, ReconexionPermitida: true,
        ConservaCredenciales: true, CierraPeer: true,
        ClaveEstado: "red.aviso.servidor_reiniciando",
        Diagnostico: "", CodigoCierre: CierreSesionProtocolo.ServidorReiniciando,
        RazonCierre: "red.aviso.servidor_reiniciando", EsFinal: false,
        EsperaReconexion: EsperaTrasReinicio(intento));

    /// <summary>
    /// Internal failure: no status key and a truncated diagnostic, with code 1011. Reconnection
    /// stays allowed.
    /// </summary>
    internal static SecuelaCierre ContenerFalloInterno(string diagnostico) => new(
        FaseConexion.Desconectada, ReconexionPermitida: true,
        ConservaCredenciales: true, CierraPeer: true,
        ClaveEstado: "", Diagnostico: Acotar(diagnostico),
        CodigoCierre: 1011, RazonCierre: "fallo interno", EsFinal: false);

    /// <summary>
    /// Send failure: reconnection is allowed with credentials kept, and the close code is 1001.
    /// </summary>
    internal static SecuelaCierre PerderPorEnvio() => new(
        FaseConexion.Desconectada, ReconexionPermitida: true,
        ConservaCredenciales: true, CierraPeer: true,
        ClaveEstado: "", Diagnostico: "",
        CodigoCierre: 1001, RazonCierre: "envio fallido", EsFinal: false);

    /// <summary>
    /// Called after a message is parsed; any leftover byte makes the whole frame malformed.
    /// </summary>
    internal static void ExigirConsumoTotal(ref LectorBinario lector, TipoMensaje tipo)
    {
        if (lector.Restantes != 0)
            throw new ProtocoloMalFormadoException(
                $"la trama {tipo} deja {lector.Restantes} byte(s) sin consumir; "
                + "una trama se lee entera o no vale.");
    }

    /// <summary>
    /// Null or empty gives "". A 200-character text becomes its first 160 characters plus an
    /// ellipsis.
    /// </summary>
    private static string Acotar(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        return texto.Length <= MaximoDiagnostico ? texto : texto[..MaximoDiagnostico] + "…";
    }

    /// <summary>
    /// Types the client sends; receiving one of them gives SentidoInvertido.
    /// </summary>
    internal static readonly System.Collections.Generic.IReadOnlySet<TipoMensaje> HaciaElServidor =
        new System.Collections.Generic.HashSet<TipoMensaje>
        {
            TipoMensaje.Hola, TipoMensaje.Registrar, TipoMensaje.Autenticar, TipoMensaje.Reconectar,
            TipoMensaje.Mover, TipoMensaje.FijarObjetivo, TipoMensaje.UsarHabilidad,
            TipoMensaje.PedirInventario, TipoMensaje.Equipar, TipoMensaje.Desequipar, TipoMensaje.Reparar,
            TipoMensaje.Mejorar, TipoMensaje.Restaurar, TipoMensaje.InvitarAlGrupo, TipoMensaje.AceptarGrupo,
            TipoMensaje.RechazarGrupo, TipoMensaje.SalirDelGrupo, TipoMensaje.ExpulsarDelGrupo,
            TipoMensaje.CambiarReglaBotin, TipoMensaje.Hablar, TipoMensaje.Bloquear, TipoMensaje.Desbloquear,
            TipoMensaje.Denunciar, TipoMensaje.PedirMercado, TipoMensaje.PublicarOrdenMercado,
            TipoMensaje.CancelarOrdenMercado, TipoMensaje.HablarPrivado, TipoMensaje.PedirAmigos,
            TipoMensaje.SolicitarAmistad, TipoMensaje.AceptarAmistad, TipoMensaje.RechazarSolicitudAmistad,
            TipoMensaje.QuitarAmigo, TipoMensaje.ActualizarPreferenciasSociales, TipoMensaje.PedirContenedor,
            TipoMensaje.MoverObjetoContenedor, TipoMensaje.Examinar, TipoMensaje.Interactuar,
            TipoMensaje.ConfirmarInteraccion, TipoMensaje.ConfigurarTactica, TipoMensaje.ConsultarGremio,
            TipoMensaje.ConsultarLimitesGremio, TipoMensaje.ConsultarInvitacionesGremio,
            TipoMensaje.CrearGremio, TipoMensaje.ActuarSobreGremio, TipoMensaje.ActuarSobreMiembroGremio,
            TipoMensaje.AsignarRangoGremio, TipoMensaje.CrearRangoGremio, TipoMensaje.CambiarNombreRangoGremio,
            TipoMensaje.CambiarPermisosRangoGremio, TipoMensaje.EliminarRangoGremio,
            TipoMensaje.ConfigurarLimiteGremio, TipoMensaje.QuitarLimiteGremio,
            TipoMensaje.TransferirAlmacenGremio, TipoMensaje.GestionarPropiedadVivienda,
            TipoMensaje.TransitarVivienda, TipoMensaje.GestionarColocacionVivienda,
            TipoMensaje.GestionarPermisoVivienda, TipoMensaje.GestionarDepositoVivienda,
            TipoMensaje.ConsultarVivienda, TipoMensaje.SolicitarAmistadPorNombre,
            TipoMensaje.ActualizarNotaAmigo, TipoMensaje.PedirObjetosSuelo,
            TipoMensaje.ReordenarObjetoContenedor, TipoMensaje.PedirPersonajes, TipoMensaje.CrearPersonaje,
            TipoMensaje.SeleccionarPersonaje, TipoMensaje.MoverConSecuencia, TipoMensaje.ConsultarFabricacion,
            TipoMensaje.EjecutarFabricacion, TipoMensaje.SincronizarReloj, TipoMensaje.CambiarContrasena,
            TipoMensaje.PersonalizarApariencia, TipoMensaje.ComprarEnTienda, TipoMensaje.VenderEnTienda,
            TipoMensaje.UsarEncargo
        };

    /// <summary>
    /// Types the client accepts from the server; Evaluar still filters them by phase and
    /// correlation.
    /// </summary>
    internal static readonly System.Collections.Generic.IReadOnlySet<TipoMensaje> HaciaElCliente =
        new System.Collections.Generic.HashSet<TipoMensaje>
        {
            TipoMensaje.Bienvenida, TipoMensaje.Rechazo, TipoMensaje.SesionIniciada, TipoMensaje.Expulsado,
            TipoMensaje.MundoEntrado, TipoMensaje.EntidadAparece, TipoMensaje.EntidadSeMueve,
            TipoMensaje.EntidadDesaparece, TipoMensaje.CorreccionPosicion, TipoMensaje.DanoAplicado,
            TipoMensaje.TelegrafiaAnunciada, TipoMensaje.EntidadMuere, TipoMensaje.EstadoPropio,
            TipoMensaje.VidaEntidad, TipoMensaje.AccionRechazada, TipoMensaje.JefeCambiaFase,
            TipoMensaje.JefeCanaliza, TipoMensaje.JefeCanalizacionRota, TipoMensaje.BotinConcedido,
            TipoMensaje.Inventario, TipoMensaje.EquipoPropio, TipoMensaje.AtributosPropios,
            TipoMensaje.ResultadoMejora, TipoMensaje.EstadoGrupo, TipoMensaje.InvitacionGrupo,
            TipoMensaje.Dijo, TipoMensaje.Bloqueados, TipoMensaje.DenunciaRecibida,
            TipoMensaje.HabilidadesPropias, TipoMensaje.EstadoCombate, TipoMensaje.Mercado,
            TipoMensaje.OperacionMercadoConfirmada, TipoMensaje.MensajeChatRecibido, TipoMensaje.EstadoSocial,
            TipoMensaje.AccionSocialConfirmada, TipoMensaje.Contenedor,
            TipoMensaje.MovimientoContenedorConfirmado, TipoMensaje.Examen,
            TipoMensaje.ConfirmacionInteraccionRequerida, TipoMensaje.InteraccionCompletada,
            TipoMensaje.EstadoTactico, TipoMensaje.ResultadoOperacionGremio, TipoMensaje.DatosGremio,
            TipoMensaje.ResultadoOperacionVivienda, TipoMensaje.DatosVivienda, TipoMensaje.ObjetosSuelo,
            TipoMensaje.EstadoRecargasHabilidad, TipoMensaje.DetallesHabilidadesPropias,
            TipoMensaje.MundoEntradoPorChunks, TipoMensaje.ChunkMundo, TipoMensaje.ChunkMundoOlvidado,
            TipoMensaje.RejillaMinimapa, TipoMensaje.ListaPersonajes, TipoMensaje.MovimientoConfirmado,
            TipoMensaje.EstadoFabricacion, TipoMensaje.ResultadoFabricacion, TipoMensaje.EstadoMisiones,
            TipoMensaje.RelojServidor, TipoMensaje.ObjetivoConfirmado, TipoMensaje.ObjetoSueloCambio,
            TipoMensaje.AparienciaCambiada, TipoMensaje.Tienda, TipoMensaje.Caida
        };
}

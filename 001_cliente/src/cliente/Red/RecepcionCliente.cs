using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal static class PoliticaRecepcionProtocolo
{
    internal const double PlazoRespuestaAccesoSegundos = 6;
    internal const double PlazoRespuestaConDerivacionSegundos = 12;
    internal const int MaximoDiagnostico = 160;
    internal const double EsperaTrasDemasiadasOrdenes = 5.0;
    internal const double EsperaTrasConexionLenta = 3.0;

    internal static bool EsperaRespuestaDeAcceso(FaseConexion fase, bool hayOperacionPendiente = false) =>
        hayOperacionPendiente
        || fase is FaseConexion.EsperandoBienvenida or FaseConexion.EsperandoReconexion
            or FaseConexion.EsperandoAutenticacion or FaseConexion.Conectada;

    internal static bool PlazoAgotado(
        FaseConexion fase, double delta, double limite, ref double transcurrido, bool hayOperacionPendiente = false)
    {
        if (!EsperaRespuestaDeAcceso(fase, hayOperacionPendiente)) return false;
        transcurrido += delta;
        return transcurrido > limite;
    }

    internal static double LimiteEsperaDeAcceso(FaseConexion fase, bool hayAltaEnVuelo) =>
        fase == FaseConexion.EsperandoAutenticacion || hayAltaEnVuelo
            ? PlazoRespuestaConDerivacionSegundos
            : PlazoRespuestaAccesoSegundos;

    internal static bool FaseAdmite(TipoMensaje tipo, FaseConexion fase) => fase switch
    {
        FaseConexion.EsperandoBienvenida =>
            tipo is TipoMensaje.AccesoOk or TipoMensaje.InicioSesionDenegado,
        FaseConexion.EsperandoReconexion or FaseConexion.EsperandoAutenticacion =>
            tipo is TipoMensaje.AccesoOk or TipoMensaje.InicioSesionDenegado
                 or TipoMensaje.InicioSesionOk,
        FaseConexion.Conectada =>
            tipo is TipoMensaje.AccesoOk or TipoMensaje.InicioSesionDenegado,
        FaseConexion.EnSesion => tipo != TipoMensaje.InicioSesionOk,
        _ => false,
    };

    internal static bool CorrelacionAdmite(
        TipoMensaje tipo, PeticionAcceso? cabeza, FaseConexion fase) => tipo switch
        {
            TipoMensaje.AccesoOk =>
                cabeza is PeticionAcceso.Entrada or PeticionAcceso.Creacion,
            TipoMensaje.InicioSesionOk => cabeza == PeticionAcceso.Acceso,
            TipoMensaje.InicioSesionDenegado => cabeza is not null || fase == FaseConexion.EnSesion,
            _ => true,
        };

    internal static VeredictoTrama Evaluar(
        ReadOnlySpan<byte> trama, FaseConexion fase, PeticionAcceso? cabeza)
    {
        if (trama.Length == 0) return VeredictoTrama.TramaVacia;
        var tipo = (TipoMensaje)trama[0];
        if (HaciaElServidor.Contains(tipo)) return VeredictoTrama.SentidoInvertido;
        if (!HaciaElCliente.Contains(tipo)) return VeredictoTrama.TipoDesconocido;
        if (!FaseAdmite(tipo, fase)) return VeredictoTrama.FaseIncorrecta;
        if (!CorrelacionAdmite(tipo, cabeza, fase)) return VeredictoTrama.CorrelacionIncorrecta;
        return VeredictoTrama.Aceptada;
    }

    internal static SecuelaCierre Descartar(string diagnostico) => new(
        FaseConexion.Desconectada, Reintentar: false,
        VolverAIniciarSesion: false, GuardarPerfil: true,
        ClaveToast: "red.error.protocolo", Diagnostico: Acotar(diagnostico),
        CodigoCierre: 1002, Motivo: "protocolo", RestaurarBordeSano: true);

    internal static SecuelaCierre Expulsar(string motivoClave) => new(
        FaseConexion.Desconectada, Reintentar: false,
        VolverAIniciarSesion: false, GuardarPerfil: true,
        ClaveToast: motivoClave, Diagnostico: "",
        CodigoCierre: 1000, Motivo: "expulsado", RestaurarBordeSano: true);

    internal static SecuelaCierre? CierreDelServidor(int codigo, string razon, int intentoTrasReinicio = 0) => codigo switch
    {
        4001 => Expulsar(CierreSesionProtocolo.ClaveTerminal(razon)),
        4008 => DemasiadasOrdenes(),
        4009 => ServidorReiniciando(intentoTrasReinicio),
        4010 => ConexionLenta(),
        1000 when razon == "red.error.inactividad" => CerradoPorInactividad(),
        1000 when razon == "sesion.aviso.contrasena_cambiada" => ContrasenaCambiada(),
        1000 when razon == "red.error.version_incompatible" => VersionIncompatible(),
        _ => null,
    };

    internal static SecuelaCierre VersionIncompatible() => new(
        FaseConexion.Desconectada, Reintentar: false,
        VolverAIniciarSesion: true, GuardarPerfil: true,
        ClaveToast: "red.error.version_incompatible", Diagnostico: "",
        CodigoCierre: 1000, Motivo: "red.error.version_incompatible",
        RestaurarBordeSano: true);

    internal static readonly System.Collections.Immutable.ImmutableArray<double>
        EsperasTrasReinicio = [5.0, 10.0, 20.0, 30.0];

    internal static SecuelaCierre CerradoPorInactividad() => new(
        FaseConexion.Desconectada, Reintentar: true,
        VolverAIniciarSesion: true, GuardarPerfil: true,
        ClaveToast: "red.error.inactividad", Diagnostico: "",
        CodigoCierre: 1000, Motivo: "red.error.inactividad",
        RestaurarBordeSano: false);

    internal static SecuelaCierre SesionCerrada() => new(
        FaseConexion.Desconectada, Reintentar: false,
        VolverAIniciarSesion: false, GuardarPerfil: true,
        ClaveToast: "sesion.cerrada_por_jugador", Diagnostico: "",
        CodigoCierre: 1000, Motivo: "sesion cerrada por el jugador",
        RestaurarBordeSano: true);

    internal static SecuelaCierre ContrasenaCambiada() => new(
        FaseConexion.Desconectada, Reintentar: false,
        VolverAIniciarSesion: false, GuardarPerfil: true,
        ClaveToast: "sesion.aviso.contrasena_cambiada", Diagnostico: "",
        CodigoCierre: 1000, Motivo: "sesion.aviso.contrasena_cambiada",
        RestaurarBordeSano: true);

    internal static SecuelaCierre EsperarSitioTrasReinicio() => new(
        FaseConexion.Desconectada, Reintentar: true,
        VolverAIniciarSesion: true, GuardarPerfil: true,
        ClaveToast: "red.aviso.servidor_lleno",
        Diagnostico: "", CodigoCierre: 1001,
        Motivo: "red.error.servidor_lleno", RestaurarBordeSano: false);

    internal static bool InsistenciaAgotada(bool trasReinicio, double reconectando, double tope) =>
        !trasReinicio && reconectando >= tope;

    internal static SecuelaCierre DemasiadasOrdenes() => new(
        FaseConexion.Desconectada, Reintentar: true,
        VolverAIniciarSesion: true, GuardarPerfil: true,
        ClaveToast: "red.error.demasiadas_ordenes", Diagnostico: "",
        CodigoCierre: 4008,
        Motivo: "red.error.demasiadas_ordenes",
        RestaurarBordeSano: false,
        Espera: EsperaTrasDemasiadasOrdenes);

    internal static SecuelaCierre ConexionLenta() => new(
        FaseConexion.Desconectada, Reintentar: true,
        VolverAIniciarSesion: true, GuardarPerfil: true,
        ClaveToast: "red.error.conexion_lenta", Diagnostico: "",
        CodigoCierre: 4010,
        Motivo: "red.error.conexion_lenta",
        RestaurarBordeSano: false,
        Espera: EsperaTrasConexionLenta);

    internal static double EsperaTrasReinicio(int intento) =>
        EsperasTrasReinicio[Math.Clamp(intento, 0, EsperasTrasReinicio.Length - 1)];

    internal static SecuelaCierre ServidorReiniciando(int intento) => new(
        FaseConexion.Desconectada, Reintentar: true,
        VolverAIniciarSesion: true, GuardarPerfil: true,
        ClaveToast: "red.aviso.servidor_reiniciando",
        Diagnostico: "", CodigoCierre: 4009,
        Motivo: "red.aviso.servidor_reiniciando", RestaurarBordeSano: false,
        Espera: EsperaTrasReinicio(intento));

    internal static SecuelaCierre ContenerFalloInterno(string diagnostico) => new(
        FaseConexion.Desconectada, Reintentar: true,
        VolverAIniciarSesion: true, GuardarPerfil: true,
        ClaveToast: "", Diagnostico: Acotar(diagnostico),
        CodigoCierre: 1011, Motivo: "fallo interno", RestaurarBordeSano: false);

    internal static SecuelaCierre PerderPorEnvio() => new(
        FaseConexion.Desconectada, Reintentar: true,
        VolverAIniciarSesion: true, GuardarPerfil: true,
        ClaveToast: "", Diagnostico: "",
        CodigoCierre: 1001, Motivo: "envio fallido", RestaurarBordeSano: false);

    internal static void ExigirConsumoTotal(ref LectorBinario lector, TipoMensaje tipo)
    {
        if (lector.Restantes != 0)
            throw new ProtocoloMalFormadoException(
                $"la trama {tipo} deja {lector.Restantes} byte(s) sin consumir; "
                + "una trama se lee entera o no vale.");
    }

    private static string Acotar(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        return texto.Length <= MaximoDiagnostico ? texto : texto[..MaximoDiagnostico] + "…";
    }

    internal static readonly System.Collections.Generic.IReadOnlySet<TipoMensaje> HaciaElServidor =
        new System.Collections.Generic.HashSet<TipoMensaje>
        {
            TipoMensaje.PegarMensaje, TipoMensaje.Atacar, TipoMensaje.RegalarObjeto,
            TipoMensaje.EnviarCreateUser, TipoMensaje.Tirar, TipoMensaje.ConfigurarServidor,
            TipoMensaje.PromoverAdmin, TipoMensaje.EliminarPersonaje, TipoMensaje.CrearTeleport,
            TipoMensaje.BorrarTeleport, TipoMensaje.Online, TipoMensaje.Quit,
            TipoMensaje.Uptime, TipoMensaje.PedirServidor, TipoMensaje.PedirDimensiones,
            TipoMensaje.SolicitarInvocacion, TipoMensaje.SubirNivel,
            TipoMensaje.SolicitarEntrenador, TipoMensaje.Entrenar,
            TipoMensaje.MeditarFeromonas, TipoMensaje.MeditarPodos,
            TipoMensaje.Enlistarse, TipoMensaje.ElegirNavegacion,
            TipoMensaje.OtorgarCriaturaComerciable, TipoMensaje.CanjearPorCredito,
            TipoMensaje.ActualizarTienda, TipoMensaje.ConfigurarServidorDefinitivo,
            TipoMensaje.ConfigurarMision, TipoMensaje.BonificarExperiencia,
            TipoMensaje.AccionArmada, TipoMensaje.SeleccionarBoveda,
            TipoMensaje.Atesorar, TipoMensaje.Desatesorar,
            TipoMensaje.AtesorarMochila, TipoMensaje.DepositarBoveda,
            TipoMensaje.RecuperarBoveda, TipoMensaje.DepositarOroBoveda,
            TipoMensaje.RecuperarOroBoveda, TipoMensaje.ArrojarBuleto,
            TipoMensaje.TomarBuleto, TipoMensaje.ActualizarConcede,
            TipoMensaje.ActualizarNombreBando, TipoMensaje.ActualizarEstadoGuerra,
            TipoMensaje.PedirPerfilDeBando, TipoMensaje.Inmovilizar,
            TipoMensaje.Comerciar, TipoMensaje.CanjearBucima,
            TipoMensaje.AprenderHechizo, TipoMensaje.AdquirirEnVigencia,
            TipoMensaje.RankingRondas, TipoMensaje.SolicitarBazarChat,
            TipoMensaje.PedirEspecieEnEntrenamiento, TipoMensaje.ConsultarEsbirrosVivos,
            TipoMensaje.ConsultarArca,
            TipoMensaje.AtesorarientoEnArca, TipoMensaje.RecuperarDeArca,
            TipoMensaje.LeerLibreta, TipoMensaje.ConsultarRanking,
            TipoMensaje.PedirListadoObjetosDescanso,
            TipoMensaje.ElegirObjetoDescanso, TipoMensaje.SoltarObjetoDeDescanso,
            TipoMensaje.IntercambiarObjetosDescanso, TipoMensaje.PedirDetallesDeObjeto,
            TipoMensaje.ConsultarPerfil,
            TipoMensaje.ChatGlobal, TipoMensaje.ChatComerciantes, TipoMensaje.ChatRealeza,
            TipoMensaje.TomarObjeto, TipoMensaje.SoltarObjeto, TipoMensaje.ListDrop,
            TipoMensaje.DropearTodo, TipoMensaje.UsarObjeto, TipoMensaje.SeleccionarObjeto,
            TipoMensaje.MejorarObjeto,
            TipoMensaje.Consultar
        };

    internal static readonly System.Collections.Generic.IReadOnlySet<TipoMensaje> HaciaElCliente =
        new System.Collections.Generic.HashSet<TipoMensaje>
        {
            TipoMensaje.BienvenidaOk, TipoMensaje.BienvenidaDenegada,
            TipoMensaje.ReconexionOk, TipoMensaje.ReconexionDenegada,
            TipoMensaje.AccesoDenegado, TipoMensaje.AccesoOk,
            TipoMensaje.AutenticacionEnCurso,
            TipoMensaje.InicioSesionOk, TipoMensaje.InicioSesionDenegado,
            TipoMensaje.VersionServidor,
            TipoMensaje.EnInventario, TipoMensaje.ExpulsadoPorAdmin,
            TipoMensaje.EnviarListas, TipoMensaje.TiempoServidor,
            TipoMensaje.CreateUserOk, TipoMensaje.CreateUserDenegado,
            TipoMensaje.EnviarDatos, TipoMensaje.MostrarListaEspecies,
            TipoMensaje.RompioAtaque, TipoMensaje.RompioMagia,
            TipoMensaje.CambiarHMI, TipoMensaje.CuentaAtras,
            TipoMensaje.EnviarUserOro, TipoMensaje.ActualizarDefMagicaDef,
            TipoMensaje.SubeSky, TipoMensaje.BajaSky,
            TipoMensaje.SEGUIR, TipoMensaje.ParalizaOK, TipoMensaje.QuitParalisis,
            TipoMensaje.ActualizarStatusDeCombate,
            TipoMensaje.ActualizarVidaYMana, TipoMensaje.ActualizarCantidadDeTrabajadores,
            TipoMensaje.ClanDisponible, TipoMensaje.VboSiClan,
            TipoMensaje.ImperialDisponible, TipoMensaje.VboSiImperial,
            TipoMensaje.ActualizarEstado, TipoMensaje.ActualizarEstadoY,
            TipoMensaje.IncrementoStats,
            TipoMensaje.CambiarItem, TipoMensaje.ActualizarCantidadDeTodosItemsBoveda,
            TipoMensaje.PuedePasar, TipoMensaje.NoPuedePasar, TipoMensaje.TirarItem,
            TipoMensaje.CambioDimensiones, TipoMensaje.NoEmparejar,
            TipoMensaje.EmparejandoHastaX, TipoMensaje.RestarCantidadItemObservado,
            TipoMensaje.SigueEnBusquedaDeDimensiones,
            TipoMensaje.Teleporter, TipoMensaje.MarcadoCriminalmente,
            TipoMensaje.DispararCriminalmente, TipoMensaje.NoDispararCriminalmente,
            TipoMensaje.ActualizarJP, TipoMensaje.ActualizarNivel,
            TipoMensaje.ActualizarMochila, TipoMensaje.ActualizarPretendidoCercania,
            TipoMensaje.ActualizarPosicionPersonajeObservado,
            TipoMensaje.ActualizarDatosDePersonajeObservado,
            TipoMensaje.ActualizarMunicionPorPersonajeObservado,
            TipoMensaje.ActualizarFlechaPorLaQueSeConcede,
            TipoMensaje.ActualizarExpProgreso, TipoMensaje.InformarItemAConsumir
        };
}

/*
 * Keeps the game client's WebSocket link to the server in a Godot node and mirrors the player's
 * state from it, telling the interface about changes through Godot signals. Conectar stores the
 * URL and credentials and opens a WebSocketPeer through AbrirSocket. Each frame, _Process runs its
 * countdowns first. It then either waits out a restart delay, counts down a reconnect while no
 * socket exists, or polls the socket, flushes held frames once enough time has passed since the
 * last step, and hands the ready state to ProcesarRespuesta. Pre-world actions build a message
 * with ConstruirMensaje, encode it as UTF-8 and pass it to GestionarEnvio with a status text. The
 * reset methods clear per-world, per-interaction and per-session state separately, so each can run
 * on its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Godot;

namespace MelviVia.Cliente.Red;

public partial class ConexionServidor : Node, IAplicadorMensajes, IEmisorTramas, IPuertoTramas
{
    /// <summary>
    /// Besides rejection reasons, AbrirSocket emits this with a message that embeds the Godot Error
    /// value when ConnectToUrl fails.
    /// </summary>
    [Signal]
    public delegate void RechazadoEventHandler(string motivoClave);

    [Signal]
    public delegate void CambioContrasenaRechazadoEventHandler(string motivoClave);

    [Signal]
    public delegate void EstadoRedEventHandler(string clave);

    /// <summary>
    /// Carries whole seconds left. _Process emits it only when that integer changes, so listeners
    /// get about one update per second, not one per frame.
    /// </summary>
    [Signal]
    public delegate void ReconectandoEventHandler(int segundosRestantes);

    [Signal]
    public delegate void ConectadoEventHandler();

    [Signal]
    public delegate void ContenedoresCambioEventHandler();

    [Signal]
    public delegate void InteraccionCambioEventHandler();

    [Signal]
    public delegate void TacticaCambioEventHandler();

    [Signal]
    public delegate void GremioCambioEventHandler();

    [Signal]
    public delegate void ViviendaCambioEventHandler();

    [Signal]
    public delegate void MundoCambioEventHandler();

    [Signal]
    public delegate void MundoListoEventHandler();

    [Signal]
    public delegate void MercadoCambioEventHandler();

    [Signal]
    public delegate void TiendaCambioEventHandler();

    [Signal]
    public delegate void SocialCambioEventHandler();

    [Signal]
    public delegate void SesionIniciadaEventHandler();

    public bool SecretosAccesoEnMemoria { get; } = true;
    public int TopeInsistencia { get; } = TopeReimpresionesInsistentes;

    public int MiId { get; private set; }
    public string MiNombre { get; private set; } = "";
    public string MiForma { get; private set; } = "";
    public long MiUltimoPasoMs { get; private set; }
    public long MiUltimoAtaqueMs { get; private set; }
    public long HabilidadesSolicitadas { get; private set; }
    public long BotinesRecibidos { get; private set; }
    public float MiOrientacion { get; private set; }
    public long MiUltimoDanoMs { get; private set; }
    public long IdUltimoExamen { get; private set; }
    public long EquipoRecibido { get; private set; }
    public int Peso { get; private set; }
    public int Capacidad { get; private set; }
    public int Nivel { get; private set; }
    public long Experiencia { get; private set; }
    public long UltimoCombatePropioMs { get; private set; }
    public bool EnCombate { get; private set; }
    public int ProgresoNivel { get; private set; }
    public bool Sobrecargado { get; private set; }
    public bool BolsaAbierta { get; private set; }
    public long PiezaElegida { get; private set; } = -1;
    public int Vida { get; private set; }
    public int VidaMaxima { get; private set; }
    public int Vigor { get; private set; }
    public int VigorMaximo { get; private set; }
    public long EstadoPropioRecibido { get; private set; }
    public long AtributosPropiosRecibidos { get; private set; }
    public string UltimoAviso { get; private set; } = "conectando al mundo";
    public string TextoHabilidadUsada { get; private set; }
    public string CanalActivo { get; private set; }
    public bool ChatAbierto { get; private set; }
    public string GremioId { get; private set; } = "-1";
    public string RangoLimitesGremioId { get; private set; }
    public string ViviendaId { get; private set; } = "-1";
    public string DepositoGremioId { get; private set; } = "-1";
    public bool DepositoEsGremio { get; private set; }
    public bool DentroVivienda { get; private set; }
    public string ViviendaHabitadaId { get; private set; }
    public string DestinatarioPrivadoId { get; private set; }
    public string DestinatarioPrivadoNombre { get; private set; }
    public bool EnMundo { get; private set; }
    private double _aceleracionExpiraMs;
    public long MiPersonajeId { get; private set; }
    public bool GrupoAbierto { get; private set; }
    public bool EnGrupo { get; private set; }

    /// <summary>
    /// Null means there is no connection. _Process then skips polling and may run the reconnect
    /// countdown. AbrirSocket closes and replaces any existing peer.
    /// </summary>
    private WebSocketPeer _ws;
    private bool _cambioContrasenaEnVuelo;
    private EstadoRed _estadoPrevio = EstadoRed.Inactivo;

    /// <summary>
    /// Used until Conectar overrides it.
    /// </summary>
    private string _url = "ws://127.0.0.1:8020/ws";
    private string _correo = "";
    private string _contrasena = "";
    private string _tokenReconexion = "";
    private int _reintentos;
    /// <summary>
    /// Seconds left to wait. _Process lowers it by delta both in the restart-wait path and in the
    /// reconnect path.
    /// </summary>
    private double _esperaReconexion;
    private bool _esReintento;
    private bool _reconexionPermitida;
    private double _tiempoReconectando;
    /// <summary>
    /// Shared by the reconnect countdown and ComprobarPlazoDeEntrada, so both skip repeats against
    /// the same last announced value.
    /// </summary>
    private int _ultimoRestanteAnunciado;
    private string _motivoEspera = "";
    /// <summary>
    /// A non-empty value marks an active restart wait. _Process counts it down and reopens the
    /// socket, and AbrirSocket clears it.
    /// </summary>
    private string _avisoEsperaReinicio = "";

    /// <summary>
    /// Compared against engine ticks in ms after multiplying by 1000, so it holds an entry deadline
    /// in seconds. Zero or less disables the check.
    /// </summary>
    private double _esperaConexion;

    private long _siguienteExamen;
    private string _inventarioEnCurso;
    private string _inventarioDemandado;
    private int _marcaInventario = -1;
    /// <summary>
    /// Seconds until the next EnviarReloj. Once positive, it re-arms to 5.0 each time it runs out,
    /// so the clock is sent every five seconds. Zero keeps it off.
    /// </summary>
    private double _siguienteMuestraReloj;
    private long _saludoEnMs;
    private string _avisoHabilidadUsada = "";
    /// <summary>
    /// Deadline in engine ms for the ability notice. Zero means no deadline, and CerrarContenedor
    /// clears the notice only after the deadline has passed.
    /// </summary>
    private long _avisoHabilidadUsadaHastaMs;

    public ConexionServidor()
    {
        // Godot runs lower priority values first, so this node's _Process runs before nodes left
        // at the default of 0. Server state is then updated before other nodes read it in the same
        // frame.
        ProcessPriority = -268435456;
    }

    // ------------------------------------------------------------------
    // Conexión de la propia capa visual
    // ------------------------------------------------------------------

    public void Conectar(string url, string correo, string contrasena)
    {
        _url = url;
        _correo = correo;
        _contrasena = contrasena;
        // A fresh connect is neither a retry nor allowed to reconnect by itself, so if the socket
        // later becomes null, _Process will not count down until these flags are set again.
        _esReintento = false;
        _reconexionPermitida = false;
        _reintentos = 0;
        _followIntent = "";
        _followWanted = false;
        _later = new();

        AbrirSocket();
    }

    private void AbrirSocket()
    {
        _avisoEsperaReinicio = "";
        if (_ws is not null)
        {
            // Code 1000 is the WebSocket normal closure. The old peer is closed before a new one
            // replaces it, so two sockets never stay open together.
            _ws.Call("close", 1000);
            _ws = null;
        }

        _followWanted = false;
        _followKnownCurrent = false;

        // Inbound and outbound buffers are 1 MiB each, with up to 128 queued packets. SetNoDelay
        // below turns off Nagle batching for small frames.
        _ws = new WebSocketPeer { InboundBufferSize = 1048576, OutboundBufferSize = 1048576, MaxQueueSize = 128 };
        _ws.SetNoDelay(true);
        var errorConexion = _ws.ConnectToUrl(_url);
        // On failure the interface gets the server status key and a rejection carrying the error
        // value.
        if (errorConexion != Error.Ok)
        {
            EmitSignal(SignalName.EstadoRed, "servidor");
            EmitSignal(SignalName.Rechazado, $"no se pudo abrir la conexión {errorConexion}");
        }
    }

    public override void _Process(double delta)
    {
        if (_siguienteMuestraReloj > 0.0)
        {
            _siguienteMuestraReloj -= delta;
            if (_siguienteMuestraReloj <= 0.0)
            {
                _siguienteMuestraReloj = 5.0;
                EnviarReloj();
            }
        }
        // Countdowns run before the connection checks, so they keep ticking during restart waits
        // and while no socket exists.
        _fieldCooldown.Tick(delta, IdUltimoExamen, EquipNatAura, WatchPercepcion);
        TickFallback(delta);
        ReintentarCapasDeesfuerzo();
        // Counted in ms by subtracting delta*1000. It is clamped to 0 and TacticaCambio fires
        // once. For example, 250 ms at 60 fps (about 16.7 ms per frame) fires on the 15th frame.
        if (_tacticaConsultaMs > 0)
        {
            _tacticaConsultaMs -= delta * 1000.0;
            if (_tacticaConsultaMs <= 0)
            {
                _tacticaConsultaMs = 0;
                EmitSignal(SignalName.TacticaCambio);
            }
        }
        // Same one-shot countdown as above, for _cinColdownMs.
        if (_cinColdownMs > 0)
        {
            _cinColdownMs -= delta * 1000.0;
            if (_cinColdownMs <= 0)
            {
                _cinColdownMs = 0;
                EmitSignal(SignalName.TacticaCambio);
            }
        }
        ProcesarSolapasDeEsperaCacheada(delta);
        EjecutarCalentamientosCada(delta);
        EjecutarEventosTranscurridos(delta);

        // While a restart wait is active, the frame ends here, so the socket is neither polled nor
        // processed. On expiry the entry deadline is zeroed, the optional Peer callback runs, and
        // a new socket opens.
        if (_avisoEsperaReinicio.Length > 0)
        {
            _esperaReconexion -= delta;
            if (_esperaReconexion > 0.0)
            {
                return;
            }

            _avisoEsperaReinicio = "";
            _esperaConexion = 0.0;
            Peer.IniciarEsperaDeimporteDelCalor?.Invoke();
            AbrirSocket();
            return;
        }

        if (_ws is null)
        {
            // The countdown runs only when both flags are set. For example, 2.4 s announces 3,
            // then 1.9 s announces 2, and at 0 or below AbrirSocket is called.
            if (_esReintento && _reconexionPermitida)
            {
                _esperaReconexion -= delta;
                var restante = (int)Math.Ceiling(Math.Max(0.0, _esperaReconexion));
                if (restante != _ultimoRestanteAnunciado)
                {
                    _ultimoRestanteAnunciado = restante;
                    EmitSignal(SignalName.Reconectando, restante);
                }

                if (_esperaReconexion <= 0.0)
                {
                    AbrirSocket();
                }
            }
            return;
        }

        // WebSocketPeer must be polled each frame to move data and update its ready state.
        _ws.Call("poll");
        var ahora = (long)Time.GetTicksMsec();
        if (!EnMundo)
        {
            ComprobarPlazoDeEntrada(ahora);
        }
        ComprobarPenalizacion(ahora);

        // Set once, in UTC DateTime ticks (100 ns units), on the first in-world frame where it is
        // still zero.
        if (EnMundo && _calentamientoPaso == 0)
        {
            _calentamientoPaso = DateTime.UtcNow.Ticks;
        }

        // Held frames wait until FiloDelPasoMs has passed since the last step. Copying and
        // clearing first lets EnviarTrama change the list without breaking the loop.
        if (_enviosRetenidos.Count > 0 && ahora - MiUltimoPasoMs >= FiloDelPasoMs)
        {
            var retenidos = new List<string>(_enviosRetenidos);
            _enviosRetenidos.Clear();
            foreach (var trama in retenidos)
            {
                // The text after the last '|' is EnviarTrama's first argument and the text before
                // it is the second. So "a|b|c" sends ("c", "a|b"), and entries without '|' are
                // dropped.
                var ultimoPos = trama.LastIndexOf('|');
                if (ultimoPos < 0)
                {
                    continue;
                }
                EnviarTrama(trama[(ultimoPos + 1)..], trama[..ultimoPos]);
            }
        }

        // When the post-step dispatch runs, that frame skips the expiry, retry and fallback calls
        // and both signals. Otherwise those run and signal on every in-world frame.
        if (_enviosTrasFiloDelPaso.Count > 0
            && ahora - MiUltimoPasoMs >= FiloDelPasoMs
            && EnMundo)
        {
            DespacharEnviosTrasFiloDelPaso();
        }
        else if (EnMundo)
        {
            CaducarBorradoresSinRespuesta(ahora);
            ReintentarObjetivosInciertos(ahora);
            FallbackPublicarAvistamientosPost(ahora);
            FallbackPublicarTrozosPojetosPost(ahora);
            EmitSignal(SignalName.InteraccionCambio);
            EmitSignal(SignalName.TacticaCambio);
        }

        // Runs after poll, so it sees the state as of this frame.
        ProcesarRespuesta(_ws.Call("get_ready_state").As<WebSocketPeer.State>());
    }

    /// <summary>
    /// Example: _esperaConexion 12.0 and ahoraMs 9500 give ceil((12000-9500)/1000) = 3 seconds. The
    /// text is shown only when that number changes.
    /// </summary>
    private void ComprobarPlazoDeEntrada(long ahoraMs)
    {
        if (_esperaConexion <= 0.0)
        {
            return;
        }

        var restante = (int)Math.Ceiling((_esperaConexion * 1000.0 - ahoraMs) / 1000.0);
        if (restante == _ultimoRestanteAnunciado)
        {
            return;
        }
        _ultimoRestanteAnunciado = restante;
        MostrarMotivoEspera("entrando en el mundo", restante, TextoPreparaMundo);
    }

    /// <summary>
    /// Sets the visible notice and wakes the container, interaction and tactics listeners together.
    /// </summary>
    private void CambiarAvisoDeLaEspera(string aviso)
    {
        UltimoAviso = aviso;
        EmitSignal(SignalName.ContenedoresCambio);
        EmitSignal(SignalName.InteraccionCambio);
        EmitSignal(SignalName.TacticaCambio);
    }

    private void AnunciarInsistencia()
    {
        CambiarAvisoDeLaEspera(TextoEspera(LimiteEsperaDeAcceso));
    }

    /// <summary>
    /// After a cold-start rejection, or with retries in flight, the limit is _esperaDeSonda. With
    /// none in flight and a positive value, it is a tenth rounded up (25 gives 3). Zero or negative
    /// passes through unchanged.
    /// </summary>
    private int LimiteEsperaDeAcceso() =>
        TrasRechazoDeInicioEnFrio
            ? _esperaDeSonda
            : _reintentosInFlight.Count > 0
                ? _esperaDeSonda
                : _reintentosInFlight.Count == 0 && _esperaDeSonda > 0
                    ? (int)Math.Ceiling(_esperaDeSonda / 10.0)
                    : _esperaDeSonda;

    private void RetirarMuerteVisible()
    {
        // Emits only while a visible death id is set, meaning 0 or above.
        if (_muerteVisibleId >= 0)
        {
            EmitSignal(SignalName.InteraccionCambio);
            EmitSignal(SignalName.TacticaCambio);
        }
    }

    private void VentanaContenedorPermitida()
    {
        _afkVentanaPermitida = true;
    }

    private void CerrarContenedor()
    {
        // Returns when no deadline is set (0) or it has not passed yet. Only then are the ability
        // notice and its deadline cleared and listeners told.
        if (_avisoHabilidadUsadaHastaMs == 0 || (long)Time.GetTicksMsec() <= _avisoHabilidadUsadaHastaMs)
        {
            return;
        }

        _avisoHabilidadUsada = "";
        _avisoHabilidadUsadaHastaMs = 0;
        EmitSignal(SignalName.InteraccionCambio);
        EmitSignal(SignalName.TacticaCambio);
    }

    private void SonarPisadas()
    {
        if (!EligeLaCapaDelContenido() || !MovieEmitidoAquel2s)
        {
            return;
        }
        // Called by method name. The null-conditional skips it when no audio player is set.
        Peer.AudioPlayer?.Call("play_movement");
    }

    private void ConsultarFabricacion()
    {
        if (!EligeLaCapaDelContenido() || !_afkMostrarFabricada)
        {
            return;
        }

        // The flag is cleared before emitting, so each setting produces a single emission.
        _afkMostrarFabricada = false;
        EmitirSensacionFabricada();
    }

    private string HabilidadUsadaReciente() => TextoHabilidadUsada;

    private void AvisoHabilidadUsada(string aviso)
    {
        CambiarAvisoDeLaEspera(aviso);
    }

    private void ReubicarFixture(bool aqui)
    {
        // Emits only on a real change, so repeated calls with the same value stay silent.
        if (_fixtureVisible == aqui)
        {
            return;
        }

        _fixtureVisible = aqui;
        EmitSignal(SignalName.InteraccionCambio);
    }

    private void Caducar(bool caduco)
    {
        // Same change-only emission as ReubicarFixture.
        if (_tallerCaducado == caduco)
        {
            return;
        }

        _tallerCaducado = caduco;
        EmitSignal(SignalName.InteraccionCambio);
    }

    private void PenalizacionPasoEn(double restanteS, bool iniciaBloqueo)
    {
        // The server is notified first, then local step control restarts with the remaining
        // seconds.
        EnviarPenalizacionFiloDelPasoServidor(iniciaBloqueo);
        ReiniciarControlDelPaso(restanteS);
    }

    private void ReiniciarContenedores()
    {
        // Zeroes both container ids and empties the known and requested sets. ContenedoresCambio
        // then fires once so listeners redraw from the empty state.
        _contenedorId = 0;
        _contenedorEsperado = 0;
        _contenedores.Clear();
        _contenedoresSolicitados.Clear();
        _avisoContenedorFallo = null;
        IgnorarContenedorPendiente = true;
        EmitSignal(SignalName.ContenedoresCambio);
    }

    private void ReiniciarInteracciones()
    {
        _interaccionCandado = false;
        _pendienteInteraccion = false;
        _interaccionRegistrada = null;
        _interaccionCursoEsperado = -1;
        IgnorarInteraccionPendiente = true;

        // Pending target keys move into the lost set before the pending set is cleared, so they
        // are kept as lost, not silently dropped.
        foreach (var clave in _pendientesInteraccionObjetivo) _perdidosInteraccionObjetivo.Add(clave);
        _pendientesInteraccionObjetivo.Clear();
        _pendientesRecoleccion.Clear();
        _pendientesServicioLugar.Clear();
        _serviciosLugar.Clear();
        _pendientesDeconstruccion.Clear();
        _pendientesContenedorLugar.Clear();
        _contenedoresLugar.Clear();
        _pendientesTomarContenedorLugar.Clear();
        _pendientesVistaContenedorPropio.Clear();
        _pendientesListaObjetosPropios.Clear();

        EmitSignal(SignalName.InteraccionCambio);
        EmitSignal(SignalName.TacticaCambio);
    }

    private void OlvidarMundoAnterior()
    {
        // Per-world state is reset, but the session and login stay intact, so a world change does
        // not require logging in again.
        EstadoPropioRecibido = 0;
        AtributosPropiosRecibidos = 0;
        _vitalidadUltimaMs = 0;
        EnMundo = false;
        _fijaciones.Reiniciar();
        _estadoZonaRecibido = false;
        _obligadaRetrasoS = 0.0;
        _maxHabilidades.Clear();
        _maxHabilidadesRecibidas = false;
        _contadorTransporte.Reiniciar();

        // These readiness flags are recomputed from stored ids and sets rather than reset, so
        // readiness known before the world change carries over.
        _mandoListoSalida = _mandoListoId == MiPersonajeId;
        _mandoTransportistasListo = _mandoListoId == -2;
        _mandoListoEntrada = _mandoEntradaListo.Contains(MiPersonajeId);
        _mandoFacilidadListo = _mandoFacilidadListoYo;
        _tacticaEfectoRecibidoId = 0;

        LimpiarCintasTransportista();
        // Each arrow node is closed, skipping nulls, before the list is emptied, so no node
        // outlives its reference here.
        _nodosFlechas.ForEach(n => n?.Cerrar());
        _nodosFlechas.Clear();
        _nodosFlechasAras.ForEach(n => n?.Cerrar());
        _nodosFlechasAras.Clear();

        foreach (var (id, pendiente) in _pendientesSolapa)
        {
            if (pendiente == PendienteSolapa.MundoMute)
            {
                _pendientesSolapa.Remove(id);
            }
        }
        // Both sync strings are reset to empty in one assignment.
        _sincAlterDir = _sincAlterInv = "";
    }

    private void NotificarAccesoFallido()
    {
        CambiarAvisoDeLaEspera(AvisoAccesoFallido());
    }

    private void NotificarMundoCambio(bool apartado)
    {
        // A separate change emits at once. Otherwise the flag is set and EmitirMundoCambioAhora
        // emits later and clears it.
        if (apartado)
        {
            EmitSignal(SignalName.MundoCambio);
            return;
        }

        _mundoCambioPendiente = true;
    }

    private void EmitirMundoCambioAhora()
    {
        _mundoCambioPendiente = false;
        EmitSignal(SignalName.MundoCambio);
    }

    private void EnviarHola()
    {
        // Sends the greeting with the credentials stored by Conectar or Autenticar, after
        // resetting the name-wait marker.
        _esperaNombreInsistencia = -1;
        PrepararEnvio();
        GestionarEnvio(
            TextoSolicitarAccesoJugador,
            Encoding.UTF8.GetBytes(ConstruirMensaje(["hola", "lgn25-lan-120", _correo, _contrasena]))
        );
    }

    private void AsegurarConexionParaAcceso()
    {
        // Access actions are refused during an automatic retry. A greeting is sent only when there
        // is no socket or it is closing or closed, and a connecting or open socket is left alone.
        if (_enReintentoAutomatico)
        {
            EmitirAccionBloqueada(TextoAccionBloqueadaExplicita);
            return;
        }

        if (_ws is null)
        {
            EnviarHola();
            return;
        }

        var estado = _ws.Call("get_ready_state").As<WebSocketPeer.State>();
        if (estado == WebSocketPeer.State.Closed || estado == WebSocketPeer.State.Closing)
        {
            EnviarHola();
        }
    }

    // ---- acciones pre-mundo ------------------------------------------

    private void Registrar(string clave, params string[] datos)
    {
        // Each pre-world action first reports the user action to the optional pause for rejected
        // password changes.
        _pausaPorRechazoCambioContrasena?.OnAccionUsuario();
        AsegurarConexionParaAcceso();
        // The key is put in front of the data, so Registrar("x", "a", "b") sends ["x", "a", "b"].
        GestionarEnvio(
            TextoRegistroEnviado,
            Encoding.UTF8.GetBytes(ConstruirMensaje(datos.Prepend(clave).ToArray()))
        );
    }

    private void Autenticar(string correo, string contrasena)
    {
        _pausaPorRechazoCambioContrasena?.OnAccionUsuario();
        // New credentials are stored before AsegurarConexionParaAcceso, so any greeting it sends
        // uses them.
        _correo = correo;
        _contrasena = contrasena;
        AsegurarConexionParaAcceso();
        GestionarEnvio(
            TextoInicioSesionEnviado,
            Encoding.UTF8.GetBytes(ConstruirMensaje(["auth", _correo, _contrasena]))
        );
    }

    private void CambiarContrasena(
        string correoActual,
        string contrasenaActual,
        string contrasenaNueva
    )
    {
        // A null new password is stored as empty. The in-flight flag is set before sending, so a
        // reply arriving afterwards finds it set.
        _ultimaContrasenaEnviada = contrasenaNueva ?? "";
        _cambioContrasenaEnVuelo = true;
        _pausaPorRechazoCambioContrasena?.OnAccionUsuario();
        AsegurarConexionParaAcceso();
        GestionarEnvio(
            TextoCambioContrasenaEnviado,
            Encoding.UTF8.GetBytes(
                ConstruirMensaje(["acc_pwd", correoActual, contrasenaActual, contrasenaNueva])
            )
        );
    }

    private void PedirPersonajes()
    {
        _pausaPorRechazoCambioContrasena?.OnAccionUsuario();
        GestionarEnvio(TextoConsultaEnviada, Encoding.UTF8.GetBytes(ConstruirMensaje(["acc_chars"])));
    }

    private void SeleccionarPersonaje(int idPersonaje, string nombreEsperado)
    {
        _pausaPorRechazoCambioContrasena?.OnAccionUsuario();
        GestionarEnvio(
            TextoAccesoEnviado,
            Encoding.UTF8.GetBytes(ConstruirMensaje(["acc_sel", idPersonaje.ToString(), nombreEsperado]))
        );
    }

    private void CerrarSesion()
    {
        // Records whether the player was in the world when logout was asked. Only then is the
        // farewell text shown, and acc_out is sent either way.
        _debiaSalirRequiereConexion = EnMundo;
        if (_debiaSalirRequiereConexion)
        {
            var nombreDeSalida = Texto.Pentranumbre(MiNombre, "pantranumbre");
            MostrarSalidaControl(
                $"{nombreDeSalida} ha deshecho las amarras que lo anudaban a este piso. Solo se va tras haberlo dicho a todos."
            );
        }
        GestionarEnvio(
            TextoCierreSesionSolicitado,
            Encoding.UTF8.GetBytes(ConstruirMensaje(["acc_out"]))
        );
    }


    private void OlvidarSecretos()
    {
        // Hashing delegates are dropped on both this node and Peer, so neither keeps the old
        // session's functions.
        Hashear = null;
        HashearPeculiar = null;
        Peer.Hashear = null;
        Peer.HashearPeculiar = null;
        _fixtureTematico = "";
        // Several collections are replaced with new instances rather than cleared, so any holder
        // of an old instance still sees the old contents.
        _mensajePrueba = new Dictionary<long, string>();
        _mensajePreliminar = new Dictionary<long, string>();
        _pistaPendiente = "";
        _solapaLiteral = "";
        _seedSesion = "";
        _concealSesion = false;
        Conceal = false;
        Tinta = "";
        InkScope.Clear();
        _pendientesSolapa.Clear();
        _pendientesCrucial.Clear();
        _pendientesNatAura.Clear();
        _muraUmbralCrucial = 0.0;
        _natAuraCruda.Clear();
        _natAuraElegida.Clear();
        _natAuradaLiteral.Clear();
        _pendienteFixture.Clear();
        _analisisLote = 0;
        _analisisDeshacer = new();
        _analisisPendientes = 0;
        _analisisRegistrados = new();
        _analisisJuicio = new();
        _analisisComprobados = new();
        _frontier = new();
        _faroMuestreado = new();
        Peligro = new();
        PeligrosDesconocidos = new();
        Seales = new();
        _crestaMundo = new();
        _muroOrladoMundo = new();
        _miMasa = 0;
        _pulsoAura = 0;
        _narradoTaller = false;
        _narradorPartePendiente = 0;
        Processing = null;
        ProcessingRetrase = null;
        RetrasoAutoseguimiento = 0.0;
        TesoroFlash = new();
        _portalesConocidos = new();
        _npcsVisibles.Clear();
        _pregunta = null;
        _clarifyDigits = "";
        _valorFixturePreliminar = null;
        _fixtureVisible = false;
        // Exam ids go back to 0 and their rhythm markers to -1, the same values they hold before
        // any exam.
        _lastExamTrioId = _lastIdentifyExamId = _lastRevealLockExamId = 0L;
        _lastExamRitmo = _lastIdentifyRitmo = _lastRevealLockRitmo = -1;
        FallbackExamResult = null;
        OperandoX = Operador.Ninguno;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Audio;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

public partial class ConexionServidor : Node, IAplicadorMensajes, IEmisorTramas, IPuertoTramas
{
    /// <summary>
    /// Null means no socket exists. The fixture methods rely on this to tell whether a session is
    /// live.
    /// </summary>
    internal WebSocketPeer? _ws;

    internal WebSocketPeer.State _estadoPrevio = WebSocketPeer.State.Closed;

    /// <summary>
    /// An empty token means there is no session to resume. It also selects the shorter retry cap.
    /// </summary>
    internal string _tokenReconexion = "";

    internal string _url = "";

    internal string _correo = "";

    private string _contrasena = "";

    private bool _cambioContrasenaEnVuelo;

    internal bool _reconexionPermitida = true;

    private int _reintentos;

    internal double _esperaReconexion;

    private bool _esReintento;

    private const double EsperaInicialReconexion = 0.5;

    private const double EsperaMaximaReconexion = 8.0;

    private const double SegundosInsistiendoSinSesion = 25.0;

    /// <summary>
    /// Static because it depends only on the shared rules, not on this connection.
    /// </summary>
    private static double SegundosInsistiendoConSesion => ReglasRiesgo.SegundosPermanenciaMaxima;

    /// <summary>
    /// Without a reconnection token the client keeps retrying for only 25 s. With a token it keeps
    /// retrying for the session-holding time taken from ReglasRiesgo.
    /// </summary>
    private double TopeInsistencia =>
        string.IsNullOrEmpty(_tokenReconexion) ? SegundosInsistiendoSinSesion : SegundosInsistiendoConSesion;

    internal double _tiempoReconectando;

    internal readonly NucleoAcceso _acceso = new();

    internal readonly NucleoPersonajesCliente _personajesAcceso = new();

    private readonly CoalescedorCambioMundo _cambiosMundo = new();

    internal PresupuestoRecepcionCliente _presupuestoRecepcion = new(64, 131072);

    private string? _motivoEspera;

    /// <summary>
    /// The value -1 can never equal a computed remaining value, since those are never below zero,
    /// so the first call after a reset always emits.
    /// </summary>
    private int _ultimoRestanteAnunciado = -1;

    /// <summary>
    /// This key is in effect until the server changes the wait notice.
    /// </summary>
    private string _avisoEsperaReinicio = "red.aviso.servidor_reiniciando";

    internal int? _intentosTrasReinicio;

    private void CambiarAvisoDeLaEspera(string clave)
    {
        // The key is stored before listeners run, so anything they trigger already sees the new
        // key.
        _avisoEsperaReinicio = clave;
        AvisoDeLaEsperaCambio?.Invoke(clave);
    }

    private void AnunciarInsistencia()
    {
        // The countdown rounds the remaining seconds up and never goes below zero. For example, a
        // cap of 25 with 23.2 s already spent leaves 1.8, which is announced as 2. Past the cap it
        // stays at 0.
        int restante = (int)Math.Ceiling(Math.Max(0.0, TopeInsistencia - _tiempoReconectando));
        // The signal fires only when the whole-second value changes, so a frame loop calling this
        // each tick emits at most once per second.
        if (restante == _ultimoRestanteAnunciado)
            return;
        _ultimoRestanteAnunciado = restante;
        EmitSignal(SignalName.Reconectando, restante);
    }

    /// <summary>
    /// The allowed wait depends on the access phase and on whether the request at the head of the
    /// access queue is an Alta.
    /// </summary>
    private double LimiteEsperaDeAcceso() =>
        PoliticaRecepcionProtocolo.LimiteEsperaDeAcceso(_acceso.Fase, _acceso.Cabeza == PeticionAcceso.Alta);

    private double _esperaConexion;

    private int? _paquetesEntradaAlVencer;

    private long _siguienteExamen;

    internal long? _envioRelojPendiente;

    private long? _ultimaRespuestaServidorMs;

    private bool _inventarioEnCurso;

    private bool _inventarioDemandado;

    private long _marcaInventario;

    internal ulong _siguienteMuestraReloj;

    private long _saludoEnMs;

    private ulong _avisoHabilidadUsadaHastaMs;

    private AplicadorTramasCliente? _aplicadorCreado;

    public const ulong MsFogonazo = 260UL;

    // -- Identidad del personaje --
    public string MiNombre { get; private set; } = "";

    private const string ClavesComandoChat = "chat.error.sin_comandos";

    public AparienciaPersonaje MiApariencia { get; set; } = AparienciaPersonaje.DeSerie;

    // -- Estado del movimiento propio --
    internal readonly MovimientoPropioCliente _movimiento = new();

    /// <summary>Última táctica de combate que el servidor confirmó; arranca en su valor por defecto.</summary>
    public ConfiguracionTactica Tactica { get; private set; } = ConfiguracionTactica.Predeterminada;

    // -- Mundo visible --
    internal readonly EstadoMundoVisibleCliente _mundo = new();

    private readonly List<BotinVista> _botinReciente = [];

    internal EstadoPersonajeCliente _personaje = new();

    private readonly EstadoContenedoresCliente _estadoContenedores = new();

    internal readonly Dictionary<long, ObjetoSueloVista> _objetosSuelo = [];

    public EstadoInteraccionesCliente Interacciones { get; } = new();

    public IReadOnlyList<VistaMision> Misiones { get; private set; } = [];

    public PerfilLanzamiento Perfil { get; private set; } = PerfilLanzamiento.Completo;

    public IReadOnlyList<string> MisionesAceptables { get; private set; } = [];

    // -- Interfaz local --
    private readonly PisadasPropias _pisadas = new();

    private readonly RelojRecargasHabilidad _recargasHabilidades = new();

    public EstadoInterfazCliente Interfaz { get; } = new();

    /// <summary>
    /// Canal de avisos del juego. Cada aviso lleva la <b>severidad</b> con la
    /// que se muestra.
    /// </summary>
    public CanalAvisos Avisos { get; } = new();

    private string _avisoHabilidadUsada = "";

    // -- Interacciones --
    internal readonly EstadoSocialCliente _social = new();

    internal readonly EstadoGremioCliente _gremio = new();

    internal readonly EstadoViviendaCliente _vivienda = new();

    // -- Peticiones al servidor --
    internal readonly RegistroPeticiones _peticiones = new();

    // -- Ámbitos de sesión reiniciables (contrato cliente 1.0.1) --
    internal readonly AmbitosSesion _ambitos = new();

    private readonly ColaPeticiones<long?> _objetivosEnVuelo;

    private readonly ColaPeticiones<long> _examenesEnVuelo;

    private readonly ColaPeticiones<long> _interaccionesEnVuelo;

    private readonly ColaPeticiones<ConfiguracionTactica> _tacticasEnVuelo;

    private readonly ColaPeticiones<PreferenciasSociales> _preferenciasSocialesEnVuelo;

    public ConexionServidor()
    {
        // Every in-flight queue comes from the same request registry and is named there. That lets
        // the registry track them all together.
        _objetivosEnVuelo = _peticiones.Cola<long?>("objetivo");
        _examenesEnVuelo = _peticiones.Cola<long>("examen");
        _interaccionesEnVuelo = _peticiones.Cola<long>("interacción");
        _tacticasEnVuelo = _peticiones.Cola<ConfiguracionTactica>("táctica");
        _preferenciasSocialesEnVuelo = _peticiones.Cola<PreferenciasSociales>("preferencias sociales");
        // Both are read-only wrappers over the live collections, not copies. Readers always see
        // current contents but cannot modify them.
        BotinReciente = _botinReciente.AsReadOnly();
        ObjetosSuelo = _objetosSuelo.AsReadOnly();
        DeclararAmbitos();
    }

    public event Action? SesionDisponible;

    public event Action? RegistroDisponible;

    public event Action<InstantaneaPersonajes>? PersonajesCambiaron;

    public event Action? MundoConfirmado;

    public event Action<string>? AccesoFallido;

    public event Action<string>? AccesoTerminado;

    /// <summary>
    /// Arranca una autenticación fresca para retomar la sesión tras un
    /// reinicio del servidor.
    /// </summary>
    public void ReautenticarTrasReinicio(string correo, string contrasena)
    {
        EmitSignal(SignalName.EstadoRed, "sesion.estado.autenticando");
        // When the access request cannot be sent, the connection ends with the send-loss reason
        // instead of waiting for a reply that will never come.
        if (!PedirAcceso(correo, contrasena))
            Terminar(PoliticaRecepcionProtocolo.PerderPorEnvio());
    }

    public InstantaneaPersonajes? PersonajesCuenta { get; private set; }

    /// <summary>
    /// This counts credential material still held: one for a non-empty password, one for a
    /// non-empty reconnection token, plus whatever the access core has pending. An empty string
    /// counts as nothing held.
    /// </summary>
    internal int SecretosAccesoEnMemoria =>
        (string.IsNullOrEmpty(_contrasena) ? 0 : 1) +
        (string.IsNullOrEmpty(_tokenReconexion) ? 0 : 1) +
        _acceso.SecretosPendientes;

    public MetricaRecepcionCliente Recepcion => _presupuestoRecepcion.UltimoLote;

    public event Action? ReinicioEnCurso;

    /// <summary>
    /// El servidor no reanudó la sesión. Quien lo escuche debe <b>re-autenticar</b>
    /// con las credenciales del acceso actual; si no, el cliente cae a la pantalla
    /// de acceso.
    /// </summary>
    public event Action? SesionPerdidaPorReinicio;

    /// <summary>La clave del aviso de espera cambió.</summary>
    public event Action<string>? AvisoDeLaEsperaCambio;

    public MapaZona? Mapa { get; internal set; }

    /// <summary>Rejilla de referencia del mapa (minimapa).</summary>
    public RejillaMinimapa? RejillaMinimapa { get; internal set; }

    public long MiId { get; internal set; }

    public FormaCriatura MiForma { get; private set; }

    /// <summary>Cambio en <see cref="MiApariencia"/>. La app lo oye para reaplicar la
    /// cubierta sobre la capa de transformación sin releer el estado (toca el render y
    /// no puede vivir en el núcleo).</summary>
    public event Action<AparienciaPersonaje>? AparienciaPropiaCambio;

    /// <summary>El servidor rechazó una acción tuya con un mensaje legible. La capa
    /// de presentación lo muestra en el diario.</summary>
    public event Action<string>? AccionRechazadaRecibida;

    /// <summary>Caída del héroe.</summary>
    public event Action<CaidaPropia>? CaidaRecibida;

    public Posicion MiPosicion { get => _movimiento.Posicion; internal set => _movimiento.Posicion = value; }

    /// <summary>Momento del último paso propio, o 0 si no hay ninguno.</summary>
    public ulong MiUltimoPasoMs => _movimiento.UltimoPasoMs ?? 0UL;

    /// <summary>Casilla anterior a la actual del héroe (telemetría de paso).
    /// Expuesto para que el host pinte el rastro del paso sin tirar de la
    /// presentación hacia <c>Red</c>.</summary>
    public Posicion MiPosicionAnterior => _movimiento.PosicionAnterior;

    /// <summary>Ventana local del paso propio. Es presentación, no estado
    /// de servidor ni autoridad de posición.</summary>
    public TramoMovimientoVisual? MiMovimientoVisual => _movimiento.MovimientoVisual;

    public ulong MiUltimoAtaqueMs { get; private set; }

    /// <summary>Cuántas veces se ha pedido una habilidad.</summary>
    public int HabilidadesSolicitadas { get; private set; }

    /// <summary>Cuántas entregas de botín vivo del héroe se han recibido.</summary>
    public int BotinesRecibidos { get; private set; }

    public Direccion MiOrientacion
    {
        get => _movimiento.Orientacion;
        private set => _movimiento.Orientacion = value;
    }

    public IReadOnlyDictionary<long, EntidadVista> Otras => _mundo.Otras;

    public ulong MiUltimoDanoMs => _mundo.UltimoDanoPropioMs;

    public Posicion MiDanoDesde => _mundo.DanoPropioDesde;

    /// <summary>Puebla una entidad del mundo de pruebas sin pasar por el
    /// servidor; solo fuera de una sesión.</summary>
    internal void AgregarEntidadFixture(EntidadVista entidad)
    {
        // Fixture data may only be injected with no socket and the phase Desconectada. Otherwise
        // test entities would mix with server-driven state, so it throws instead.
        if (_ws is not null || _acceso.Fase != FaseConexion.Desconectada)
            throw new InvalidOperationException("No se puede modificar una entidad de fixture durante una sesión.");
        _mundo.AgregarFixture(entidad);
    }

    /// <summary>Muerto presenciado en pantalla y aún no reanimado ni cambiado de
    /// mapa, con id y dueño de la animación en curso.</summary>
    public IReadOnlyDictionary<long, MuerteVisualActor> MuertesVisibles => _mundo.MuertesVisibles;

    /// <summary>Quita de la memoria de muertes visibles un id ya resuelto.</summary>
    public void RetirarMuerteVisible(long id) => _mundo.RetirarMuerte(id);

    public IReadOnlyDictionary<long, TelegrafiaVista> Telegrafias => _mundo.Telegrafias;

    public IReadOnlyDictionary<(long, TipoEstadoCombate), EstadoCombateVista> Estados => _mundo.Estados;

    public IReadOnlyList<DanoFlotante> Danos => _mundo.Danos;

    public IReadOnlyDictionary<long, CanalizacionVista> Canalizaciones => _mundo.Canalizaciones;

    public IReadOnlyList<BotinVista> BotinReciente { get; }

    /// <summary>
    /// The bag reads as empty until an inventory frame has been received. The same rule applies to
    /// the skill lists below.
    /// </summary>
    public IReadOnlyList<LineaInventario> Bolsa => _personaje.InventarioRecibido ? _personaje.Bolsa : [];

    /// <summary>Añade una línea al inventario propio en modo de pruebas; solo
    /// fuera de una sesión.</summary>
    internal void AgregarLineaFixture(LineaInventario linea)
    {
        if (_ws is not null || _acceso.Fase != FaseConexion.Desconectada)
            throw new InvalidOperationException("No se puede modificar un inventario de fixture durante una sesión.");
        // The frame is built from the current visible bag plus the new line. Bolsa is empty until
        // an inventory has been received, so the first fixture line starts a one-item list.
        _personaje.Aplicar(new TramaInventario([.. Bolsa, linea]));
    }

    public IReadOnlyDictionary<long, VistaContenedor> Contenedores => _estadoContenedores.Vistas;

    public bool VentanaContenedorPermitida(long id) => _estadoContenedores.VentanaPermitida(id);

    public void CerrarContenedor(long id)
    {
        // An id of 0 sends no close request to the server. The local close below still runs for
        // any id.
        if (id != 0)
            Interactuar(new PeticionInteraccion(
                AccionInteraccion.Cerrar,
                ObjetivoInteraccion.ParaObjetoInventario(id),
                ObjetivoInteraccion.Ninguno,
                1));
        // The local view closes right away, without waiting for the server to acknowledge the
        // close.
        _estadoContenedores.Cerrar(id);
    }

    /// <summary>Puebla un contenedor en modo de pruebas; solo fuera de una
    /// sesión.</summary>
    internal void AplicarContenedorFixture(VistaContenedor vista)
    {
        if (_ws is not null || _acceso.Fase != FaseConexion.Desconectada)
            throw new InvalidOperationException("No se puede modificar un contenedor de fixture durante una sesión.");
        _estadoContenedores.Aplicar(vista);
    }

    public event Action? ContenedoresReiniciados
    {
        add => _estadoContenedores.Reiniciado += value;
        remove => _estadoContenedores.Reiniciado -= value;
    }

    /// <summary>Objetos del suelo ya presenciados, de solo lectura.</summary>
    public IReadOnlyDictionary<long, ObjetoSueloVista> ObjetosSuelo { get; }

    /// <summary>Último examen del objetivo elegido.</summary>
    public VistaExamen? UltimoExamen { get => Interacciones.Examen; private set => Interacciones.Examen = value; }

    /// <summary>Id del último examen recibido; el móvil lo necesita para pedir por él.</summary>
    public long IdUltimoExamen { get; internal set; }

    /// <summary>La táctica a la vista: la última pedida aún sin confirmar o, si
    /// no hay ninguna, la última confirmada.</summary>
    public ConfiguracionTactica TacticaFormulario =>
        _tacticasEnVuelo.Ultima(out ConfiguracionTactica? pedida) ? pedida : Tactica;

    /// <summary>Confirmación que el servidor pide para la interacción en curso.</summary>
    public SolicitudConfirmacionInteraccion? ConfirmacionInteraccion
    {
        get => Interacciones.Confirmacion;
        private set => Interacciones.Confirmacion = value;
    }

    /// <summary>Último resultado de interacción recibido.</summary>
    public ResultadoInteraccion? UltimaInteraccion { get => Interacciones.Resultado; private set => Interacciones.Resultado = value; }

    /// <summary>Último informe del servidor sobre el mercado abierto; lo consume la interfaz.</summary>
    public VistaMercado? Mercado { get; internal set; }

    /// <summary>Última carta de la tienda abierta; lo consume la interfaz.</summary>
    public VistaTienda? Tienda { get; internal set; }

    /// <summary>Última fábrica abierta y oferta de recetas a la mano; lo consume
    /// la interfaz.</summary>
    public VistaFabricacion? Fabricacion { get; internal set; }

    /// <summary>Acuse de la última fabricación pedida al servidor.</summary>
    public ConfirmacionFabricacion? UltimaFabricacion { get; private set; }

    /// <summary>Algo de la fábrica abierta cambió; relee <see cref="Fabricacion"/>.</summary>
    public event Action? FabricacionCambio;

    /// <summary>Orden de tocar un efecto de audio. El reproductor vive en la app;
    /// el cliente solo decide que pasó.</summary>
    public event Action<SonidoJuego>? SonidoSolicitado;

    private void Sonar(SonidoJuego? sonido)
    {
        // A null sound does nothing.
        if (sonido is { } nombre)
            SonidoSolicitado?.Invoke(nombre);
    }

    /// <summary>Revisa al héroe y, si acaba de dar un paso, pide su pisada.</summary>
    public void SonarPisadas(ulong ahoraMs, int pasosPorCasilla)
    {
        // The sound plays only when the footstep tracker reports a new step for this frame.
        if (_pisadas.Avanzar(MiMovimientoVisual, ahoraMs, pasosPorCasilla))
            Sonar(SonidoJuego.Paso);
    }

    /// <summary>pide al servidor la carpeta de recetas de la fábrica que tienes
    /// delante.</summary>
    public void ConsultarFabricacion() => Enviar(MensajesFabricacion.Consultar());

    /// <summary>pide ejecutar una receta de esa fábrica.</summary>
    public void EjecutarFabricacion(PeticionFabricacion peticion) =>
        Enviar(MensajesFabricacion.Ejecutar(peticion));

    // -- Equipo y sesión persistente --
    public bool EquipoRecibido => _personaje.EquipoRecibido;

    /// <summary>
    /// Until the first equipment frame arrives, readers get an empty frozen map rather than
    /// whatever _personaje holds.
    /// </summary>
    public IReadOnlyDictionary<RanuraEquipo, PiezaEquipada> Equipado =>
        _personaje.EquipoRecibido ? _personaje.Equipado : System.Collections.Frozen.FrozenDictionary<RanuraEquipo, PiezaEquipada>.Empty;

    public AtributosEquipo AtributosDelEquipo => _personaje.AtributosDelEquipo;

    public int Peso => _personaje.Peso;

    public int Capacidad => _personaje.Capacidad;

    public int Nivel => _personaje.Nivel;

    public long Experiencia => _personaje.Experiencia;

    /// <summary>
    /// Empty until the skill list is received.
    /// </summary>
    public IReadOnlyList<string> Habilidades =>
        _personaje.HabilidadesRecibidas ? _personaje.Habilidades : [];

    /// <summary>
    /// Empty until skill details are received.
    /// </summary>
    public IReadOnlyList<DetalleHabilidadProtocolo> DetallesHabilidades =>
        _personaje.DetallesHabilidadesRecibidos ? _personaje.DetallesHabilidades : [];

    internal RelojServidorEstimado RelojServidor => _recargasHabilidades.RelojServidor;

    /// <summary>0 = sin tocarse en combate por el héroe; >0 = último golpe propio (reloj local).</summary>
    public ulong UltimoCombatePropioMs { get; private set; }

    /// <summary>Verdadero si el héroe combatió hace menos de 10 s localmente.</summary>
    public bool EnCombate
    {
        // Unsigned subtraction. For example, a last hit at 5000 with now at 14999 gives 9999,
        // which counts as in combat; at 15000 it no longer does. If the stored time were ahead of
        // now, the difference would wrap to a huge value and read as not in combat. The > 0 check
        // keeps the 0 sentinel from counting as a hit at time zero.
        get => UltimoCombatePropioMs > 0 && Godot.Time.GetTicksMsec() - UltimoCombatePropioMs < 10000;
    }

    public double ProgresoNivel => ReglasProgreso.ProgresoEnNivel(Experiencia);

    public bool Sobrecargado => ReglasPeso.Sobrecargado(Peso, Capacidad);

    // -- Interfaz local --
    public bool BolsaAbierta { get => Interfaz.BolsaAbierta; set => Interfaz.BolsaAbierta = value; }

    /// <summary>Objeto fijado para soltarlo al mundo (id del ítem del inventario).</summary>
    public long PiezaElegida { get => Interfaz.PiezaElegida; set => Interfaz.PiezaElegida = value; }

    public int Vida => _personaje.Vida;

    public int VidaMaxima => _personaje.VidaMaxima;

    public int Vigor => _personaje.Vigor;

    public int VigorMaximo => _personaje.VigorMaximo;

    public bool EstadoPropioRecibido => _personaje.EstadoPropioRecibido;

    public bool AtributosPropiosRecibidos => _personaje.AtributosPropiosRecibidos;

    public long? ObjetivoId { get; internal set; }

    /// <summary>Último aviso legible en el idioma actual (la capa de presentación lo muestra).</summary>
    public string UltimoAviso => Avisos.Ultimo?.Texto(t => Tr(t)) ?? "";

    /// <summary>Estado de recarga de la habilidad en esa casilla.</summary>
    public EstadoRecargaHotbar RecargaHabilidadEn(int indice, ulong ahoraMs) =>
        _recargasHabilidades.EstadoEn(indice, ahoraMs);

    /// <summary>Detalle del servidor para la casilla de la lista del héroe, o null.</summary>
    public DetalleHabilidadProtocolo? DetalleHabilidadEn(int indice)
    {
        // Out-of-range indices, including any index when no skills are known, return null instead
        // of throwing.
        if (indice < 0 || indice >= Habilidades.Count)
            return null;
        string id = Habilidades[indice];
        // This picks the first detail whose id matches the slot's skill. It returns null when the
        // server has sent no detail for that id.
        return DetallesHabilidades.FirstOrDefault(d => d.Id == id);
    }

    public int HabilidadUsadaReciente(ulong ahoraMs) => _recargasHabilidades.UltimaUsadaEn(ahoraMs);

    /// <summary>
    /// The deadline starts at 0, so the notice is empty until one is set. It becomes empty again as
    /// soon as the time reaches the deadline.
    /// </summary>
    public string AvisoHabilidadUsada(ulong ahoraMs) =>
        ahoraMs >= _avisoHabilidadUsadaHastaMs ? "" : _avisoHabilidadUsada;

    /// <summary>
    /// El aviso de la banda de estado que sigue vigente (texto ya traducido y
    /// severidad), o <c>null</c> si no hay ninguno o ya caducó.
    /// </summary>
    public (string Texto, SeveridadAviso Severidad)? AvisoEnBanda(ulong ahoraMs) =>
        Avisos.EnBanda(ahoraMs, t => Tr(t)) is { } aviso ? (aviso.Texto(t => Tr(t)), aviso.Severidad) : null;

    public string TextoHabilidadUsada => Tr("habilidad.estado.usada_corta");

    // -- Chat --
    public IReadOnlyList<MensajeChatVista> Oidos => _social.Oidos;

    public IReadOnlyDictionary<long, (string Texto, ulong HastaMs)> Burbujas => _social.Burbujas;

    public IReadOnlyList<long> Bloqueados => _social.Bloqueados;

    public CanalChat CanalActivo { get => Interfaz.CanalActivo; set => Interfaz.CanalActivo = value; }

    /// <summary>Si la entrada del chat está abierta en la interfaz.</summary>
    public bool ChatAbierto
    {
        get => Interfaz.ChatAbierto;
        set => Interfaz.ChatAbierto = value;
    }

    public EstadoSocial Social { get => _social.Social; internal set => _social.Social = value; }

    public VistaFichaGremio? FichaGremio { get => _gremio.FichaGremio; internal set => _gremio.FichaGremio = value; }

    public IReadOnlyList<VistaRangoGremio> RangosGremio
    {
        get => _gremio.RangosGremio;
        internal set => _gremio.RangosGremio = value;
    }

    public IReadOnlyList<VistaLimiteRetiradaGremio> LimitesGremio => _gremio.LimitesGremio;

    public IReadOnlyDictionary<long, IReadOnlyList<VistaLimiteRetiradaGremio>> LimitesPorRangoGremio =>
        _gremio.LimitesPorRangoGremio;

    public IReadOnlyList<VistaExistenciaAlmacenGremio> ExistenciasGremio => _gremio.ExistenciasGremio;

    public IReadOnlyList<VistaInvitacionGremio> InvitacionesGremio
    {
        get => _gremio.InvitacionesGremio;
        internal set => _gremio.InvitacionesGremio = value;
    }

    public ResultadoOperacionGremioProtocolo? UltimoResultadoGremio => _gremio.UltimoResultadoGremio;

    public MotivoOperacionGremio? UltimoMotivoGremio => _gremio.UltimoMotivoGremio;

    /// <summary>Tu gremio (0 = ninguno).</summary>
    public long GremioId { get => _gremio.GremioId; internal set => _gremio.GremioId = value; }

    public long RangoLimitesGremioId => _gremio.RangoLimitesGremioId;

    public IReadOnlyList<VistaVivienda> ViviendasPropias => _vivienda.ViviendasPropias;

    public IReadOnlyList<VistaViviendaPublica> ViviendasGremio => _vivienda.ViviendasGremio;

    public VistaViviendaPublica? FichaVivienda => _vivienda.FichaVivienda;

    public IReadOnlyList<VistaPermisoVivienda> PermisosVivienda => _vivienda.PermisosVivienda;

    public IReadOnlyList<VistaExistenciaDepositoVivienda> DepositoVivienda => _vivienda.DepositoVivienda;

    public VistaInteriorVivienda? InteriorVivienda => _vivienda.InteriorVivienda;

    public VistaEstadoPagoVivienda? EstadoPagoVivienda => _vivienda.EstadoPagoVivienda;

    public ResultadoOperacionViviendaProtocolo? UltimoResultadoVivienda => _vivienda.UltimoResultadoVivienda;

    public MotivoOperacionVivienda? UltimoMotivoVivienda => _vivienda.UltimoMotivoVivienda;

    public long ViviendaId => _vivienda.ViviendaId;

    public long DepositoGremioId => _vivienda.DepositoGremioId;

    public bool DepositoEsGremio => _vivienda.DepositoEsGremio;

    public bool DentroVivienda
    {
        get => _vivienda.DentroVivienda;
        internal set => _vivienda.DentroVivienda = value;
    }

    public long ViviendaHabitadaId => _vivienda.ViviendaHabitadaId;

    /// <summary>Quién te espera del otro lado y con qué nombre (chat privado).</summary>
    public long DestinatarioPrivadoId => _social.DestinatarioPrivadoId;

    public string DestinatarioPrivadoNombre => _social.DestinatarioPrivadoNombre;

    /// <summary>
    /// The null value meaning "no step yet" passes straight through to the movement state.
    /// MiUltimoPasoMs is what turns it into 0 for callers.
    /// </summary>
    internal ulong? _ultimoPasoMs { get => _movimiento.UltimoPasoMs; set => _movimiento.UltimoPasoMs = value; }

    /// <summary>True tras la respuesta de entrada al mundo — la capa de mundo suelta los controles.</summary>
    public bool EnMundo { get; internal set; }
}

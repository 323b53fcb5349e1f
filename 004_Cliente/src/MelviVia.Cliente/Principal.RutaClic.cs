/*
 * Handles click-to-walk movement for the client root, plus several smaller tasks. AndarHasta plans
 * a route with RutaPorClic and fills the `_rutaClic` queue, along with the destination, arrival
 * callback, zone id, retry counter and progress timestamp. SiguientePasoDelClic reads those fields
 * with the current time to drop steps already reached, return the next direction, re-plan around
 * blockers or give up. ClicEnCasilla turns a clicked tile into using or examining a task point, or
 * into plain walking. The rest announces delivered tasks and level-ups, builds the target card,
 * reads startup settings (frame limit, mobile viewport, window identity, server address) and
 * measures the bag panel.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics; // Stopwatch
using System.Globalization;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using MelviVia.VisualGodot;
using W = MelviVia.Reglas;
using static Godot.Control; // MouseFilterEnum y similares
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Entrada;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Visual;
using MelviVia.Cliente.Arranque;

namespace MelviVia.Cliente;

/// <summary>La raiz del cliente: conexion, entrada cruda, estado y dibujo del mundo.</summary>
public partial class Principal : Control
{
    /// <summary>
    /// Milliseconds the route may go without dropping a step from the queue before
    /// SiguientePasoDelClic abandons it.
    /// </summary>
    private const ulong PlazoSinAvanzarClicMs = 3000UL;
    /// <summary>
    /// How many times a blocked step may trigger re-planning; `_recalculosClic` is reset only by
    /// AndarHasta, so the limit covers the whole route, not each step.
    /// </summary>
    private const int RecalculosClic = 3;
    /// <summary>
    /// A non-null value marks an active click route; with `_destinoClicAlLado` set, it is the tile
    /// asked for, not the tile the player ends on.
    /// </summary>
    internal W.Mundo.Posicion? _destinoClic;
    private bool _destinoClicAlLado;
    private Action? _alLlegarClic;
    /// <summary>
    /// Map id at planning time; when the current map id differs, the route is cancelled.
    /// </summary>
    private string? _zonaRutaClic;
    private int _recalculosClic;
    private ulong _ultimoAvanceClicMs;
    private IReadOnlyList<W.Protocolo.VistaMision>? _misionesVistas;
    /// <summary>
    /// 0 means no level seen yet, so the first level read after entering the world is stored
    /// without an announcement.
    /// </summary>
    private int _nivelVisto;
    private const int ColumnasBolsa = 5;
    private const ulong VidaChatRecienteMs = 12000UL;

    private const int Escala = 3;
    /// <summary>
    /// Tile size in pixels: 32 × 3 = 96.
    /// </summary>
    internal const int Casilla = 32 * Escala;

    internal ConexionServidor _conexion = null!;
    internal FlujoEntrada _flujoEntrada = null!;
    internal Label _estado = null!;
    internal Label _barras = null!;
    private PincelCliente _pincelCreado = null!;
    internal CompositorMundo _compositor = null!;
    internal GestorLucesMundo _luces = null!;
    internal LienzoMundo _superficieMundo = null!;
    internal SuperficieDibujo _superficieFondo = null!;
    internal SuperficieDibujo _superficieEfectos = null!;
    internal SuperficieDibujo _superficieHud = null!;

    internal bool _superficiesConstruidas;
    internal MelviVia.VisualGodot.CapasTileMapa _capasTile = null!;
    private W.Mundo.MapaZona? _mapaDeComposicion;
    /// <summary>El contador de fotogramas del render, para los relojes locales del cliente.</summary>
    internal ulong _fotogramaVisual;

    internal MandoTactil? _tactil;
    private PanelMercado? _panelMercado;
    internal BotonesPanelHud _botonesPanelHud = null!;
    internal PanelesHud _panelesHud = null!;
    private PanelEstado? _panelEstado;
    private PanelDiario? _panelDiario;
    private int _diariosAbiertos;
    private PanelAmigos? _panelAmigos;
    private PanelAjustes? _panelAjustes;
    private PanelGremios? _panelGremios;
    private PanelVivienda? _panelVivienda;
    private PanelContenedores? _panelContenedores;
    internal PanelInteracciones? _panelInteracciones;
    internal PanelTacticas _panelTacticas = null!;

    internal Texture2D? _panelEquipoTactil;
    internal Texture2D? _parchesEquipoOcupadoTactil;
    internal (int Indice, Vector2 Posicion, double TranscurridoSegundos, bool Abierto)? _toqueContextual;
    private const double EsperaMenuContextual = 0.55;

    private string? _zonaDelPaso;
    private const float DesplazamientoCancelaContexto = 18f;
    private const float PasoFilaBolsaTactil = 18f;
    private const float UmbralDesplazamientoBolsaTactil = 12f;

    internal float _desplazamientoBolsaTactil;
    internal int _primeraFilaBolsa;
    internal int? _dedoDesplazamientoBolsaTactil;
    private Vector2 _inicioDesplazamientoBolsaTactil;
    private Vector2 _ultimoDesplazamientoBolsaTactil;
    private bool _desplazandoBolsaTactil;
    private const string RutaPreferenciasHud = "user://hud.cfg";

    internal bool _redimensionandoContenedor;
    internal Vector2? _posicionNormalizadaMochila;
    internal bool _moviendoMochila;
    internal bool _redimensionandoMochila;
    private Vector2 _agarreMochila;
    private Vector2 _posicionMochilaAlRedimensionar;
    private float _arribaMochilaAlRedimensionar;
    private float _altoMochilaUnaFila;
    private float _pasoAltoMochila;
    internal int? _dedoArrastre;
    private Rect2? _zonaRegla, _zonaRechazar, _zonaCanal, _zonaEscribir;
    internal Rect2? _zonaAceptar, _zonaBloquear, _zonaPrivado, _zonaAmistad, _zonaCerrarMenu;
    internal (long id, string nombre)? _menuSobre;
    internal SuperficieDibujo _superficieBurbujas = null!;
    internal SuperficieDibujo _superficieSuperior = null!;
    internal SuperficieDibujo _superficieAvisoSobrePanel = null!;
    internal MenuJuego _menuJuego = null!;
    internal PanelCaida _panelCaida = null!;
    internal LineEdit _entrada = null!;
    internal bool _privacidadAbierta;
    private int _fotogramasRestantesFixture;
    private int _fotogramasObjetivoFixture;
    internal bool _modoFixture;
    private AnimacionMinotauroFixture? _animacionMinotauroFixture;
    internal bool _esTactil;
    private string _direccionServidor = null!;
    private int _generacionDibujoCaptura;
    private int _postDrawCaptura;
    private int _vistaCaptura;
    private bool _esperandoAvanceCaptura;
    private bool _framePostDrawCapturaConectado;
    private bool _cierreCapturaConectado;
    private string? _fixtureVisualId;
    private FixtureVisual? _fixtureVisual;
    private FixtureEntrada? _fixtureEntrada;
    private const ulong RelojVisualFixtureMs = 10000UL;
    internal W.Mundo.Direccion? _direccionTactil;
    private (Vector2 tam, float escala, DisposicionHud disp)? _disposicion;
    private RenderTerreno _renderTerreno = null!;
    private RenderPlanoVisual _renderPlanoVisual = null!;
    private RenderEstadosCombate _renderEstados = null!;
    private RenderAdornosLegacy _renderAdornos = null!;
    internal W.Mundo.MapaZona? _mapaTeselado;
    internal bool _tilesRendidos;
    private PintorEntidades _pintorCreado = null!;
    private W.Objetos.RanuraEquipo? _arrastreDesde;
    internal long _arrastreInstanciaId;
    private bool _arrastreDeLaLista;
    private (string mensaje, ulong vistoEn)? _avisoEquipo;
    private const ulong AvisoEquipoMs = 2600UL;
    internal Control _contenedorMundo = null!;
    private EscalaEnteraMundo _escalaMundo;
    private PanelPista? _panelPista;
    internal ImageTexture? _minimapa;
    private W.Mundo.MapaZona? _mapaDelMinimapa;
    internal MinimapaFotograma _minimapaFotograma;
    private EnrutadorEntrada<InputEvent>? _rutasCreadas;

    /// <summary>Empieza a andar por la ruta mas corta hasta <paramref name="destino"/> (o hasta una casilla a su lado); si ya se esta alli, llama enseguida a <paramref name="alLlegar"/>.</summary>
    internal bool AndarHasta(W.Mundo.Posicion destino, bool alLado, Action? alLlegar = null)
    {
        // The previous route and its callback are discarded first, so a failed request leaves the
        // player with no route rather than continuing the old one.
        CancelarRutaClic();
        var mapa = _conexion.Mapa;
        if (mapa is null)
            return false;

        var ruta = BuscarRutaClic(mapa, destino, alLado);
        // Null means no route was found; the fields stay cleared and the caller gets false.
        if (ruta is null)
            return false;

        // An empty route queues nothing, so `_destinoClic` stays null and SiguientePasoDelClic
        // will not fire the callback a second time.
        if (ruta.Count == 0)
        {
            alLlegar?.Invoke();
            return true;
        }

        foreach (var paso in ruta)
            _rutaClic.Enqueue(paso);
        _destinoClic = destino;
        _destinoClicAlLado = alLado;
        _alLlegarClic = alLlegar;
        // The zone id and the timestamp start the checks that SiguientePasoDelClic makes for a
        // zone change and for stalled progress.
        _zonaRutaClic = mapa.Id;
        _recalculosClic = 0;
        _ultimoAvanceClicMs = AhoraVisualMs();
        return true;
    }

    internal void CancelarRutaClic()
    {
        // `_destinoClicAlLado`, `_recalculosClic` and `_ultimoAvanceClicMs` are left as they are;
        // they are read only while `_destinoClic` is set, and AndarHasta overwrites them before
        // setting it.
        _rutaClic.Clear();
        _destinoClic = null;
        _alLlegarClic = null;
        _zonaRutaClic = null;
    }

    private IReadOnlyList<W.Mundo.Posicion>? BuscarRutaClic(W.Mundo.MapaZona mapa, W.Mundo.Posicion destino, bool alLado)
    {
        // Tiles under other entities count as blocked, but only as of planning time; entities that
        // move later are caught by the per-step check in SiguientePasoDelClic.
        var ocupadas = _conexion.Otras.Values.Select(e => e.Posicion).ToHashSet();
        return RutaPorClic.Buscar(mapa, _conexion.MiPosicion, destino, alLado, ocupadas.Contains);
    }

    /// <summary>La direccion del siguiente paso de la ruta del clic, o nada si no hay que moverse en este fotograma.</summary>
    private W.Mundo.Direccion? SiguientePasoDelClic(ulong ahoraMs)
    {
        if (_destinoClic is not { } destino)
            return null;

        var mapa = _conexion.Mapa;
        if (mapa is null || mapa.Id != _zonaRutaClic)
        {
            CancelarRutaClic();
            return null;
        }

        var aqui = _conexion.MiPosicion;
        // Removes leading steps equal to the current position, and each removal counts as
        // progress. Example: with queue [A, B] and the player now on A, A is removed, the timer
        // restarts and B becomes the next step.
        while (_rutaClic.Count > 0 && _rutaClic.Peek() == aqui)
        {
            _rutaClic.Dequeue();
            _ultimoAvanceClicMs = ahoraMs;
        }

        if (_rutaClic.Count == 0)
        {
            // The callback is copied before CancelarRutaClic clears it and is invoked afterwards,
            // so a callback that starts a new route with AndarHasta keeps that route.
            var alLlegar = _alLlegarClic;
            CancelarRutaClic();
            alLlegar?.Invoke();
            return null;
        }

        // Example: last progress at 1000 ms and now 4500 ms gives 3500 > 3000, so the route is
        // cancelled without calling the callback.
        if (ahoraMs - _ultimoAvanceClicMs > PlazoSinAvanzarClicMs)
        {
            CancelarRutaClic();
            return null;
        }

        var siguiente = _rutaClic.Peek();
        // The step is returned only when DireccionHacia yields a direction from here to the next
        // tile and no other entity stands on that tile.
        if (RutaPorClic.DireccionHacia(aqui, siguiente) is { } direccion
            && !_conexion.Otras.Values.Any(e => e.Posicion == siguiente))
            return direccion;

        // The pre-increment means that with a limit of 3, the fourth blocked step cancels. A
        // successful re-plan returns nothing this call, and the next call moves along the new
        // queue.
        if (++_recalculosClic <= RecalculosClic)
        {
            var ruta = BuscarRutaClic(mapa, destino, _destinoClicAlLado);
            if (ruta is { Count: > 0 })
            {
                _rutaClic.Clear();
                foreach (var paso in ruta)
                    _rutaClic.Enqueue(paso);
                return null;
            }
        }

        // Reached when re-planning is exhausted or the search gives null or an empty route; the
        // arrival callback is not invoked in these cases.
        CancelarRutaClic();
        return null;
    }

    /// <summary>Usa el objetivo alcanzado (la casilla de un encargo o de un servicio).</summary>
    private void InteractuarCon(W.Interacciones.ObjetivoInteraccion objetivo)
    {
        // The interactions panel is prepared before the request is sent; the request uses the Usar
        // action with no second target.
        _panelInteracciones!.PrepararAccionDirecta();
        _conexion.Interactuar(new W.Interacciones.PeticionInteraccion(
            W.Interacciones.AccionInteraccion.Usar, objetivo, W.Interacciones.ObjetivoInteraccion.Ninguno));
    }

    private bool ClicEnCasilla(W.Interacciones.ObjetivoInteraccion casilla)
    {
        var mapa = _conexion.Mapa;
        if (mapa is null)
            return false;

        var posicion = casilla.Posicion;
        // Checks whether the clicked tile belongs to a task or service use. In that case the walk
        // and the target use `uso.Punto`, which may differ from the clicked tile.
        var uso = RenderEncargosAlbor.UsoDeCasilla(new PuntoMarca(mapa.Id, posicion.X, posicion.Y, (int)posicion.Piso));
        if (uso is not null)
        {
            var punto = new W.Mundo.Posicion(uso.Punto.X, uso.Punto.Y, (sbyte)uso.Punto.Piso);
            var objetivo = W.Interacciones.ObjetivoInteraccion.ParaCasilla(punto);
            void Usar() => InteractuarCon(objetivo);

            if (uso.SeExamina)
            {
                // Examining opens the conversation at once and walks beside the point with no
                // callback, so the talk is not deferred until arrival.
                _panelInteracciones!.HablarCon(objetivo);
                if (!W.Interacciones.AlcanceInteraccion.AlcanzaAccion(_conexion.MiPosicion, punto))
                    AndarHasta(punto, true, null);
                return true;
            }

            // Within reach, the point is used immediately; otherwise the player walks beside it
            // and Usar runs as the arrival callback.
            if (W.Interacciones.AlcanceInteraccion.AlcanzaAccion(_conexion.MiPosicion, punto))
                Usar();
            else
                AndarHasta(punto, true, Usar);
            return true;
        }

        // A plain tile is walked onto if it is walkable, otherwise the player walks beside it. The
        // method returns true whether or not a route was found, and false only when there is no
        // map.
        AndarHasta(posicion, !mapa.EsTransitable(posicion), null);
        return true;
    }

    /// <summary>
    /// True only with the mock-up HUD on a non-touch device while the player is in the world and in
    /// combat.
    /// </summary>
    private bool EquipoRecogido => HudDeMaqueta && !EsTactil && _conexion is { EnMundo: true, EnCombate: true };

    private void ActualizarAnuncios()
    {
        // Leaving the world clears what was seen, so re-entering reads the mission list and level
        // afresh without announcing them as changes.
        if (_conexion is null || !_conexion.EnMundo)
        {
            _misionesVistas = null;
            _nivelVisto = 0;
            _anuncios.Olvidar();
            return;
        }

        // Only a replaced list instance triggers the comparison; on the first pass
        // `_misionesVistas` is null when passed to EntregasEncargo.Nuevas.
        if (!ReferenceEquals(_conexion.Misiones, _misionesVistas))
        {
            foreach (var misionId in EntregasEncargo.Nuevas(_misionesVistas, _conexion.Misiones))
                AnunciarEntrega(misionId);
            _misionesVistas = _conexion.Misiones;
        }

        var nivel = _conexion.Nivel;
        // Example: having seen level 4, reading 5 announces level 5; going from 0 to any level
        // only stores it.
        if (nivel > _nivelVisto)
        {
            if (_nivelVisto > 0)
            {
                var capacidad = W.Objetos.ReglasMochila.Capacidad(nivel);
                // The bag detail line is added only when capacity at the new level exceeds
                // capacity at the last seen level.
                IReadOnlyList<string> detalles = capacidad <= W.Objetos.ReglasMochila.Capacidad(_nivelVisto)
                    ? Array.Empty<string>()
                    : [string.Format(CultureInfo.CurrentCulture, Tr("anuncio.nivel.mochila"), capacidad)];
                _anuncios.Anunciar(string.Format(CultureInfo.CurrentCulture, Tr("anuncio.nivel"), nivel), detalles);
            }
            _nivelVisto = nivel;
        }
    }

    private void AnunciarEntrega(string misionId)
    {
        // The title line appears only if the mission is still in the list, and reward lines only
        // if a reward is known; the heading is always announced, even with no lines.
        var titulo = _conexion.Misiones.FirstOrDefault(m => m.Id == misionId)?.TituloClave;
        var lineas = new List<string>();
        if (titulo is not null)
            lineas.Add(Tr(titulo));

        var recompensa = RenderEncargosAlbor.Recompensa(misionId);
        if (recompensa is not null)
            lineas.AddRange(EntregasEncargo.Lineas(recompensa, LineaObjeto,
                xp => string.Format(CultureInfo.CurrentCulture, Tr("anuncio.experiencia"), xp)));

        _anuncios.Anunciar(Tr("anuncio.encargo_entregado"), lineas);
    }

    private string LineaObjeto(string objetoId, long cantidad)
    {
        // "N0" gives whole numbers with group separators in the current culture, for example 1500
        // becomes "1,500" under en-US.
        var cifra = cantidad.ToString("N0", CultureInfo.CurrentCulture);
        if (objetoId != "moneda")
            return Tr("objeto." + objetoId + ".nombre") + " ×" + cifra;
        // Coins use a price key chosen from the amount with the number formatted in; other objects
        // use their translated name followed by "×" and the count.
        return string.Format(CultureInfo.CurrentCulture, Tr(W.ClavesTraduccion.Tienda.ClavePrecio(cantidad)), cifra);
    }

    private FichaObjetivoHud? FichaDelObjetivo()
    {
        var estado = EstadoDelFotograma();
        if (estado is null)
            return null;

        foreach (var actor in estado.Actores)
        {
            // Returns the first actor marked as target that is not the player's own and has a
            // positive maximum life; an empty name stays empty instead of being translated.
            if (actor.EsObjetivo && !actor.EsPropio && actor.VidaMaxima > 0)
            {
                var nombre = actor.Nombre;
                return new FichaObjetivoHud(string.IsNullOrEmpty(nombre) ? string.Empty : Tr(nombre), actor.Vida, actor.VidaMaxima);
            }
        }
        return null;
    }

    /// <summary>El limite de fotogramas pedido con <c>--salir-tras-fotogramas=</c>, o 0 si no se pidio ninguno.</summary>
    private static int FotogramasParaSalir()
    {
        const string prefijo = "--salir-tras-fotogramas=";
        int? limite = null;
        // Example: "--salir-tras-fotogramas=120" gives 120. A second such argument, a non-number,
        // or a value outside 1..60000 throws instead of being ignored.
        foreach (var argumento in Godot.OS.GetCmdlineUserArgs())
        {
            if (!argumento.StartsWith(prefijo, StringComparison.Ordinal))
                continue;
            if (limite.HasValue)
                throw new InvalidOperationException("Solo se admite un limite de fotogramas.");
            if (!int.TryParse(argumento.Substring(prefijo.Length), out var fotogramas) || fotogramas < 1 || fotogramas > 60000)
                throw new InvalidOperationException("El limite de fotogramas debe estar entre 1 y 60000.");
            limite = fotogramas;
        }
        return limite.GetValueOrDefault();
    }

    private void ConfigurarViewportLogicoMovil()
    {
        // Only on platforms with the "mobile" feature: the physical window size and screen DPI are
        // turned into a logical size, which becomes the window's content scale size.
        if (!Godot.OS.HasFeature("mobile"))
            return;

        var ventana = GetWindow();
        var fisico = ventana.Size;
        var logico = DisposicionTactil.MedirViewportLogico(new TamanoTactil(fisico.X, fisico.Y), DisplayServer.ScreenGetDpi(), 160f);
        ventana.ContentScaleSize = new Vector2I((int)logico.Ancho, (int)logico.Alto);
        GD.Print($"[cliente] viewport movil: {fisico.X}x{fisico.Y}px -> {(int)logico.Ancho}x{(int)logico.Alto} logicos");
    }

    private void AplicarIdentidadArranque(ContextoArranqueCliente contexto, string direccionServidor)
    {
        var ensamblado = typeof(Principal).Assembly;
        // Uses three version components, or "desconocida" when the assembly has no version.
        var version = ensamblado.GetName().Version?.ToString(3) ?? "desconocida";
        // The build time comes from the "BuildTimestampUtc" metadata attribute; SingleOrDefault
        // throws if more than one such attribute is present.
        var compilado = PoliticaArranqueCliente.ParsearFechaCompilacion(
            ensamblado.GetCustomAttributes(false)
                .OfType<AssemblyMetadataAttribute>()
                .SingleOrDefault(a => a.Key == "BuildTimestampUtc")?.Value);
        var identidad = PoliticaArranqueCliente.CrearIdentidad(contexto, version, compilado, direccionServidor);
        GetWindow().Title = identidad.Titulo;
        GD.Print(identidad.MarcadorLog);
    }

    /// <summary>La direccion del servidor: la variable de entorno, luego la configuracion del usuario, luego la del proyecto y, si no, la local.</summary>
    private static string DireccionDelServidor()
    {
        // An empty environment variable counts as unset, and each config file without a non-empty
        // red/url value is passed over for the next source.
        var delEntorno = Godot.OS.GetEnvironment("MELVIVIA_SERVIDOR");
        if (!string.IsNullOrEmpty(delEntorno))
            return delEntorno;

        foreach (var ruta in new[] { "user://servidor.cfg", "res://servidor.cfg" })
        {
            var config = new ConfigFile();
            if (config.Load(ruta) == Error.Ok)
            {
                var url = config.GetValue("red", "url", "").AsString();
                if (!string.IsNullOrEmpty(url))
                    return url;
            }
        }

        return "ws://localhost:8080/juego";
    }

    internal Rect2 RectPanelBolsa()
    {
        // On touch devices the rectangle comes from the touch layout for the current canvas size.
        if (EsTactil)
        {
            var panel = DisposicionTactil.MedirBolsa(new TamanoTactil(RectLienzo.Size.X, RectLienzo.Size.Y)).Panel;
            return new Rect2(panel.X, panel.Y, panel.Ancho, panel.Alto);
        }

        // With the mock-up HUD the top sits 6 px below the status area, but never above 120;
        // otherwise it is fixed at 120.
        var arriba = HudDeMaqueta ? Math.Max(120f, DisposicionMarea().Estado.End.Y + 6f) : 120f;
        // The panel is 330 wide and at least 320 tall. Example: with a canvas height of 800 and
        // top 120, the height is 800 − 120 − 24 = 656.
        return new Rect2(12f, arriba, 330f, Math.Max(320f, RectLienzo.Size.Y - arriba - 24f));
    }
}

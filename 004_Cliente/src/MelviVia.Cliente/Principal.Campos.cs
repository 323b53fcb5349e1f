using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using Godot;
using MelviVia.Cliente.Arranque;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Render;
using MelviVia.Reglas;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente;

public partial class Principal : Control
{
    // Filos físicos de la maleta: distinguir en puerta dónde va y qué se despliega.
    private static readonly Color FiloPuesta = new(0.55f, 0.80f, 0.45f);
    private static readonly Color FiloRota = new(0.85f, 0.38f, 0.32f);
    private static readonly Color FiloElegida = new(0.95f, 0.79f, 0.30f);

    // Matices de los canales del chat (espejo de Chat.Tipo: 0 proximidad, 1 general, 2 comercio, 3 grupo, 4 privado).
    private static readonly Color ColorProximidad = new(0.92f, 0.92f, 0.88f);
    private static readonly Color ColorGeneral = new(0.62f, 0.82f, 0.98f);
    private static readonly Color ColorComercio = new(0.98f, 0.85f, 0.52f);
    private static readonly Color ColorGrupo = new(0.70f, 0.95f, 0.72f);
    private static readonly Color ColorPrivado = new(0.90f, 0.68f, 0.98f);

    // El rail se diseña sobre el rectángulo de referencia y se escala a la rejilla sólida en tiempo de ejecución;
    // su extremo izquierdo a la escala de referencia equivale a la separación original del margen izquierdo (~7 px laxos).
    private static readonly float RielDeReferencia =
        DisposicionHud.Medir(DisposicionHud.Referencia).RielIzquierdo.End.X;

    // El lienzo del mundo existe para JuntarSuelo: OnDraw sigue intercalando el mundo entre el Hud SIN copiar marco ni barras.
    internal sealed partial class LienzoMundo : Control
    {
        private readonly System.Action dibujar;

        /// <summary>
        /// The callback runs on every redraw of this control; the control keeps no state of its
        /// own.
        /// </summary>
        public LienzoMundo(System.Action dibujar) => this.dibujar = dibujar;

        public override void _Draw() => dibujar();
    }

    // Fotograma del minimapa: textura, tamaño, posición del jugador y camino guía de la zona y piso.
    internal readonly record struct MinimapaFotograma(
        ImageTexture Textura,
        int Ancho,
        int Alto,
        Vector2 Posicion,
        string Zona = "",
        sbyte Piso = 0,
        IReadOnlyList<Vector2>? Camino = null);

    // Buffers y gestión de recursos
    private readonly Queue<Posicion> _rutaClic = new();
    private readonly ColaAnuncios _anuncios = new();
    private readonly BancoDeIconos _iconosBolsa = new();
    private readonly CargadorAtlasTileCliente _cargadorAtlas = new(null, null);
    internal readonly CacheEstadoFotogramaMundo _cacheFotograma = new();
    private readonly RegistroVistaTiles _vistaTiles = new();
    /// <summary>
    /// Frozen sets cannot change, so these fields are replaced whole rather than edited; they start
    /// empty.
    /// </summary>
    private FrozenSet<(int Variante, int Imagen)> _terrenoTeselado = FrozenSet.ToFrozenSet<(int, int)>([]);
    private FrozenSet<int> _propsTeselados = FrozenSet.ToFrozenSet<int>([]);
    private readonly BloqueoTrasTraslado _bloqueoTraslado = new();

    // Zonas clicables del HUD de equipo y descartar: se recomputan al dibujar y los clics leen las del último fotograma
    internal readonly List<(Rect2 Rect, LineaInventario Linea, long Generacion, int Fila)> _zonasBolsa = [];
    internal readonly List<(Rect2 Rect, TipoMensaje TipoAccion)> _zonasAccion = [];
    internal readonly List<(Rect2 Rect, RanuraEquipo Ranura)> _zonasMuneco = [];

    // Contenedor (cofre): rejilla del contenido y factor de alto (se recomputan al dibujar y los clics leen las del último fotograma)
    private readonly List<(Rect2 Rect, ElementoContenedor Elemento)> _zonasRejilla = [];
    private readonly List<(Rect2 Rect, int Casilla)> _zonasCasillasMochila = [];
    /// <summary>
    /// Capacity 12 matches the twelve hotbar slots.
    /// </summary>
    private readonly List<Rect2> _zonasHotbar = new(12);

    // Índice de la ranura de la hotbar (1..12) bajo el ratón; -1 si ninguna.
    private int _hotbarHover = -1;

    // Casilla de la mochila bajo el ratón; -1 ninguna. Para la emergente de detalle sobre la celda.
    private int _mochilaHover = -1;

    // Ranura pulsada y aún sin soltar, mientras dure el reinicio del hielo de la acción.
    private int _hotbarPulsada = -1;
    /// <summary>
    /// 1 leaves the container height unscaled until the first draw sets it.
    /// </summary>
    private float _factorAltoContenedor = 1f;
    /// <summary>
    /// While the backpack is open, its frame counts as HUD that covers the world in the capture
    /// profile.
    /// </summary>
    private bool _mochilaAbierta = true;
    private int _filasMochila = DisposicionMaqueta.FilasMochilaIniciales;
    private readonly CacheDisposicionMaqueta _cacheDisposicionMarea = new();
    internal readonly Arrastre _arrastre = new();
    internal readonly List<(Rect2 Rect, long Id)> _zonasGrupo = [];
    internal readonly List<(Rect2 Rect, long Id)> _zonasJugador = [];
    internal readonly List<(Rect2 Rect, MotivoDenuncia Motivo)> _zonasDenuncia = [];

    // Piezas superpuestas registradas por OnDraw. Se cachea sólo esta lista CPU de retenciones:
    // la composición animada se sigue dibujando cada fotograma.
    internal List<SuperposicionHud> _superposiciones = [];

    // Estado visual estable para los tests de regresión. No participa en simulación ni
    // protocolo: Main.cs lo activa de forma explícita para materializar un FixtureVisual
    // y dejar la cámara no seguidora mientras la cola crítica de Redux no acumula tráfico.
    internal SolicitudArranqueFixture _solicitudFixture =
        SolicitudArranqueFixture.Ninguna;

    // Se sustituye al finalizar el siguiente _DrawInternal para producir una imagen limpia
    // sin pulso, borde ni interpolación automática. Es terminal y sólo nace de la bandera.
    private int _generacionPostDrawCaptura = -1;

    // Raster completo y los cuatro bordes solicitados por la spec; vive hasta completar
    // la generación exacta en que Godot entrega la imagen.
    private readonly Dictionary<long, RoiCapturaActor>
        _roisCapturaFixture = [];

    // Cámara y militares de programación del entorno 2D
    private readonly CamaraMundo _camara = new(Casilla);
    private readonly CacheProyeccionesTile _cacheProyecciones = new();
    private readonly CacheVecindadTerreno _cacheVecindad = new();
    private readonly CacheAntorchasMundo _cacheAntorchas = new();
    private readonly BancoDeSprites _sprites = new();
    private readonly BancoDeStamps _stamps = new();
    private readonly BancoDeSuelo _suelo = new();

    // Posición del ratón en pantalla; -1 cuando no está arrastrando (ver CamaraMundo.Desplazar).
    private int _arrastrePosicion = -1;

    // Clic en el nombre propio abre la ficha del personaje; se recomputa en cada Dibujar.
    internal readonly List<(Rect2 Rect, Action Accion)> _zonasMarco = [];

    // Caché cliente del minimapa (patrón idéntico al motor de tiles): detecta el salto de
    // escena, recarga los orígenes, construye la imagen con cache keys por celda y la
    // rehace sólo cuando cambian los presenciados. Runtime: el mapa sólo crece.
    private readonly CacheMinimapaVisual _cacheMinimapa = new();
    private int _minimapaGeneracion = -1;

    // Normaliza los indicadores locales del mapa en cuatro funciones puras. El enlace
    // RGBA32 conserva la observación de retorno vigente: textura dispuesta como
    // fotograma y centro de escala uniforme; el orden eje X -> eje Y cambia la vuelta.
    internal readonly NavegacionMinimapaHud _navegacionMinimapa = new();

    // Índice de la barra de acción bajo el ratón; -1 ninguna. Tocar la celda usa esta ranura.
    private int _barraHover = -1;

    // Camino guía vigente: mapa, piso, origen y puntos del camino.
    private (string Mapa, sbyte Piso, Vector2 Origen, IReadOnlyList<Vector2> Camino) _caminoGuia =
        (string.Empty, 0, default, [])
    ;
}

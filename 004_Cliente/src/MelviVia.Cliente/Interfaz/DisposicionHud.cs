using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Matemática de layout del HUD nuevo. No sabe nada de Godot.Node ni de señales:
/// recibe el tamaño del viewport y devuelve rectángulos en píxeles enteros. Las
/// medidas están en coordenadas de una pantalla de referencia de 1672×941.
/// </summary>
/// <remarks>
/// Esta clase no crea ningún nodo y no toca <c>Node</c>.
/// </remarks>
public sealed class DisposicionHud {
    public static readonly Vector2 Referencia = new Vector2(1672f, 941f);

    // Escala mínima aplicada a las medidas de referencia.
    private const float EncogidoMinimo = 0.6f;

    // Ancho de referencia de la franja de utilidades.
    private const float AnchoUtilidadesReferencia = 286f;

    // Ancho legible mínimo de un panel lateral.
    public const float AnchoMinimoPanelLegible = 540f;

    /// <summary>Marco del HUD estable de la cabecera izquierda.</summary>
    public Rect2 Estado { get; }

    /// <summary>Hueco central del riel izquierdo.</summary>
    public Rect2 RielIzquierdo { get; }

    /// <summary>Tira derecha del panel.</summary>
    public Rect2 PanelDerecho { get; }

    /// <summary>Radar visible en modo expandido.</summary>
    public Rect2 Minimapa { get; }

    /// <summary>Mapa cartográfico útil, separado de la fila de controles.</summary>
    public Rect2 ContenidoMinimapa { get; }

    /// <summary>Equipo inferior derecho en modo expandido.</summary>
    public Rect2 EquipoInventario { get; }

    /// <summary>Hotbar de 10 slots de utilidad.</summary>
    public Rect2 Hotbar { get; }

    /// <summary>Conjunto de utilidades en la esquina inferior derecha.</summary>
    public Rect2 Utilidades { get; }

    /// <summary>Banda de accesos a los paneles.</summary>
    public Rect2 AccesosPanel { get; }

    /// <summary>Máximo físico del árbol estático de ventana, izda./arriba.</summary>
    public Rect2 VentanaContenedorMaxima { get; }

    /// <summary>Ventana del contenedor colapsada o desplegada, izda./arriba.</summary>
    public Rect2 VentanaContenedor { get; }

    /// <summary>Cabecera del contenedor: arrastre, estado y colapso.</summary>
    public Rect2 CabeceraContenedor { get; }

    /// <summary>Tirador de tamaño del contenedor.</summary>
    public Rect2 TiradorContenedor { get; }

    /// <summary>Filas visibles del contenedor.</summary>
    public int FilasContenedor { get; }

    /// <summary>Hueco libre entre riel, cabecera, panel derecho y hotbar.</summary>
    public Rect2 PanelActivo { get; }

    /// <summary>Viewport de render 3D.</summary>
    public Rect2 Mundo { get; }

    /// <summary>Los 8 botones del riel izquierdo, de arriba abajo.</summary>
    public IReadOnlyList<Rect2> BotonesRiel { get; }

    /// <summary>Los 10 slots del hotbar, 1→0 de izquierda a derecha.</summary>
    public IReadOnlyList<Rect2> SlotsHotbar { get; }

    /// <summary>Los 5 botones del conjunto de utilidades.</summary>
    public IReadOnlyList<Rect2> BotonesUtilidad { get; }

    /// <summary>Acceso a cada panel, por tipo.</summary>
    public IReadOnlyDictionary<TipoPanelHud, Rect2> BotonesPanel { get; }

    /// <summary>Celdas del contenedor.</summary>
    public IReadOnlyList<Rect2> CeldasInventario { get; }

    /// <summary>Herramientas de la banda del radar en modo expandido, de izda. a dcha.</summary>
    public IReadOnlyList<Rect2> ControlesMinimapa { get; }

    /// <summary>
    /// Todos los huecos con acción de juego (riel, hotbar, utilidades, controles del radar,
    /// celdas del contenedor y su tirador).
    /// </summary>
    public IReadOnlyList<Rect2> RectangulosInteractivos { get; }

    private DisposicionHud(Vector2 viewport, float factorAltoContenedor) {
        // The scale is the smaller of the two axis ratios, so the layout always fits the tighter
        // axis, and it is clamped to 0.6–1. The HUD never grows past reference size. 1280×720
        // gives min(0.766, 0.765) = 0.765, and 800×600 gives 0.478, which is clamped up to 0.6.
        float escala = Mathf.Clamp(Mathf.Min(viewport.X / Referencia.X, viewport.Y / Referencia.Y),
            EncogidoMinimo, 1f);

        float anchoVp = viewport.X, altoVp = viewport.Y;
        // Every scaled measure is rounded to whole pixels, so derived rectangles stay on integer
        // coordinates.
        float F(float valor) => Mathf.Round(valor * escala);
        // The panel plan is measured from the raw viewport size, not from the clamped scale.
        PlanoAccesosPanelHud planoPanel = CalculadorAccesosPanelHud.Medir(anchoVp, altoVp);

        Estado = new Rect2(F(7f), F(5f), F(247f), F(81f));
        // The rail sits flush at x 0; only its vertical offset and size scale.
        RielIzquierdo = new Rect2(0f, F(86f), F(74f), F(500f));
        PanelDerecho = Huecos(planoPanel.PanelDerecho);
        Minimapa = Huecos(planoPanel.Minimapa);
        ContenidoMinimapa = Huecos(planoPanel.ContenidoMinimapa);
        EquipoInventario = Huecos(planoPanel.EquipoInventario);

        // Hotbar centrado en X con un desplazamiento de 13 px de referencia.
        float anchoHotbar = F(745f), altoHotbar = F(105f);
        // The hotbar is anchored to the bottom edge with a 7 px reference margin.
        Hotbar = new Rect2(Mathf.Round((anchoVp - anchoHotbar) / 2f + F(13f)),
            altoVp - F(7f) - altoHotbar, anchoHotbar, altoHotbar);
        // Si la franja de utilidades no cabe entre el hotbar y el margen derecho,
        // usa una escala propia más pequeña (nunca menor que 0.35).
        float margenUtilidades = F(18f), gapUtilidades = F(5f);
        // This reads Hotbar.End, so the hotbar must be placed before this line.
        float disponibleUtilidades = anchoVp - margenUtilidades - Hotbar.End.X - gapUtilidades;
        // The utility scale never exceeds the HUD scale but may drop to 0.35, below the 0.6
        // minimum. At reference size the hotbar ends at 1221, which leaves 1672 − 18 − 1221 − 5 =
        // 428 px for a 286 px strip, so the scale stays at 1.
        float escalaUtilidades = Mathf.Min(escala, Mathf.Max(0.35f, disponibleUtilidades / AnchoUtilidadesReferencia));
        float F2(float valor) => Mathf.Round(valor * escalaUtilidades);
        float anchoUtilidades = F2(AnchoUtilidadesReferencia), altoUtilidades = F2(69f);
        // The strip is anchored to the right margin and the bottom, independent of the hotbar's
        // position.
        Utilidades = new Rect2(anchoVp - margenUtilidades - anchoUtilidades,
            altoVp - F(11f) - altoUtilidades, anchoUtilidades, altoUtilidades);
        AccesosPanel = Huecos(planoPanel.Banda);
        // This captures Utilidades and F2, so it is only valid after Utilidades is assigned.
        // Buttons shrink with the strip, not with the HUD scale.
        Rect2 Hueco(float x) => new Rect2(Utilidades.Position
            + new Vector2(F2(x), F2(10f)), new Vector2(F2(48f), F2(48f)));

        float marco = F(16f);
        float viewportIzq = RielIzquierdo.End.X + marco;
        float viewportArriba = Estado.End.Y + marco;
        // The right edge stays clear of whichever starts further left, the side panel or the
        // access band.
        float viewportDer = Mathf.Min(PanelDerecho.Position.X,
            AccesosPanel.Position.X) - marco;
        float viewportAbajo = Hotbar.Position.Y - marco;
        PanelActivo = new Rect2(viewportIzq, viewportArriba,
            viewportDer - viewportIzq, viewportAbajo - viewportArriba);
        Mundo = Huecos(planoPanel.Mundo);

        BotonesRiel = Columna(RielIzquierdo, 8, F(54f), F(4f));
        SlotsHotbar = Fila(Hotbar, 10, F(64f), F(9f));
        BotonesUtilidad = new[] { 17f, 67f, 120f, 178f, 236f }.Select(Hueco).ToArray();
        BotonesPanel = planoPanel.Zonas.ToDictionary(par => par.Key, par => Huecos(par.Value));
        ControlesMinimapa = planoPanel.ControlesMinimapa.Select(Huecos).ToArray();
        PlanoContenedorHud planoContenedor =
            CalculadorAccesosPanelHud.MedirContenedor(planoPanel, factorAltoContenedor);
        VentanaContenedorMaxima = Huecos(planoContenedor.Maximo);
        VentanaContenedor = Huecos(planoContenedor.Ventana);
        CabeceraContenedor = Huecos(planoContenedor.Cabecera);
        TiradorContenedor = Huecos(planoContenedor.Tirador);
        FilasContenedor = planoContenedor.Filas;
        CeldasInventario = planoContenedor.Celdas.Select(Huecos).ToArray();

        // The extra slot is for the container handle added at the end.
        var interactivos = new List<Rect2>(BotonesRiel.Count + SlotsHotbar.Count
            + BotonesUtilidad.Count + CeldasInventario.Count
            + ControlesMinimapa.Count + 1);
        interactivos.AddRange(BotonesRiel);
        interactivos.AddRange(SlotsHotbar);
        interactivos.AddRange(BotonesUtilidad);
        interactivos.AddRange(ControlesMinimapa);
        interactivos.AddRange(CeldasInventario);
        // The handle goes last, after the cells, so list order is rail, hotbar, utilities, radar
        // controls, cells, handle.
        interactivos.Add(TiradorContenedor);
        RectangulosInteractivos = interactivos;
    }

    /// <summary>
    /// <paramref name="viewport"/> es el tamaño del visor; un ancho o alto que no sea
    /// mayor que 0 es un bug del llamador y lanza.
    /// </summary>
    public static DisposicionHud Medir(Vector2 viewport, float factorAltoContenedor = 1f) {
        // The negated comparison also rejects NaN, which a plain "<= 0" test would let through.
        if (!(viewport.X > 0f) || !(viewport.Y > 0f))
            throw new ArgumentOutOfRangeException(nameof(viewport), $"viewport sin área: {viewport}");
        return new DisposicionHud(viewport, factorAltoContenedor);
    }

    // Recorta `hueco` en `cuantos` tramos de igual lado separados por `gap`, centrados
    // en él a lo largo del eje Y.
    private static IReadOnlyList<Rect2> Columna(Rect2 hueco, int cuantos, float lado, float gap) {
        // At scale 1 the column is 8·54 + 7·4 = 460 tall, so it starts 20 px into the 500 px rail.
        // Columns are centered at (74 − 54)/2 = 10.
        float alto = cuantos * lado + (cuantos - 1) * gap;
        // If the run is taller than the hole, the offset goes negative and the buttons overflow
        // both ends equally.
        float y0 = hueco.Position.Y + Mathf.Round((hueco.Size.Y - alto) / 2f);
        float x0 = hueco.Position.X + Mathf.Round((hueco.Size.X - lado) / 2f);
        var huecos = new List<Rect2>(cuantos);
        for (int i = 0; i < cuantos; i++)
            huecos.Add(new Rect2(x0, y0 + i * (lado + gap), lado, lado));
        return huecos;
    }

    // La otra mitad del reparto: igual que `Columna` pero a lo largo del eje X.
    private static IReadOnlyList<Rect2> Fila(Rect2 hueco, int cuantos, float lado, float gap) {
        // At scale 1 the row is 10·64 + 9·9 = 721 wide inside the 745 px hotbar, so it starts 12
        // px in.
        float ancho = cuantos * lado + (cuantos - 1) * gap;
        float x0 = hueco.Position.X + Mathf.Round((hueco.Size.X - ancho) / 2f);
        float y0 = hueco.Position.Y + Mathf.Round((hueco.Size.Y - lado) / 2f);
        var huecos = new List<Rect2>(cuantos);
        for (int i = 0; i < cuantos; i++)
            huecos.Add(new Rect2(x0 + i * (lado + gap), y0, lado, lado));
        return huecos;
    }

    internal static Rect2 Huecos(RectanguloHud r) {
        return new Rect2(r.X, r.Y, r.Ancho, r.Alto);
    }
}

/// <summary>
/// Marco + cabecera de un panel del HUD: el contenido de dentro lo mide el panel,
/// no esto. Todo en píxeles de viewport.
/// </summary>
public readonly record struct VentanaHud(Rect2 Marco, Rect2 Titulo, Rect2 BotonCabecera,
    Rect2 Contenido);

/// <summary>
/// Franja del HUD: su marco y las ranuras que contiene.
/// </summary>
public readonly record struct FranjaTactica(Rect2 Marco, IReadOnlyList<Rect2> Ranuras);

/*
 * Turns a fixed 1620x941 design into pixel rectangles for the HUD at the current viewport size.
 * Medir rejects empty viewports, then the private constructor builds the pieces in a set order,
 * because the rail, tactical strip, backpack and hit lists depend on rectangles measured earlier.
 * The internal static helpers clamp, normalise and convert the backpack's position and height. The
 * file also holds small value records for bars, slots and minimap framing, plus a mutable minimap
 * navigation state that Reiniciar, Seguir and Aplicar change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Coordenadas calibradas sobre maqueta-hud.html, que mide 1620x941. La escala es la menor
/// de las proporciones entre la ventana y ese diseño, y cada medida se redondea a píxel.
/// </summary>
public sealed class DisposicionMaqueta
{
    public const int FilasMochilaIniciales = 7;
    /// <summary>
    /// 7 rows of 4 columns gives 28 cells, which matches the four-column grid built for
    /// CeldasMochila.
    /// </summary>
    public const int CapacidadMochila = FilasMochilaIniciales * 4;
    public static readonly Vector2 Diseno = new Vector2(1620, 941);

    private readonly Rect2 _galonRiel;
    private readonly Rect2 _bandeja;

    public Rect2 HudIzquierdo { get; }
    public Rect2 Estado { get; }
    public Rect2 Brujula { get; }
    public IReadOnlyList<Rect2> Barras { get; }
    public Rect2 RielIzquierdo { get; }
    public IReadOnlyList<Rect2> BotonesRiel { get; }
    public Rect2 GalonRiel => _galonRiel;
    public VentanaHud Minimapa { get; }
    public VentanaHud Equipo { get; }
    public VentanaHud Mochila { get; }
    public FranjaTactica Tacticas { get; }
    public Rect2 VisorMinimapa { get; }
    public IReadOnlyList<Rect2> ControlesMinimapa { get; }
    public IReadOnlyList<Rect2> RanurasEquipo { get; }
    public IReadOnlyList<Rect2> CeldasMochila { get; }
    public int FilasMochila { get; }
    public Rect2 TituloArrastrableMochila { get; }
    public Rect2 TiradorMochila { get; }
    public Rect2 Hotbar { get; }
    public IReadOnlyList<Rect2> RanurasHotbar { get; }
    public Rect2 Bandeja => _bandeja;
    public IReadOnlyList<Rect2> BotonesBandeja { get; }
    public Rect2 Mundo { get; }
    public IReadOnlyList<Rect2> TapanElMundo { get; }
    public IReadOnlyList<Rect2> RectangulosInteractivos { get; }

    private DisposicionMaqueta(Vector2 viewport, int filasMochila, Vector2? posicionNormalizadaMochila)
    {
        // At 1920x1080 the ratios are about 1.185 and 1.148, so the scale is about 1.148 and I(20)
        // rounds 22.95 to 23.
        float escala = Math.Min(viewport.X / Diseno.X, viewport.Y / Diseno.Y);
        float I(float v) => Mathf.Round(v * escala);
        Rect2 A(float x, float y, float w, float h) => new(I(x), I(y), I(w), I(h));
        // Pieces anchored on the right are measured back from this edge, so they stay against the
        // window's right side while the others scale from the left.
        float derecha = viewport.X - I(20);
        // B puts the rectangle's right side margen scaled pixels left of derecha, and it rounds
        // margen+w as one value.
        Rect2 B(float margen, float y, float w, float h) => new(derecha - I(margen + w), I(y), I(w), I(h));
        // C splits a frame into a title strip inset 10/6, an optional header button and a content
        // area inset 10 at the sides, 36 at the top and 10 at the bottom.
        VentanaHud C(Rect2 r, bool cierre)
        {
            var titulo = new Rect2(r.Position + new Vector2(I(10), I(6)), new Vector2(r.Size.X - I(20), I(28)));
            // Without cierre the header button is a zero-sized default rectangle.
            var botonCabecera = cierre ? new Rect2(r.End.X - I(30), r.Position.Y + I(8), I(20), I(20)) : default;
            return new VentanaHud(r, titulo, botonCabecera,
                new Rect2(r.Position + new Vector2(I(10), I(36)), r.Size - new Vector2(I(20), I(46))));
        }

        Brujula = A(20, 24, 120, 120);
        Estado = A(137, 33, 268, 105);
        HudIzquierdo = A(20, 24, 385, 688);
        Barras = new[]
        {
            A(174, 43, 218, 17), A(174, 76, 218, 17), A(174, 106, 218, 17)
        };

        // There is one 68x68 button for each entry of HudMaqueta.Riel, placed every 70 design
        // pixels. The indexing below needs at least one entry.
        BotonesRiel = Enumerable.Range(0, HudMaqueta.Riel.Length)
            .Select(i => A(22, 163 + i * 70, 68, 68)).ToArray();
        var primero = BotonesRiel[0].Position;
        var ultimo = BotonesRiel[^1].End;
        // The rail runs from the top of the first button to the bottom of the last one and is one
        // button wide.
        RielIzquierdo = new Rect2(primero, new Vector2(I(68), ultimo.Y - primero.Y));
        _galonRiel = default;

        Minimapa = C(B(0, 26, 224, 207), false);
        // The viewer height is capped at the content height, so it cannot pass the frame's inner
        // area.
        VisorMinimapa = new Rect2(Minimapa.Marco.Position + new Vector2(I(12), I(36)),
            new Vector2(I(164), Mathf.Min(I(162), Minimapa.Contenido.Size.Y)));
        // The four controls sit 39 design pixels apart and are placed from the right margin, not
        // from the minimap frame.
        ControlesMinimapa = Enumerable.Range(0, 4)
            .Select(i => new Rect2(derecha - I(35), I(66 + i * 39), I(26), I(26))).ToArray();

        Equipo = C(B(0, 248, 236, 294), false);
        float ex = Equipo.Marco.Position.X, ey = Equipo.Marco.Position.Y;
        // E measures from the equipment frame's corner and defaults to a 52x52 slot.
        Rect2 E(float x, float y, float w = 52, float h = 52) => new(ex + I(x), ey + I(y), I(w), I(h));
        RanurasEquipo = new[]
        {
            E(148, 43), E(82, 43, 60), E(16, 101, 60, 62), E(82, 101, 60, 62),
            E(148, 101, 60, 62), E(82, 169, 60), E(52, 227, 56), E(122, 227, 60)
        };
        // The tactical strip sits 8 below the equipment frame and has the same width.
        var franja = new Rect2(Equipo.Marco.Position.X, Equipo.Marco.End.Y + I(8), Equipo.Marco.Size.X, I(44));
        float margenFranja = I(8), separacionFranja = I(3);
        // At scale 1 the width is 236, so (236-16-15)/6 = 34.17 floors to 34. The height is
        // min(34, 44-10) = 34, and centring leaves (44-34)/2 = 5 above it.
        float ladoIcono = Mathf.Floor((franja.Size.X - 2 * margenFranja - 5 * separacionFranja) / 6);
        float altoIcono = Mathf.Min(ladoIcono, franja.Size.Y - 2 * I(5));
        Tacticas = new FranjaTactica(franja, Enumerable.Range(0, 6)
            .Select(i => new Rect2(franja.Position.X + margenFranja + i * (ladoIcono + separacionFranja),
                franja.Position.Y + (franja.Size.Y - altoIcono) / 2, ladoIcono, altoIcono)).ToArray());

        FilasMochila = Math.Clamp(filasMochila, 1, FilasMochilaIniciales);
        float altoCelda = I(45);
        // Header 43, then 45+4 for each row, then 4. At scale 1 with 7 rows this is 43+343+4 =
        // 390.
        float altoMarco = I(43) + FilasMochila * (altoCelda + I(4)) + I(4);
        var marco = new Rect2(Equipo.Marco.Position.X - I(268), I(248), I(256), altoMarco);
        // A fraction maps 0..1 onto the free space on each axis. At scale 1, (0.5,0.5) with a
        // 256x390 panel gives (682, 275.5). A non-finite component becomes 0.
        if (posicionNormalizadaMochila is { } fraccion)
        {
            fraccion = SanearFraccionMochila(fraccion, Vector2.Zero);
            marco.Position = fraccion * (viewport - marco.Size);
        }
        // The final clamp keeps the panel inside the viewport whichever path set its position.
        marco.Position = LimitarPosicionMochila(marco.Position, viewport, marco.Size);
        Mochila = C(marco, true);
        // Cell i goes in column i%4 and row i/4. For example, i=5 is column 1, row 1, with a 60
        // design-pixel column pitch.
        CeldasMochila = Enumerable.Range(0, FilasMochila * 4).Select(i => new Rect2(
            marco.Position + new Vector2(I(10 + (i % 4) * 60), I(39) + (i / 4) * (altoCelda + I(4))),
            new Vector2(I(56), altoCelda))).ToArray();
        // The draggable title leaves out its right 24 pixels, where the close button sits.
        TituloArrastrableMochila = new Rect2(Mochila.Titulo.Position,
            new Vector2(Mochila.Titulo.Size.X - I(24), Mochila.Titulo.Size.Y));
        // This strip is 5 scaled pixels high along the panel's bottom edge.
        TiradorMochila = new Rect2(marco.Position.X, marco.End.Y - I(5), marco.Size.X, I(5));

        // The hotbar is centred horizontally, moved 20 to the left, and its top sits 124 above the
        // bottom edge.
        Hotbar = new Rect2((viewport.X - I(826)) / 2 - I(20), viewport.Y - I(124), I(826), I(102));
        // Each slot offset of 66.5 is rounded on its own, so the gaps between slots can differ by
        // a pixel.
        RanurasHotbar = Enumerable.Range(0, 12).Select(i =>
            new Rect2(Hotbar.Position + new Vector2(I(14 + i * 66.5f), I(14)), new Vector2(I(60), I(76)))).ToArray();
        // The tray and the rail chevron are zero-sized here. The tray is still listed in
        // TapanElMundo below.
        _bandeja = default;
        BotonesBandeja = Array.Empty<Rect2>();

        Mundo = new Rect2(Vector2.Zero, viewport);
        TapanElMundo = new[]
        {
            Brujula, Estado, RielIzquierdo, Minimapa.Marco, Equipo.Marco,
            Tacticas.Marco, Hotbar, _bandeja
        };

        var interactivos = new List<Rect2>();
        interactivos.AddRange(BotonesRiel);
        interactivos.AddRange(ControlesMinimapa);
        // Only equipment slots 3 and 4 count as interactive.
        interactivos.Add(RanurasEquipo[3]); interactivos.Add(RanurasEquipo[4]);
        interactivos.AddRange(CeldasMochila);
        interactivos.AddRange(RanurasHotbar);
        // The backpack is always built with cierre set to true, so this button has a real size.
        interactivos.Add(Mochila.BotonCabecera);
        interactivos.AddRange(Tacticas.Ranuras);
        RectangulosInteractivos = interactivos;
    }

    public static DisposicionMaqueta Medir(Vector2 viewport)
        => Medir(viewport, FilasMochilaIniciales, null);

    public static DisposicionMaqueta Medir(Vector2 viewport, int filasMochila, Vector2? posicionNormalizadaMochila)
    {
        // The comparisons are negated so that NaN sizes are rejected as well as zero or negative
        // ones.
        if (!(viewport.X > 0) || !(viewport.Y > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(viewport), $"viewport sin área: {viewport}");
        }

        return new DisposicionMaqueta(viewport, filasMochila, posicionNormalizadaMochila);
    }

    internal static Vector2 LimitarPosicionMochila(Vector2 posicion, Vector2 viewport, Vector2 tamano)
    {
        // When the panel is larger than the viewport the maximum is 0, which pins it to the
        // origin.
        var maximo = new Vector2(Mathf.Max(0, viewport.X - tamano.X), Mathf.Max(0, viewport.Y - tamano.Y));
        return new Vector2(
            Mathf.Clamp(float.IsFinite(posicion.X) ? posicion.X : 0, 0, maximo.X),
            Mathf.Clamp(float.IsFinite(posicion.Y) ? posicion.Y : 0, 0, maximo.Y));
    }

    /// <summary>
    /// This reverses the constructor's fraction mapping. An axis with no free space gives 0 instead
    /// of dividing by zero.
    /// </summary>
    internal static Vector2 NormalizarPosicionMochila(Vector2 posicion, Vector2 viewport, Vector2 tamano)
    {
        posicion = LimitarPosicionMochila(posicion, viewport, tamano);
        var maximo = new Vector2(Mathf.Max(0, viewport.X - tamano.X), Mathf.Max(0, viewport.Y - tamano.Y));
        return new Vector2(maximo.X <= 0 ? 0 : posicion.X / maximo.X, maximo.Y <= 0 ? 0 : posicion.Y / maximo.Y);
    }

    /// <summary>
    /// For example, a requested height of 200, one row at 92 and a step of 49 give 1+round(108/49 ≈
    /// 2.2) = 3 rows, clamped to 1..7.
    /// </summary>
    internal static int FilasParaAltoMochila(float altoPedido, float altoUnaFila, float pasoFila)
    {
        if (!float.IsFinite(altoPedido) || !float.IsFinite(altoUnaFila)
            || !float.IsFinite(pasoFila) || pasoFila <= 0)
        {
            return 1;
        }

        return Math.Clamp(1 + Mathf.RoundToInt((altoPedido - altoUnaFila) / pasoFila), 1, FilasMochilaIniciales);
    }

    internal static Vector2 SanearFraccionMochila(Vector2 valor, Vector2 respaldo)
    {
        // Each axis falls back to the matching respaldo component only when it is not finite.
        float x = float.IsFinite(valor.X) ? Mathf.Clamp(valor.X, 0, 1) : respaldo.X;
        float y = float.IsFinite(valor.Y) ? Mathf.Clamp(valor.Y, 0, 1) : respaldo.Y;
        return new Vector2(x, y);
    }
}

public readonly record struct BarraHud(float Fraccion, string Texto)
{
    public static BarraHud De(int actual, int maximo)
        => new(maximo > 0 ? Mathf.Clamp(actual / (float)maximo, 0, 1) : 0, $"{actual}/{maximo}");
}

public readonly record struct CasillaHud(string ObjetoId, long PiezaId, long Cantidad)
{
    public static readonly CasillaHud Nada = new(string.Empty, 0, 0);
    /// <summary>
    /// Emptiness depends only on ObjetoId, whatever PiezaId or Cantidad hold.
    /// </summary>
    public bool Vacia => string.IsNullOrEmpty(ObjetoId);
}

public readonly record struct EncuadreMinimapaHud(
    Vector2I TamanoMapa, Vector2 PosicionJugador, Vector2 Centro,
    float Zoom, bool Visible, int GeneracionMapa)
{
    public static readonly EncuadreMinimapaHud Vacio =
        new(Vector2I.Zero, Vector2.Zero, Vector2.Zero, 1f, false, 0);
}

/// <summary>Estado de presentación local del minimapa: visibilidad, zoom y centro.</summary>
internal sealed class NavegacionMinimapaHud
{
    internal const float ZoomMinimo = 1f;
    internal const float ZoomMaximo = 4f;
    /// <summary>
    /// Zooming in goes 1 → 1.5 → 2.25 → 3.375 → 4, where the value is capped.
    /// </summary>
    private const float PasoZoom = 1.5f;
    /// <summary>Máxima extensión de la fuente, en casillas.</summary>
    internal const float CasillasMaximas = 64f;

    internal bool Visible { get; private set; } = true;
    internal float Zoom { get; private set; } = ZoomMinimo;
    internal Vector2 Centro { get; private set; }
    /// <summary>
    /// This is the last followed position. It is null after Reiniciar, so the first Seguir only
    /// records it.
    /// </summary>
    private Vector2? _seguido;

    internal void Reiniciar(Vector2 jugador)
    {
        Visible = true;
        Zoom = ZoomMinimo;
        Centro = CentroDeCasilla(jugador);
        _seguido = null;
    }

    internal void Seguir(Vector2 jugador)
    {
        // The centre moves by the player's movement, which keeps any manual offset from centring.
        if (_seguido is { } anterior && anterior != jugador)
        {
            Centro += jugador - anterior;
        }
        _seguido = jugador;
    }

    internal static Vector2 FuenteBase(Vector2 tamanoMapa, float proporcionVisor)
    {
        // A 100x50 map with ratio 1 gives 2 > 1, so the result is (50,50). A 200x200 map gives
        // (200,200), which is scaled down to (64,64).
        Vector2 basica = tamanoMapa.X / tamanoMapa.Y > proporcionVisor
            ? new(tamanoMapa.Y * proporcionVisor, tamanoMapa.Y)
            : new(tamanoMapa.X, tamanoMapa.X / proporcionVisor);
        float lado = Mathf.Max(basica.X, basica.Y);
        return lado > CasillasMaximas ? basica * (CasillasMaximas / lado) : basica;
    }

    internal bool Aplicar(TipoAccionHud accion, Vector2 jugador)
    {
        switch (accion)
        {
            case TipoAccionHud.MinimapaAlternar: Visible = !Visible; break;
            case TipoAccionHud.MinimapaCentrar: Centro = CentroDeCasilla(jugador); break;
            case TipoAccionHud.MinimapaAcercar: Zoom = Mathf.Min(ZoomMaximo, Zoom * PasoZoom); break;
            case TipoAccionHud.MinimapaAlejar: Zoom = Mathf.Max(ZoomMinimo, Zoom / PasoZoom); break;
            // Other actions leave the state unchanged and return false.
            default: return false;
        }
        return true;
    }

    /// <summary>
    /// Adding 0.5 moves a tile coordinate to the centre of that tile.
    /// </summary>
    private static Vector2 CentroDeCasilla(Vector2 posicion) => posicion + Vector2.One * 0.5f;
}

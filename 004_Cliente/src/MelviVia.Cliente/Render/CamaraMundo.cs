using Godot;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Adaptador Godot del cálculo puro de cámara.
/// </summary>
public sealed class CamaraMundo
{
    private readonly float _casilla;

    /// <summary>
    /// Crea una cámara con casillas positivas en píxeles lógicos.
    /// </summary>
    public CamaraMundo(float casilla)
    {
        // A zero or negative tile size is rejected here, not during each frame's calculation.
        if (casilla <= 0f) throw new ArgumentOutOfRangeException(nameof(casilla));
        _casilla = casilla;
    }

    /// <summary>
    /// Origen para el jugador con el mapa actual. Si el mapa es menor que el
    /// viewport, queda centrado; si es mayor, preserva las casillas visibles
    /// y mantiene al jugador lo más cerca posible del centro.
    /// </summary>
    public Vector2 Origen(
        Vector2 viewport,
        Vector2 jugador,
        Rect2 margenHud,
        int anchoMapa,
        int altoMapa)
    {
        // A HUD rectangle with zero or negative width or height means there is no HUD area, so the
        // whole viewport is used.
        Rect2 area = margenHud.Size.X > 0f && margenHud.Size.Y > 0f
            ? margenHud
            : new Rect2(Vector2.Zero, viewport);
        PuntoCamara origen = CalculadorCamaraMundo.Origen(
            new RectanguloCamara(area.Position.X, area.Position.Y, area.Size.X, area.Size.Y),
            new PuntoCamara(jugador.X, jugador.Y),
            anchoMapa,
            altoMapa,
            _casilla);
        return new Vector2(origen.X, origen.Y);
    }

    /// <summary>
    /// Indica si un destino local participa del dibujo del mapa.
    /// </summary>
    public bool Visible(Rect2 destino, Vector2 viewport, float margen = 128f)
    {
        Rect2 vista = new Rect2(Vector2.Zero, viewport);
        // The viewport grows by the margin on every side. With 800x600 and 128 this gives (-128,
        // -128, 1056, 856).
        vista = vista.Grow(margen);
        // With borders included, a destination that only touches the edge still counts as visible.
        return vista.Intersects(destino, true);
    }
}

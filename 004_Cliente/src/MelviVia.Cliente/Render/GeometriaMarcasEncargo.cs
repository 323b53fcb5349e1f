namespace MelviVia.Cliente.Render;

/// <summary>Caja proporcional de una pieza sobre el punto maestro.</summary>
/// <param name="X">Origen horizontal en píxeles.</param>
/// <param name="Y">Origen vertical en píxeles.</param>
/// <param name="Ancho">Ancho de la pieza.</param>
/// <param name="Alto">Alto de la pieza.</param>
public readonly record struct CajaEncargo(
    float X,
    float Y,
    float Ancho,
    float Alto);

/// <summary>Geometría de las marcas de misión.</summary>
public static class GeometriaMarcasEncargo
{
    /// <summary>Calcula una pieza con la misma base que una casilla.</summary>
    public static CajaEncargo Pieza(
        float origenX,
        float origenY,
        PuntoMarca punto,
        int casilla,
        int anchoPx,
        int altoPx,
        int margenSuperiorPx = 0,
        int anchoCasillas = 1)
    {
        // Scale maps art pixels to screen pixels, so a cell of exactly PixelesPorCasilla pixels
        // draws the art at its native size.
        var escala = casilla / (float)PiezasEncargo.PixelesPorCasilla;
        var ancho = anchoPx * escala;
        var alto = (altoPx - margenSuperiorPx) * escala;
        // Bottom edge of the master cell's row; the piece grows upward from there, so trimming the
        // top margin never moves its base.
        var baseY = origenY + (punto.Y + 1) * casilla;
        var anchoCelda = anchoCasillas * casilla;
        // Centred across the cell span: with casilla 32, anchoCasillas 2 and ancho 40, the offset
        // is (64 - 40) / 2 = 12.
        return new(
            origenX + punto.X * casilla + (anchoCelda - ancho) / 2f,
            baseY - alto,
            ancho,
            alto);
    }
}

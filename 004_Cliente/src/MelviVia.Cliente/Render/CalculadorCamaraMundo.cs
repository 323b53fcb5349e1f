namespace MelviVia.Cliente.Render;

/// <summary>
/// Punto en coordenadas del mundo o del viewport según el contrato dueño.
/// </summary>
public readonly record struct PuntoCamara(float X, float Y);

/// <summary>
/// Rectángulo de cámara expresado sin Godot.Rect2.
/// </summary>
public readonly record struct RectanguloCamara(float X, float Y, float Ancho, float Alto)
{
    /// <summary>
    /// Lado derecho.
    /// </summary>
    public float Derecha => X + Ancho;

    /// <summary>
    /// Lado inferior.
    /// </summary>
    public float Abajo => Y + Alto;
}

/// <summary>
/// Cálculo puro del origen de cámara para todo el mundo del cliente.
/// </summary>
public static class CalculadorCamaraMundo
{
    /// <summary>
    /// Calcula el origen en píxeles completos. Los mundos menores que la
    /// vista se centran; los más grandes preservan las casillas visibles y
    /// el encuadre del jugador por ejes.
    /// </summary>
    public static PuntoCamara Origen(
        RectanguloCamara areaVisible,
        PuntoCamara jugador,
        int anchoMapaCasillas,
        int altoMapaCasillas,
        float ladoCasilla)
    {
        // Negated comparisons also reject NaN sizes, which would pass a plain `<= 0` test.
        if (!(areaVisible.Ancho > 0f) || !(areaVisible.Alto > 0f))
            throw new ArgumentOutOfRangeException(nameof(areaVisible), "El área visible debe tener superficie.");
        if (anchoMapaCasillas <= 0) throw new ArgumentOutOfRangeException(nameof(anchoMapaCasillas));
        if (altoMapaCasillas <= 0) throw new ArgumentOutOfRangeException(nameof(altoMapaCasillas));
        if (ladoCasilla <= 0f || float.IsNaN(ladoCasilla) || float.IsInfinity(ladoCasilla))
            throw new ArgumentOutOfRangeException(nameof(ladoCasilla));

        float anchoMapa = anchoMapaCasillas * ladoCasilla;
        float altoMapa = altoMapaCasillas * ladoCasilla;
        // The focus is the centre of the player's tile. For example, player (3,4) with side 32
        // gives focus (112,144).
        float focoX = (jugador.X + 0.5f) * ladoCasilla;
        float focoY = (jugador.Y + 0.5f) * ladoCasilla;
        return new PuntoCamara(
            OrigenEje(areaVisible.X, areaVisible.Ancho, anchoMapa, focoX),
            OrigenEje(areaVisible.Y, areaVisible.Alto, altoMapa, focoY));
    }

    private static float OrigenEje(
        float inicioVista,
        float longitudVista,
        float longitudMapa,
        float foco)
    {
        // A map no larger than the view is centred. For example, a view 800 wide starting at 0
        // with a map 640 wide gives origin 80.
        if (longitudMapa <= longitudVista)
            return MathF.Round(inicioVista + (longitudVista - longitudMapa) / 2f);

        // `extremo` is the lowest origin that still keeps the map's far edge on the view's far
        // edge. Clamping between it and the view start keeps empty space out of sight.
        float extremo = inicioVista + longitudVista - longitudMapa;
        float origen = inicioVista;
        float deseado = MathF.Round(inicioVista + longitudVista / 2f) - MathF.Round(foco);
        // The bounds are rounded inward to whole pixels. If that inverts them, the raw bounds are
        // used instead, and the result may be fractional.
        float inferior = MathF.Ceiling(extremo);
        float superior = MathF.Floor(origen);
        return inferior <= superior
            ? Math.Clamp(deseado, inferior, superior)
            : Math.Clamp(deseado, extremo, origen);
    }
}

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Dónde va la marca de un objetivo en el visor del minimapa: sobre el objetivo si cae dentro, o
/// en el borde, en la recta que va del personaje al objetivo, apuntando hacia él si queda fuera.
/// </summary>
internal static class MarcaObjetivoMinimapa
{
    /// <param name="caja">El visor del minimapa en pantalla.</param>
    /// <param name="margen">Lo que la marca se aparta del borde del visor para verse entera.</param>
    /// <param name="origenX">El personaje en pantalla.</param>
    /// <param name="destinoX">El objetivo en pantalla, dentro o fuera del visor.</param>
    internal static SituacionMarcaMinimapa Situar(RectanguloHud caja, float margen,
        float origenX, float origenY, float destinoX, float destinoY)
    {
        float izquierda = caja.X + margen, derecha = caja.Derecha - margen;
        float arriba = caja.Y + margen, abajo = caja.Abajo - margen;
        float dx = destinoX - origenX, dy = destinoY - origenY;
        float largo = MathF.Sqrt(dx * dx + dy * dy);
        // Sin recorrido la marca apunta al norte.
        (float dirX, float dirY) = largo > 0f ? (dx / largo, dy / largo) : (0f, -1f);
        if (destinoX >= izquierda && destinoX <= derecha && destinoY >= arriba && destinoY <= abajo)
            return new SituacionMarcaMinimapa(destinoX, destinoY, true, dirX, dirY);

        // La fracción del recorrido a la que la recta sale del interior del visor.
        float t = 1f;
        // t is the fraction of the character-to-target segment at which the line reaches the inset
        // border. It starts at 1, so the mark never lands past the target. For example, with
        // origin (50,50), border at x 100 and target (150,50), t is (100-50)/100 = 0.5, which
        // gives x 100.
        if (dx > 0f) t = MathF.Min(t, (derecha - origenX) / dx);
        else if (dx < 0f) t = MathF.Min(t, (izquierda - origenX) / dx);
        if (dy > 0f) t = MathF.Min(t, (abajo - origenY) / dy);
        else if (dy < 0f) t = MathF.Min(t, (arriba - origenY) / dy);
        // If the character is already outside the inset box, a fraction can come out negative; it
        // is floored at the origin.
        t = MathF.Max(t, 0f);
        // The upper bound is raised to at least the lower one. With a margin wider than half the
        // box, izquierda > derecha, and Math.Clamp throws when min exceeds max.
        float x = Math.Clamp(origenX + dx * t, izquierda, MathF.Max(izquierda, derecha));
        float y = Math.Clamp(origenY + dy * t, arriba, MathF.Max(arriba, abajo));
        return new SituacionMarcaMinimapa(x, y, false, dirX, dirY);
    }
}

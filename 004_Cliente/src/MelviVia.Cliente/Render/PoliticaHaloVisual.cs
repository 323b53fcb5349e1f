namespace MelviVia.Cliente.Render;

/// <summary>
/// Parpadeo del halo de luz: fase por casilla del foco y radio
/// local con una onda senoidal suave.
/// </summary>
internal static class PoliticaHaloVisual
{
    /// <summary>Desfase en milisegundos del parpadeo, derivado de la casilla del centro.</summary>
    internal static ulong FaseMs(float centroX, float centroY)
    {
        long x = checked((long)Math.Floor(centroX));
        long y = checked((long)Math.Floor(centroY));
        // The +9 and second % 9 keep negative cells inside 0..8, so offsets run from 0 to 2800 ms.
        // Cell (1,1) gives 20 % 9 = 2, which is 700 ms.
        return checked((ulong)(unchecked((((x * 7L) + (y * 13L)) % 9L) + 9L) % 9L) * 350UL);
    }

    internal static float Radio(float radioBase, ulong ahoraMs, ulong faseMs)
        => radioBase + (0.15f * MathF.Sin((float)(ahoraMs + faseMs) / 260f));
}

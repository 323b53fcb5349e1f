using System.Runtime.CompilerServices;

namespace MelviVia.Reglas.Arte;

/// <summary>
/// Teñido por color indizado de las piezas del mapa. Una máscara asigna a
/// cada píxel el índice de una parte de la pieza; el color que se elige para
/// esa parte sustituye al color de serie preservando su luz, así el
/// sombreado y el brillo sobreviven. Los píxeles con índice 0 en la máscara
/// conservan su arte.
/// </summary>
public static class TenidoPiezas
{
    /// <summary>
    /// Tiñe en <paramref name="rgba"/> (RGBA8 sin premultiplicar) las partes
    /// cuyo color elegido es distinto del de serie. La luz relativa de cada
    /// píxel frente a la del color de serie escala el color elegido: por
    /// debajo lo oscurece y por encima lo aclara hacia el blanco. Si el color
    /// elegido es el propio de serie, la parte queda intacta.
    /// </summary>
    public static void Tenir(
        Span<byte> rgba,
        ReadOnlySpan<byte> mascaraR,
        ReadOnlySpan<int> colorSerie,
        ReadOnlySpan<int> colorElegido)
    {
        // One mask byte per pixel against four RGBA bytes: a 16-pixel sheet needs a 64-byte rgba
        // span.
        if (rgba.Length != mascaraR.Length * 4)
        {
            throw new ArgumentException("La máscara no casa con la hoja.", nameof(mascaraR));
        }
        // Parts beyond the shorter of the two palettes are never tinted.
        int n = Math.Min(colorSerie.Length, colorElegido.Length);
        Span<float> er = stackalloc float[n];
        Span<float> eg = stackalloc float[n];
        Span<float> eb = stackalloc float[n];
        Span<float> luzSerie = stackalloc float[n];
        Span<bool> tinta = stackalloc bool[n];
        for (int i = 0; i < n; i++)
        {
            // Only the low 24 bits, the RGB, are compared; a part whose chosen colour equals stock
            // is skipped per pixel.
            tinta[i] = (colorSerie[i] & 0xFFFFFF) != (colorElegido[i] & 0xFFFFFF);
            er[i] = ((colorElegido[i] >> 16) & 0xFF) / 255f;
            eg[i] = ((colorElegido[i] >> 8) & 0xFF) / 255f;
            eb[i] = (colorElegido[i] & 0xFF) / 255f;
            // Floored at 1/255 so that a black stock colour cannot cause a division by zero below.
            luzSerie[i] = Math.Max(
                1f / 255f,
                Luz(((colorSerie[i] >> 16) & 0xFF) / 255f, ((colorSerie[i] >> 8) & 0xFF) / 255f, (colorSerie[i] & 0xFF) / 255f));
        }

        for (int pixel = 0; pixel < mascaraR.Length; pixel++)
        {
            // Mask value 0 becomes -1 and is skipped; mask value k uses palette entry k-1.
            int idx = mascaraR[pixel] - 1;
            if (idx < 0 || idx >= n || !tinta[idx])
            {
                continue;
            }

            // Only the RGB bytes are written; alpha at offset 3 is kept.
            int i = pixel * 4;
            float luzPixel = Luz(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f);
            // Stock light 0.5 with pixel light 0.25 gives 0.5, so the chosen colour is drawn at
            // half its value.
            float luzRelativa = luzPixel / luzSerie[idx];
            if (luzRelativa <= 1f)
            {
                rgba[i] = Byte(er[idx] * luzRelativa);
                rgba[i + 1] = Byte(eg[idx] * luzRelativa);
                rgba[i + 2] = Byte(eb[idx] * luzRelativa);
            }
            else
            {
                // Above stock, the pixel blends toward white and reaches it when its light is 1.
                // Stock 0.5 and pixel 0.75 give (1.5 - 1) / (2 - 1) = 0.5, halfway. The 0.001
                // floor guards a stock colour near white.
                float aclarado = Math.Clamp((luzRelativa - 1f) / Math.Max((1f / luzSerie[idx]) - 1f, 0.001f), 0f, 1f);
                rgba[i] = Byte(er[idx] + ((1f - er[idx]) * aclarado));
                rgba[i + 1] = Byte(eg[idx] + ((1f - eg[idx]) * aclarado));
                rgba[i + 2] = Byte(eb[idx] + ((1f - eb[idx]) * aclarado));
            }
        }
    }

    private static float Luz(float r, float g, float b) => (0.2126f * r) + (0.7152f * g) + (0.0722f * b);

    /// <summary>
    /// Rounded to the nearest step and clamped, so values outside 0..1 saturate instead of
    /// wrapping.
    /// </summary>
    private static byte Byte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
}

using MelviVia.Reglas.Arte;

namespace MelviVia.Cliente.Arte;

/// <summary>Resolución pura desde el contrato y su mascara canonica.
/// Un RGB exacto de cualquiera de las siete series legacy conserva su espejo
/// por inicializador; cada pieza cambiada lo sustituye de forma independiente.</summary>
public static class ColoresTenido
{
    public static int[] Elegidos(IReadOnlyList<int> serie, AparienciaPersonaje apariencia)
        => serie.Select((color, i) => apariencia.ColorDe(i) ?? color).ToArray();

    public static bool CambiaAlgo(IReadOnlyList<int> serie, AparienciaPersonaje apariencia)
        => apariencia.Piezas.Any(p => p.Pieza < serie.Count && (p.Rgb & 0x00FFFFFF) != (serie[p.Pieza] & 0x00FFFFFF));

    public static byte[] Mascara(ReadOnlySpan<byte> rgba)
    {
        var salida = new byte[rgba.Length / 4];
        for (var i = 0; i < salida.Length; i++)
            salida[i] = rgba[i * 4 + 3] >= 128 ? rgba[i * 4] : (byte)0;
        return salida;
    }
}

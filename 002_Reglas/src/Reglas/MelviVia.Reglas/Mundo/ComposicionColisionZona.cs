namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Composición pura de las cuadrículas de colisión de una zona: sella un
/// encaje en su hueco. No toca disco ni motor; sólo datos.
/// </summary>
public static class ComposicionColisionZona
{
    /// <param name="encaje">'#' bloquea; lo demás se ignora.</param>
    public static string[] EsculpirEncaje(
        string[] filas,
        int huecoI,
        int huecoJ,
        int baldosasDeAncho,
        int baldosasDeAlto,
        IReadOnlyList<string> encaje)
    {
        ArgumentNullException.ThrowIfNull(filas);
        ArgumentNullException.ThrowIfNull(encaje);
        if (baldosasDeAncho < 1 || baldosasDeAlto < 1)
        {
            throw new ArgumentException("El encaje debe medir al menos una baldosa.", nameof(encaje));
        }

        char[][] matriz = filas.Select(static fila => fila.ToCharArray()).ToArray();
        foreach (int f in Enumerable.Range(huecoJ, baldosasDeAlto).Where(j => j >= 0 && j < matriz.Length))
        {
            for (int i = huecoI; i < huecoI + baldosasDeAncho; i++)
            {
                if (i < 0 || i >= matriz[f].Length)
                {
                    continue;
                }

                int k = ((i - huecoI) * baldosasDeAlto) + (f - huecoJ);
                if (k < encaje.Count && encaje[k].Length >= 16 && encaje[k][15] == '#')
                {
                    matriz[f][i] = '5';
                }
            }
        }

        return matriz.Select(static fila => new string(fila)).ToArray();
    }
}

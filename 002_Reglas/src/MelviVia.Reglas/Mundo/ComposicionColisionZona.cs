using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Composición pura de las cuadrículas de colisión de una zona: sella un
/// encaje en su hueco. No toca disco ni motor; sólo datos.
/// </summary>
public static class ComposicionColisionZona
{
    /// <summary>
    /// Envuelve en la colisión las piezas que el autor dispone en las capas
    /// visuales: cada casilla de la huella bloqueada de una pieza colocada pasa a
    /// bloqueada si aún no lo estaba. Sin catálogo no hay huellas que leer y las
    /// filas vuelven como llegaron.
    /// </summary>
    public static string[] Componer(string[] filas, JsonElement visual, CatalogoPiezasVisuales? catalogo)
    {
        ArgumentNullException.ThrowIfNull(filas);
        char[][] matriz = filas.Select(static fila => fila.ToCharArray()).ToArray();
        // The filled cells come back unchanged without a catalog, with the Vacio instance (a
        // reference check), or when visual is not an object with "capas".
        if (catalogo is not null && !ReferenceEquals(catalogo, CatalogoPiezasVisuales.Vacio)
            && visual.ValueKind == JsonValueKind.Object && visual.TryGetProperty("capas", out JsonElement capas))
        {
            // Layers without "elementos" are skipped.
            foreach (JsonElement elemento in capas.EnumerateArray()
                .Where(static capa => capa.TryGetProperty("elementos", out _))
                .SelectMany(static capa => capa.GetProperty("elementos").EnumerateArray()))
            {
                // A reference the catalog cannot resolve throws, and the whole composition fails.
                PiezaVisualCatalogo pieza = catalogo.Resolver(elemento.GetProperty("pieza").GetString()!);
                int rotacion = elemento.TryGetProperty("rotacionCuartos", out JsonElement r) ? r.GetInt32() : 0;
                GeometriaPiezaVisual geometria = GeometriaPiezaVisualResolver.Resolver(pieza, rotacion);
                // The base is the placed point minus the rule-cell anchor of the rotated geometry.
                // Floor keeps negatives right: x 2.5 with anchor 0.5 gives base 2, and -0.5 gives
                // -1.
                float baseX = elemento.GetProperty("x").GetSingle() - geometria.AnclaCeldaReglaX;
                float baseY = elemento.GetProperty("y").GetSingle() - geometria.AnclaCeldaReglaY;
                foreach ((int dx, int dy) in geometria.HuellaBloqueada)
                {
                    int x = (int)MathF.Floor(baseX) + dx, y = (int)MathF.Floor(baseY) + dy;
                    // Footprint cells outside the grid are dropped silently. The width is checked
                    // per row, so ragged rows are tolerated.
                    if (y >= 0 && y < matriz.Length && x >= 0 && x < matriz[y].Length
                        && MapaZona.Terreno(matriz[y][x]) != MapaZona.Bloqueado)
                    {
                        matriz[y][x] = MapaZona.Bloqueado;
                    }
                }
            }
        }

        return matriz.Select(static fila => new string(fila)).ToArray();
    }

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
        // Rows outside the grid are skipped. Columns are bounds-checked one by one below.
        foreach (int f in Enumerable.Range(huecoJ, baldosasDeAlto).Where(j => j >= 0 && j < matriz.Length))
        {
            for (int i = huecoI; i < huecoI + baldosasDeAncho; i++)
            {
                if (i < 0 || i >= matriz[f].Length)
                {
                    continue;
                }

                // encaje is column-major. With 3 tiles of height, cell (huecoI+1, huecoJ+2) reads
                // k = 1*3+2 = 5.
                int k = ((i - huecoI) * baldosasDeAlto) + (f - huecoJ);
                // Only the character at index 15 counts. Missing or shorter entries leave the cell
                // alone.
                if (k < encaje.Count && encaje[k].Length >= 16 && encaje[k][15] == '#')
                {
                    matriz[f][i] = '5';
                }
            }
        }

        return matriz.Select(static fila => new string(fila)).ToArray();
    }
}

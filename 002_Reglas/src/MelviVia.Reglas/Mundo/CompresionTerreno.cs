/*
 * Compresses terrain cells into a palette of distinct values plus horizontal runs. Each value gets
 * an index in order of first appearance, cells are sorted by row and then column, and adjacent
 * equal cells on a row are merged into one run.
 */
namespace MelviVia.Reglas.Mundo;

/// <summary>Compresión de celdas de terreno en una paleta de valores y tramos horizontales.</summary>
internal static class CompresionTerreno
{
    internal static (IReadOnlyList<T> Paleta, IReadOnlyList<TramoTerrenoAutor> Tramos) Comprimir<T>(
        IEnumerable<(T Valor, int X, int Y)> celdas)
    {
        List<T> paleta = [];
        // Maps each value to its palette position so that repeated values reuse their first index.
        Dictionary<T, int> indices = [];
        (int Indice, int X, int Y)[] ordenadas = celdas.Select(c =>
        {
            if (!indices.TryGetValue(c.Valor, out int indice))
            {
                indices[c.Valor] = indice = paleta.Count;
                paleta.Add(c.Valor);
            }
            return (Indice: indice, c.X, c.Y);
        }).OrderBy(c => c.Y).ThenBy(c => c.X).ToArray();
        List<TramoTerrenoAutor> tramos = [];
        for (int inicio = 0; inicio < ordenadas.Length;)
        {
            var actual = ordenadas[inicio];
            int longitud = 1;
            // A run grows only while the next cell has the same index, the same row and exactly
            // the next column. For example, (A,0,0), (A,1,0), (B,2,0) give the palette [A,B] and
            // the runs (0,0,0,2) and (1,2,0,1). A duplicated coordinate breaks a run.
            while (inicio + longitud < ordenadas.Length &&
                   ordenadas[inicio + longitud].Indice == actual.Indice &&
                   ordenadas[inicio + longitud].Y == actual.Y &&
                   ordenadas[inicio + longitud].X == actual.X + longitud)
            {
                longitud++;
            }
            tramos.Add(new(actual.Indice, actual.X, actual.Y, longitud));
            inicio += longitud;
        }
        return (paleta, tramos);
    }
}

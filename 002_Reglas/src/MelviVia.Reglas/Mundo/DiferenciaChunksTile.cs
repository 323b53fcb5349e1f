namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Lo que cambia en los chunks presentes de un paso al otro: los que hay que
/// armar, los que dejan de estar y los que siguen.
/// </summary>
public sealed record DiferenciaChunksTile(
    IReadOnlyList<CoordenadaChunk> Agregar,
    IReadOnlyList<CoordenadaChunk> Quitar,
    IReadOnlyList<CoordenadaChunk> Conservar)
{
    public IReadOnlyList<CoordenadaChunk> Agregar { get; init; } = Agregar;
    public IReadOnlyList<CoordenadaChunk> Quitar { get; init; } = Quitar;
    public IReadOnlyList<CoordenadaChunk> Conservar { get; init; } = Conservar;

    /// <summary>
    /// Diferencia entre lo presente y lo deseado, en orden determinista: por
    /// piso, luego fila y columna.
    /// </summary>
    public static DiferenciaChunksTile Calcular(
        IReadOnlySet<CoordenadaChunk> actual,
        IReadOnlySet<CoordenadaChunk> deseado)
    {
        ArgumentNullException.ThrowIfNull(actual);
        ArgumentNullException.ThrowIfNull(deseado);

        // Each list is sorted, so the result never depends on how either set enumerates. A chunk
        // in both sets goes only to Conservar; empty sets give empty lists.
        return new(
            Ordenar(deseado.Where(c => !actual.Contains(c))),
            Ordenar(actual.Where(c => !deseado.Contains(c))),
            Ordenar(deseado.Where(actual.Contains)));
    }

    /// <summary>
    /// ToArray keeps a sorted copy, so later changes to either set don't reach these lists.
    /// </summary>
    private static IReadOnlyList<CoordenadaChunk> Ordenar(IEnumerable<CoordenadaChunk> chunks) =>
        chunks.OrderBy(c => c.Piso).ThenBy(c => c.Y).ThenBy(c => c.X).ToArray();
}

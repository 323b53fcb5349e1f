using System.Collections.Frozen;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Proyección del terreno y de los props de <b>un</b> chunk: la decisión de
/// cada casilla del chunk y los índices de terreno y de props que consumió.
/// </summary>
public sealed record ProyeccionTileChunk(
    CoordenadaChunk Chunk,
    IReadOnlyList<CeldaTileProyectada> Celdas,
    IReadOnlySet<(int X, int Y)> TerrenoConsumido,
    IReadOnlySet<int> IndicesPropsConsumidos,
    IReadOnlySet<int> IndicesPropsLibres)
{
    public CoordenadaChunk Chunk { get; init; } = Chunk;

    public IReadOnlyList<CeldaTileProyectada> Celdas
    {
        get => _celdas;
        // The init setters copy again, so a with-expression can't hand in a caller's mutable list
        // either.
        init => _celdas = Array.AsReadOnly(value.ToArray());
    }

    public IReadOnlySet<(int X, int Y)> TerrenoConsumido
    {
        get => _terreno;
        // A null argument throws here. Duplicate entries collapse, and the frozen set can't be
        // changed through this property.
        init => _terreno = value.ToFrozenSet();
    }

    /// <summary>
    /// Índices de los props del chunk que consumió la proyección.
    /// </summary>
    public IReadOnlySet<int> IndicesPropsConsumidos
    {
        get => _consumidos;
        init => _consumidos = value.ToFrozenSet();
    }

    /// <summary>
    /// Índices de los props del chunk que quedaron libres.
    /// </summary>
    public IReadOnlySet<int> IndicesPropsLibres
    {
        get => _libres;
        init => _libres = value.ToFrozenSet();
    }

    // Los listados se guardan copiados y congelados: quien los pasó no puede
    // cambiarlos después.
    private readonly IReadOnlyList<CeldaTileProyectada> _celdas = Array.AsReadOnly(Celdas.ToArray());
    private readonly IReadOnlySet<(int X, int Y)> _terreno = TerrenoConsumido.ToFrozenSet();
    private readonly IReadOnlySet<int> _consumidos = IndicesPropsConsumidos.ToFrozenSet();
    private readonly IReadOnlySet<int> _libres = IndicesPropsLibres.ToFrozenSet();
}

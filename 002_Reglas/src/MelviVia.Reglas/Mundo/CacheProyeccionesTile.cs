/*
 * Keeps each chunk's tile projection for as long as the chunk's plan object stays the same, and
 * republishes the desired set only when that set or the aggregate plan changes. Sincronizar first
 * empties the cache if the map, catalog or atlas is a different reference. It returns the previous
 * publication untouched when nothing moved. Otherwise it reprojects only the chunks whose plan
 * reference changed, rebases their prop indices onto the aggregate plan, drops entries no longer
 * desired, and recomputes the consumed terrain and props.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Guarda la proyección de cada chunk mientras su plano no cambie y publica el conjunto
/// de los chunks deseados sin volver a proyectarlos en cada presentación.
/// </summary>
public sealed class CacheProyeccionesTile
{
    /// <summary>
    /// Holds the plan each projection was built from, so a changed plan reference is enough to
    /// force a rebuild; after each full sync it keeps only desired chunks.
    /// </summary>
    private readonly Dictionary<CoordenadaChunk, Entrada> _entradas = [];
    private IReadOnlyDictionary<CoordenadaChunk, ProyeccionTileChunk> _publicadas =
        FrozenDictionary<CoordenadaChunk, ProyeccionTileChunk>.Empty;
    private MapaZona? _mapa;
    private PlanoVisualZona? _plano;
    private CatalogoPiezasVisuales? _catalogo;
    private MelviVia.Reglas.Arte.ManifiestoAtlasTile? _atlas;

    public FrozenSet<(int X, int Y)> TerrenoConsumido { get; private set; } = FrozenSet<(int, int)>.Empty;
    public FrozenSet<int> PropsConsumidos { get; private set; } = FrozenSet<int>.Empty;
    /// <summary>
    /// Limpiar does not reset this counter, so it keeps counting builds across resets.
    /// </summary>
    public long ProyeccionesConstruidas { get; private set; }

    public IReadOnlyDictionary<CoordenadaChunk, ProyeccionTileChunk> Sincronizar(
        MapaZona mapa,
        CatalogoPiezasVisuales catalogo,
        MelviVia.Reglas.Arte.ManifiestoAtlasTile atlas,
        IReadOnlySet<CoordenadaChunk> deseados)
    {
        // The comparison is by reference, so an equal but distinct map, catalog or atlas object
        // still empties the whole cache.
        if (!ReferenceEquals(_mapa, mapa) || !ReferenceEquals(_catalogo, catalogo) || !ReferenceEquals(_atlas, atlas))
        {
            Limpiar();
            _mapa = mapa;
            _catalogo = catalogo;
            _atlas = atlas;
        }

        var plano = mapa.Visual;
        // Equal counts plus every desired key being published means the two sets are equal; for
        // example, desired {A,B} against published {A,B} returns at once without touching any
        // entry.
        if (ReferenceEquals(_plano, plano) && deseados.Count == _publicadas.Count &&
            deseados.All(_publicadas.ContainsKey))
        {
            return _publicadas;
        }

        var nuevas = new Dictionary<CoordenadaChunk, ProyeccionTileChunk>(deseados.Count);
        foreach (var chunk in deseados)
        {
            var fuente = mapa.PlanoDelChunk(chunk);
            if (!_entradas.TryGetValue(chunk, out var entrada) || !ReferenceEquals(entrada.Fuente, fuente))
            {
                entrada = new Entrada(fuente, ProyectorTileHibrido.Proyectar(fuente, catalogo, atlas, chunk));
                _entradas[chunk] = entrada;
                ProyeccionesConstruidas++;
            }
            // Los índices de props de la proyección del chunk se traducen a los del plano
            // agregado vigente.
            nuevas.Add(chunk, Rebasar(entrada, plano, chunk));
        }
        // Keys are copied to an array first because removing from the dictionary while enumerating
        // its keys would throw.
        foreach (var borrada in _entradas.Keys.ToArray())
            if (!deseados.Contains(borrada)) _entradas.Remove(borrada);
        TerrenoConsumido = nuevas.Values.SelectMany(p => p.TerrenoConsumido).ToFrozenSet();
        PropsConsumidos = nuevas.Values.SelectMany(p => p.IndicesPropsConsumidos).ToFrozenSet();
        _publicadas = new ReadOnlyDictionary<CoordenadaChunk, ProyeccionTileChunk>(nuevas);
        // The aggregate plan is stored only after publishing, so the next fast path compares
        // against the plan these projections were rebased on.
        _plano = plano;
        return _publicadas;
    }

    private static ProyeccionTileChunk Rebasar(Entrada entrada, PlanoVisualZona plano, CoordenadaChunk chunk)
    {
        if (ReferenceEquals(entrada.Fuente, plano)) return entrada.Local;
        var antes = entrada.Fuente.IndicesPropsDelChunk(chunk.X, chunk.Y);
        var ahora = plano.IndicesPropsDelChunk(chunk.X, chunk.Y);
        // A count mismatch throws before anything is published, leaving the previous publication
        // in place.
        if (antes.Count != ahora.Count)
            throw new InvalidDataException("El plano agregado y el chunk discrepan en sus piezas.");
        // Mismos índices en el mismo orden: la proyección guardada sirve tal cual.
        if (antes.SequenceEqual(ahora)) return entrada.Local;
        // Maps indices by position: antes [4,7] and ahora [10,12] turn 4 into 10 and 7 into 12 in
        // both the consumed and the free sets.
        var indices = new Dictionary<int, int>(antes.Count);
        for (var i = 0; i < antes.Count; i++) indices.Add(antes[i], ahora[i]);
        return entrada.Local with
        {
            IndicesPropsConsumidos = entrada.Local.IndicesPropsConsumidos.Select(i => indices[i]).ToFrozenSet(),
            IndicesPropsLibres = entrada.Local.IndicesPropsLibres.Select(i => indices[i]).ToFrozenSet(),
        };
    }

    public void Limpiar()
    {
        _entradas.Clear();
        _mapa = null;
        _plano = null;
        _catalogo = null;
        _atlas = null;
        _publicadas = FrozenDictionary<CoordenadaChunk, ProyeccionTileChunk>.Empty;
        TerrenoConsumido = FrozenSet<(int, int)>.Empty;
        PropsConsumidos = FrozenSet<int>.Empty;
    }

    private sealed record Entrada(PlanoVisualZona Fuente, ProyeccionTileChunk Local);
}

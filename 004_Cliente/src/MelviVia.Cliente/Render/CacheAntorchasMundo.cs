using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Antorchas de un mapa, materializadas una sola vez por hornada: el
/// mapa publica su lista inmutable en cada recorrido, así que una
/// identidad estable en <see cref="MapaZona.Antorchas"/> prueba que el
/// conjunto no cambió y el fotograma suelto se come la misma lista
/// hecha arreglo. Una hornada nueva del mapa la cambia, la próxima
/// lectura re-materializa y el resto de los fotogramas repite el
/// arreglo.
/// </summary>
public sealed class CacheAntorchasMundo
{
    private MapaZona? _mapa;
    private IReadOnlyList<(int X, int Y)>? _fuente;
    private (int X, int Y)[] _antorchas = [];

    /// <summary>
    /// Veces que las antorchas se re-materializaron del mapa.
    /// </summary>
    public int Recorridos { get; private set; }

    public (int X, int Y)[] De(MapaZona mapa)
    {
        ArgumentNullException.ThrowIfNull(mapa);

        var antorchas = mapa.Antorchas;
        // Both identities must match: a different map never reuses this array, and the same map
        // forces a rebuild as soon as it publishes a new list.
        if (ReferenceEquals(_mapa, mapa) && ReferenceEquals(_fuente, antorchas))
        {
            return _antorchas;
        }

        // Callers receive this cached array itself, so writing into it changes what later frames
        // get until the next rebuild.
        _antorchas = antorchas.ToArray();
        _mapa = mapa;
        _fuente = antorchas;
        Recorridos++;
        return _antorchas;
    }
}

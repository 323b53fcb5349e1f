using System.Collections.Frozen;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Reutiliza el resolutor de vecindad del terreno mientras el mapa, el plano visual y el
/// conjunto de teseladas publicado sean las mismas referencias; cualquier cambio lo reconstruye.
/// </summary>
public sealed class CacheVecindadTerreno
{
    private MapaZona? _mapa;
    private PlanoVisualZona? _plano;
    private FrozenSet<(int X, int Y)>? _teseladas;
    private ResolutorVecindadTerreno? _resolutor;

    public ResolutorVecindadTerreno Obtener(
        MapaZona mapa,
        PlanoVisualZona plano,
        FrozenSet<(int X, int Y)> teseladas)
    {
        ArgumentNullException.ThrowIfNull(teseladas);
        // A hit needs the very same three references. Equal content in new instances still
        // rebuilds the resolver.
        if (_resolutor is not null && ReferenceEquals(_mapa, mapa) &&
            ReferenceEquals(_plano, plano) && ReferenceEquals(_teseladas, teseladas))
        {
            return _resolutor;
        }
        // The resolver is built before the fields are assigned, so if Desde throws, the previous
        // cache stays intact.
        var resolutor = ResolutorVecindadTerreno.Desde(mapa, plano, teseladas);
        _mapa = mapa;
        _plano = plano;
        _teseladas = teseladas;
        return _resolutor = resolutor;
    }
}

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Opacidad de los tejados: el tejado que cubre al jugador se funde hacia
/// transparente y vuelve a opaco cuando sale de el.
/// </summary>
public sealed class VisibilidadTejados
{
    public const float MsFundido = 180f;
    private readonly Dictionary<TejadoVisual, float> _opacidad = new();
    private IReadOnlyList<TejadoVisual> _tejados = Array.Empty<TejadoVisual>();
    private ulong? _ultimoMs;

    /// <summary>Avanza el fundido de cada tejado hacia su destino.</summary>
    public void Avanzar(IReadOnlyList<TejadoVisual> tejados, (int X, int Y)? jugador, ulong ahoraMs)
    {
        ArgumentNullException.ThrowIfNull(tejados);
        // The first call, or a clock that has not advanced, gives a zero step, so no fade happens
        // that frame.
        float deltaMs = _ultimoMs is { } ultimo && ahoraMs > ultimo ? ahoraMs - ultimo : 0f;
        _ultimoMs = ahoraMs;
        _tejados = tejados;
        foreach (var tejado in tejados)
        {
            float destino = jugador is { } c && tejado.Contiene(c.X, c.Y) ? 0f : 1f;
            // A roof seen for the first time starts at its target with no fade.
            if (!_opacidad.TryGetValue(tejado, out float actual))
                _opacidad[tejado] = destino;
            else
                _opacidad[tejado] = destino < actual
                    ? MathF.Max(destino, actual - deltaMs / MsFundido)
                    : MathF.Min(destino, actual + deltaMs / MsFundido);
        }
        // Entries are pruned only past twice the current count plus 16, so the set is not rebuilt
        // every frame.
        if (_opacidad.Count > tejados.Count * 2 + 16)
        {
            var vigentes = tejados.ToHashSet();
            foreach (var obsoleto in _opacidad.Keys.Where(t => !vigentes.Contains(t)).ToArray())
                _opacidad.Remove(obsoleto);
        }
    }

    /// <summary>
    /// Se funde por el tejado mas transparente que lo cubra.
    /// </summary>
    public float OpacidadDe(PropVisual prop)
    {
        ArgumentNullException.ThrowIfNull(prop);
        if (!prop.Tejado) return 1f;
        float opacidad = 1f;
        foreach (var tejado in _tejados)
            if (tejado.Cubre(prop) && _opacidad.TryGetValue(tejado, out float visible))
                opacidad = MathF.Min(opacidad, visible);
        return opacidad;
    }

    /// <summary>Casilla de una posicion fraccionaria, redondeando cada coordenada.</summary>
    public static (int X, int Y) CasillaDe(float x, float y) => ((int)MathF.Round(x), (int)MathF.Round(y));
}

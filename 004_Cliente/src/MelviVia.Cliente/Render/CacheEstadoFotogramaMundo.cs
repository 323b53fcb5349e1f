using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Último estado calculado por fotograma. Cualquier lectura posterior
/// del mismo fotograma reutiliza la referencia sin volver a recorrer
/// rejilla, plano ni vecindad, hasta que se invalide.
/// </summary>
public sealed class CacheEstadoFotogramaMundo
{
    internal EstadoFotogramaMundo? _ultimo;

    public int Reconstrucciones { get; private set; }

    public EstadoFotogramaMundo? De(ulong fotograma)
    {
        var ultimo = _ultimo;
        return ultimo is not null && ultimo.Fotograma == fotograma
            ? ultimo
            : null;
    }

    public EstadoFotogramaMundo Obtener(
        ulong fotograma,
        Func<ulong, EstadoFotogramaMundo> construir)
    {
        ArgumentNullException.ThrowIfNull(construir);

        if (De(fotograma) is { } memoizado)
        {
            return memoizado;
        }

        var estado = construir(fotograma)
            ?? throw new InvalidOperationException(
                "El constructor del estado de fotograma devolvió null.");
        // A snapshot for another frame would make the next request for this frame miss and rebuild
        // again, so the faulty builder fails here instead.
        if (estado.Fotograma != fotograma)
        {
            throw new InvalidOperationException(
                $"Se pidió el fotograma {fotograma} y el snapshot dice ser el {estado.Fotograma}.");
        }

        _ultimo = estado;
        // Counts real builds only, since hits return earlier through De.
        Reconstrucciones++;
        return estado;
    }

    public void Invalidar()
    {
        // Only one frame is held, so this drops everything. Reconstrucciones is kept.
        _ultimo = null;
    }
}

namespace MelviVia.Cliente.Audio;

/// <summary>
/// Aplica el intervalo mínimo de <see cref="PoliticaSonidos.IntervaloMinimoMs"/>:
/// descarta un disparo que llega demasiado pronto tras el anterior del mismo efecto.
/// El reloj lo aporta quien llama, en milisegundos.
/// </summary>
public sealed class LimitadorSonidos
{
    private readonly Dictionary<SonidoJuego, ulong> _ultimo = [];

    /// <summary>Indica si el sonido puede dispararse ahora; en ese caso recuerda el instante.</summary>
    public bool Admitir(SonidoJuego sonido, ulong ahoraMs)
    {
        // If the clock goes backwards, the check is skipped, avoiding ulong wraparound, and the
        // sound is admitted.
        if (_ultimo.TryGetValue(sonido, out ulong anterior) &&
            ahoraMs >= anterior &&
            ahoraMs - anterior < PoliticaSonidos.IntervaloMinimoMs(sonido))
        {
            return false;
        }

        // Only admitted sounds restart the interval; rejected ones never extend it.
        _ultimo[sonido] = ahoraMs;
        return true;
    }
}

using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Molde del ciclo de un fotograma del cliente: en el instante del
/// reloj, caducar y andar —en ese orden— y después capturar el estado.
/// </summary>
public static class CicloFotogramaMundo
{
    public static T Componer<T>(
        ulong ahoraMs,
        Action<ulong> caducar,
        Func<ulong, T> capturar)
    {
        // The no-op step keeps the same order as the four-argument form, with nothing walked
        // between expiring and capturing.
        return Componer(ahoraMs, caducar, static _ => { }, capturar);
    }

    /// <summary>
    /// La misma forma con el paso del andar entre medias, de modo que
    /// la captura no vuelva a sumar el andar del mismo instante.
    /// </summary>
    public static T Componer<T>(
        ulong ahoraMs,
        Action<ulong> caducar,
        Action<ulong> andar,
        Func<ulong, T> capturar)
    {
        ArgumentNullException.ThrowIfNull(caducar);
        ArgumentNullException.ThrowIfNull(andar);
        ArgumentNullException.ThrowIfNull(capturar);

        // The order is fixed: expire, walk, then capture. All three get the same ahoraMs, so the
        // capture sees both steps at one instant.
        caducar(ahoraMs);
        andar(ahoraMs);
        return capturar(ahoraMs);
    }
}

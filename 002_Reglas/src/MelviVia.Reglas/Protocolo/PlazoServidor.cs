using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Ventanas autoritativas de un resultado o consecuencia ordenado por el
/// servidor: el reloj donde apareció el resultado y, por separado, el reloj
/// donde vence su permiso de consumo.
/// </summary>
public readonly record struct PlazoServidor(
    long MuestraMs,
    long VenceMs)
{
    /// <summary>
    /// The wire holds the absolute expiry, not the duration. The checked sum throws on overflow
    /// instead of writing a wrapped, earlier expiry.
    /// </summary>
    public static void Escribir(EscritorBinario mensaje, long muestraMs, long duracionMs)
    {
        if (muestraMs < 0 || duracionMs < 0) throw new ArgumentOutOfRangeException(nameof(muestraMs));
        mensaje.EscribirInt64(muestraMs);
        mensaje.EscribirInt64(checked(muestraMs + duracionMs));
    }

    /// <summary>
    /// The caller must pass the same duration the writer used. Any other expiry is rejected.
    /// </summary>
    public static PlazoServidor Leer(ref LectorBinario lector, long duracionMs)
    {
        // Arguments evaluate left to right, so the sample is read before the expiry, matching the
        // write order.
        var plazo = new PlazoServidor(lector.LeerInt64(), lector.LeerInt64());
        if (plazo.MuestraMs < 0
            || plazo.VenceMs < plazo.MuestraMs
            || plazo.VenceMs - plazo.MuestraMs != duracionMs)
        {
            throw new ProtocoloMalFormadoException("Plazo autoritativo incoherente.");
        }
        return plazo;
    }
}

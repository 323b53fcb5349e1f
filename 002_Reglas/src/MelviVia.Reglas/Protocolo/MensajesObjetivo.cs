/*
 * Carries the server's reply to an attempt to change target. Confirmar writes the requested id,
 * the confirmed id and a permitted flag as two 64-bit integers and one byte, and Leer reads them
 * back in that same order.
 */
namespace MelviVia.Reglas.Protocolo;


public readonly record struct ConfirmacionObjetivo(long? Solicitado, long? Confirmado, bool Permitido);

/// <summary>Respuesta única del servidor a cada intento de cambiar de objetivo.</summary>
public static class MensajesObjetivo
{
    public static EscritorBinario Confirmar(ConfirmacionObjetivo resultado)
    {
        var m = new EscritorBinario(TipoMensaje.ObjetivoConfirmado, 64);
        // A null id goes out as 0, and Leer turns 0 back into null.
        m.EscribirInt64(resultado.Solicitado ?? 0);
        m.EscribirInt64(resultado.Confirmado ?? 0);
        m.EscribirByte(resultado.Permitido ? (byte)1 : (byte)0);
        return m;
    }

    public static ConfirmacionObjetivo Leer(ref LectorBinario lector)
    {
        long solicitado = lector.LeerInt64();
        long confirmado = lector.LeerInt64();
        return new ConfirmacionObjetivo(
            solicitado == 0 ? null : solicitado,
            confirmado == 0 ? null : confirmado,
            lector.LeerBooleano("objetivo permitido"));
    }
}

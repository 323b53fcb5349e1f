/*
 * Receives one complete binary WebSocket message of bounded size. RecibirAsync reads the first
 * fragment into a pooled buffer and, if it ends the message, returns a copy; otherwise it appends
 * fragments to a growing writer. Validar checks each fragment's type and the running total before
 * it is written. A close frame first yields null; a close mid-message throws.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Lectura acotada del protocolo binario sobre WebSocket.</summary>
public static class ReceptorMensajeWebSocket
{
    /// <summary>Límite duro de un mensaje completo (32 MiB).</summary>
    public const int LimitePredeterminado = 32 * 1024 * 1024;

    /// <summary>
    /// Recibe un mensaje completo usando un buffer pooled temporal y acota el
    /// acumulado antes de crear el arreglo final en memoria gestionada.
    /// </summary>
    /// <returns>
    /// El mensaje completo, o <see langword="null"/> si el par cerró la conexión.
    /// </returns>
    public static async Task<byte[]?> RecibirAsync(
        WebSocket socket,
        int limiteBytes = LimitePredeterminado,
        CancellationToken ct = default)
    {
        // A zero or negative limit is rejected before any buffer is rented.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limiteBytes);
        var fragmento = ArrayPool<byte>.Shared.Rent(Math.Min(128 * 1024, limiteBytes));
        try
        {
            var resultado = await socket.ReceiveAsync(fragmento.AsMemory(), ct);
            if (resultado.MessageType == WebSocketMessageType.Close) return null;

            // The first fragment is checked with nothing accumulated yet.
            Validar(resultado.MessageType, resultado.Count, acumulados: 0, limiteBytes);
            if (resultado.EndOfMessage)
            {
                // Only Count bytes are copied out, because the rented array goes back to the pool.
                return fragmento.AsSpan(0, resultado.Count).ToArray();
            }

            // Example: a 100-byte first fragment gives capacity 256, unless the limit is below
            // that, e.g. 200.
            var capacidadInicial = Math.Min(limiteBytes, Math.Max(256, resultado.Count));
            var mensaje = new ArrayBufferWriter<byte>(capacidadInicial);
            mensaje.Write(fragmento.AsSpan(0, resultado.Count));

            do
            {
                resultado = await socket.ReceiveAsync(fragmento.AsMemory(), ct);
                if (resultado.MessageType == WebSocketMessageType.Close)
                {
                    throw new InvalidDataException("El WebSocket se cerró en medio de un mensaje.");
                }
                // Checking before writing keeps the writer's total within the limit.
                Validar(resultado.MessageType, resultado.Count, mensaje.WrittenCount, limiteBytes);
                mensaje.Write(fragmento.AsSpan(0, resultado.Count));
            } while (!resultado.EndOfMessage);

            return mensaje.WrittenMemory.ToArray();
        }
        finally
        {
            // Runs on every exit, including the null return and thrown exceptions.
            ArrayPool<byte>.Shared.Return(fragmento);
        }
    }

    private static void Validar(
        WebSocketMessageType tipo,
        int recibidos,
        int acumulados,
        int limiteBytes)
    {
        if (tipo != WebSocketMessageType.Binary)
        {
            throw new InvalidDataException("El protocolo del juego sólo admite mensajes WebSocket binarios.");
        }
        // Written as a subtraction so the sum cannot overflow int; e.g. limit 1000, 900
        // accumulated, 150 received: 150 > 100 throws.
        if (recibidos > limiteBytes - acumulados)
        {
            throw new InvalidDataException($"El mensaje WebSocket supera el límite de {limiteBytes} bytes.");
        }
    }
}

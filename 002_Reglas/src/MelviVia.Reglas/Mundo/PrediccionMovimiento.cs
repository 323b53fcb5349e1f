/*
 * Numbers each locally predicted move with a rising sequence. IntentarEnviar consumes a number
 * only once the send callback succeeds. Corregir applies a server confirmation: it drops
 * acknowledged moves and replays the rest onto the authoritative position. Reiniciar discards
 * pending moves and treats every sent move as confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Cola pura de movimientos locales enviados pero todavía no confirmados por el servidor.
/// </summary>
public sealed class PrediccionMovimiento {
    private readonly Queue<(long Secuencia, Direccion Direccion)> _pendientes = new();
    private long _enviada;
    private long _confirmada;

    public long Siguiente => _enviada + 1;
    public bool PuedeEnviar => _pendientes.Count < 128;
    public bool YaConfirmada(long secuencia) => secuencia <= _confirmada;

    public Direccion? OrientacionPendiente => _pendientes.Count == 0 ? null : _pendientes.Last().Direccion;

    public bool IntentarEnviar(Direccion direccion, Func<long, bool> enviar) {
        // A failed send leaves Siguiente unchanged, so the number is reused on the next try.
        if (!PuedeEnviar || !enviar(Siguiente)) return false;
        Registrar(direccion);
        return true;
    }

    public void Registrar(Direccion direccion) => _pendientes.Enqueue((++_enviada, direccion));

    public Posicion Corregir(long secuencia, Posicion autoritativa, Posicion actual) {
        // Stale or duplicate confirmations keep the current predicted position.
        if (YaConfirmada(secuencia)) return actual;
        if (secuencia > _enviada) throw new InvalidOperationException("Confirmacion de movimiento no enviado.");

        _confirmada = secuencia;
        while (_pendientes.TryPeek(out var pendiente) && pendiente.Secuencia <= secuencia) _pendientes.Dequeue();
        // Authoritative (5,5) with Este and Sur still pending yields (6,6).
        foreach (var (_, direccion) in _pendientes) autoritativa = autoritativa.Desplazar(direccion);
        return autoritativa;
    }

    public void Reiniciar() {
        _pendientes.Clear();
        // Late confirmations for discarded moves then count as already confirmed and are ignored.
        _confirmada = _enviada;
    }
}

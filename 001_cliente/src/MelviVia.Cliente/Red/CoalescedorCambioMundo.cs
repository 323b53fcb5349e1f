using System;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La deduplicación del cambio de mundo en lote: dentro de un lote abierto las peticiones de
/// repintado se acumulan y se resuelven en un solo repintado al cerrarlo.
/// </summary>
internal sealed class CoalescedorCambioMundo
{
    private bool _enLote;
    private bool _pendiente;

    internal void ComenzarLote()
    {
        // Nesting is rejected, and the throw leaves the outer batch open.
        if (_enLote)
        {
            throw new InvalidOperationException("No se puede comenzar un lote de cambios dentro de otro.");
        }

        _enLote = true;
        _pendiente = false;
    }

    /// <summary>
    /// Pide el repintado: <c>true</c> si hay que hacerlo AHORA, <c>false</c> si se acumula
    /// para cuando se cierre el lote abierto.
    /// </summary>
    internal bool Marcar()
    {
        // Outside a batch no state changes and the caller repaints right away.
        if (!_enLote)
        {
            return true;
        }

        _pendiente = true;
        return false;
    }

    /// <summary>
    /// Cierra el lote; <c>true</c> si hubo peticiones dentro de él y, por tanto, toca repintar
    /// una sola vez.
    /// </summary>
    internal bool FinalizarLote()
    {
        if (!_enLote)
        {
            throw new InvalidOperationException("No hay un lote de cambios de mundo en curso.");
        }

        // Both flags clear here, so any number of requests in one batch yields a single true.
        _enLote = false;
        var hubo = _pendiente;
        _pendiente = false;
        return hubo;
    }
}

/*
 * Throttles market book queries to one in flight at a time. Callers pass each selection to Elegir,
 * each arriving filter to Recibir and frame time to Avanzar, and any non-null return is the id to
 * query next. Selections made while a query is pending collapse to the latest one, which is sent
 * once the pending query answers or times out.
 */
namespace MelviVia.Cliente.Interfaz;

internal sealed class ConsultasLibroMercado
{
    internal const double PlazoSegundos = 1.0;

    private string? _consultaEnVuelo;
    private string? _seleccionPendiente;
    private double _segundosEnVuelo;

    internal string? Elegir(string objetoId, string filtroMostrado)
    {
        if (_consultaEnVuelo is not null)
        {
            // Choosing the in-flight id again clears any queued choice. For example, A in flight,
            // then B, then A leaves nothing queued.
            _seleccionPendiente = objetoId == _consultaEnVuelo ? null : objetoId;
            return null;
        }

        return objetoId == filtroMostrado ? null : Pedir(objetoId);
    }

    internal string? Recibir(string filtroRecibido)
    {
        return _consultaEnVuelo == filtroRecibido ? Liberar(filtroRecibido) : null;
    }

    internal string? Avanzar(double segundos, string filtroMostrado)
    {
        if (_consultaEnVuelo is null)
        {
            return null;
        }

        _segundosEnVuelo += segundos;
        // Time adds up across calls, so 0.6 then 0.4 releases. Releasing with the shown filter
        // keeps a queued id that is already displayed from being re-sent.
        return !(_segundosEnVuelo < PlazoSegundos) ? Liberar(filtroMostrado) : null;
    }

    internal void Olvidar()
    {
        _consultaEnVuelo = null;
        _seleccionPendiente = null;
        _segundosEnVuelo = 0;
    }

    private string? Liberar(string filtroVisible)
    {
        _consultaEnVuelo = null;
        string? seleccionada = _seleccionPendiente;
        _seleccionPendiente = null;
        return seleccionada is null || seleccionada == filtroVisible ? null : Pedir(seleccionada);
    }

    private string Pedir(string objetoId)
    {
        _consultaEnVuelo = objetoId;
        _segundosEnVuelo = 0;
        return objetoId;
    }
}

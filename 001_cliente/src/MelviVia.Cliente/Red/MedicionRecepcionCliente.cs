/*
 * Limits how much work one receive batch may do. Comenzar resets the counters and stores the start
 * time. Callers check PuedeProcesar before each message and report its size with Registrar, and
 * Finalizar stores a snapshot in UltimoLote. The first message of a batch is always allowed, even
 * if it alone exceeds the byte cap. The count of batches that ended with pending messages keeps
 * growing across batches, because Comenzar does not reset it.
 */
using System.Diagnostics;

namespace MelviVia.Cliente.Red;

public readonly record struct MetricaRecepcionCliente(
    int Mensajes, long Bytes, TimeSpan Tiempo, int Pendientes, long FotogramasConPendientes);

public sealed class PresupuestoRecepcionCliente
{
    private readonly Func<TimeSpan> _reloj;
    private readonly int _maximoMensajes;
    private readonly long _maximoBytes;
    private readonly TimeSpan _maximoTiempo;

    private TimeSpan _inicio;
    private int _mensajes;
    private long _bytes;
    private long _fotogramasConPendientes;

    public MetricaRecepcionCliente UltimoLote { get; private set; }

    public PresupuestoRecepcionCliente(
        int maximoMensajes = 64,
        long maximoBytes = 131_072,
        TimeSpan? maximoTiempo = null,
        Func<TimeSpan>? reloj = null)
    {
        if (maximoMensajes <= 0) throw new ArgumentOutOfRangeException(nameof(maximoMensajes));
        if (maximoBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximoBytes));
        _maximoTiempo = maximoTiempo ?? TimeSpan.FromMilliseconds(3);
        if (_maximoTiempo <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maximoTiempo));
        _maximoMensajes = maximoMensajes;
        _maximoBytes = maximoBytes;
        // The default clock is time elapsed since timestamp 0, and only differences between
        // readings are used.
        _reloj = reloj ?? (static () => Stopwatch.GetElapsedTime(0));
    }

    public void Comenzar()
    {
        _inicio = _reloj();
        _mensajes = 0;
        _bytes = 0;
    }

    /// <summary>
    /// Any one limit stops the batch; for example, after 64 registered messages it is false even if
    /// bytes and time remain.
    /// </summary>
    public bool PuedeProcesar =>
        _mensajes == 0 ||
        (_mensajes < _maximoMensajes &&
         _bytes < _maximoBytes &&
         _reloj() - _inicio < _maximoTiempo);

    public void Registrar(int bytes)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        _mensajes++;
        _bytes += bytes;
    }

    public void Finalizar(int pendientes)
    {
        if (pendientes > 0) _fotogramasConPendientes++;
        UltimoLote = new MetricaRecepcionCliente(
            _mensajes, _bytes, _reloj() - _inicio, pendientes, _fotogramasConPendientes);
    }
}

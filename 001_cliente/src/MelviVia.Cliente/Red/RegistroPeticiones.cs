/*
 * Tracks requests awaiting replies in named FIFO queues, with each entry tagged by a mark.
 * RegistroPeticiones hands out marks counting down from long.MaxValue. When an echo of a mark
 * arrives, it removes the head entry of the first queue, in creation order, whose head carries
 * that mark, and returns that queue. Only heads are matched, so replies must come back in request
 * order.
 */
namespace MelviVia.Cliente.Red;

public sealed class ColaPeticiones<T>
{
    private readonly Queue<(T Dato, long Marca)> _cola = new();

    internal ColaPeticiones(string nombre) => Nombre = nombre;

    public string Nombre { get; }

    public int Cuantas => _cola.Count;

    internal void Apuntar(T dato, long marca) => _cola.Enqueue((dato, marca));

    internal bool Primera(out T dato)
    {
        bool hay = _cola.TryPeek(out (T Dato, long Marca) p);
        // When the queue is empty, p is default, so dato is default too.
        dato = p.Dato;
        return hay;
    }

    internal bool Consumir(out T dato)
    {
        bool hay = _cola.TryDequeue(out (T Dato, long Marca) p);
        dato = p.Dato;
        return hay;
    }

    internal bool Ultima(out T dato)
    {
        bool hay = _cola.Count > 0;
        // Last() walks the whole queue.
        dato = hay ? _cola.Last().Dato : default!;
        return hay;
    }

    internal bool CerrarPorEco(long marca)
    {
        if (!_cola.TryPeek(out (T Dato, long Marca) p) || p.Marca != marca) return false;
        _cola.Dequeue();
        return true;
    }

    internal void Abandonar() => _cola.Clear();
}

public sealed class RegistroPeticiones
{
    private long _siguienteMarca = long.MaxValue;
    private readonly List<(object Cola, Func<long, bool> Cerrar)> _colas = [];

    internal ColaPeticiones<T> Cola<T>(string nombre)
    {
        ColaPeticiones<T> cola = new(nombre);
        _colas.Add((cola, cola.CerrarPorEco));
        return cola;
    }

    /// <summary>
    /// Hands out the current value and then decrements: the first mark is long.MaxValue, the next
    /// long.MaxValue - 1.
    /// </summary>
    internal long ReservarMarca() => checked(_siguienteMarca--);

    internal object? Eco(long marca)
    {
        foreach ((object cola, Func<long, bool> cerrar) in _colas)
        {
            if (cerrar(marca)) return cola;
        }
        return null;
    }
}

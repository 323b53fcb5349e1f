/*
 * Caches values computed asynchronously per key: the first request starts the task and returns
 * default until it completes, then materializes the result once and keeps it. A failed or canceled
 * task drops its entry, so a later request retries. Each request stamps its entry, and when the
 * count exceeds capacity the least recently used entries are evicted.
 */
using System.Linq;
namespace MelviVia.Cliente.Arte;

/// <summary>Mantiene materializada una tarea antigua mientras llega
/// la nueva; solo indexa texturas completadas y descarta errores sin crear
/// síntomas por cada fotograma posterior.</summary>
public sealed class CacheTenidos<TClave, TCalculo, TValor> where TClave : notnull
{
    private readonly int _capacidad;
    private readonly Func<TClave, Task<TCalculo>> _calcular;
    private readonly Func<TCalculo, TValor> _materializar;
    private readonly Dictionary<TClave, Entrada> _entradas = new();
    /// <summary>
    /// Incremented on every request; the entry with the smallest stamp is the least recently used.
    /// </summary>
    private long _reloj;
    public CacheTenidos(int capacidad, Func<TClave, Task<TCalculo>> calcular, Func<TCalculo, TValor> materializar)
        => (_capacidad, _calcular, _materializar) = (capacidad, calcular, materializar);
    public int Cuenta => _entradas.Count;
    public int Calculadas { get; private set; }
    public TValor Pedir(TClave clave)
    {
        if (!_entradas.TryGetValue(clave, out var entrada))
        {
            entrada = new Entrada { Tarea = _calcular(clave) };
            _entradas[clave] = entrada;
            // The new key is excluded from eviction: with capacity 2 holding A (stamp 1) and B
            // (stamp 2), requesting C removes A.
            Recortar(clave);
        }
        entrada.Uso = ++_reloj;
        if (entrada.Lista) return entrada.Valor;
        var tarea = entrada.Tarea!;
        if (tarea.IsFaulted || tarea.IsCanceled) { _entradas.Remove(clave); return default!; }
        if (!tarea.IsCompletedSuccessfully) return default!;
        // Clearing the task releases it; Lista then answers later requests directly.
        entrada.Valor = _materializar(tarea.Result); entrada.Lista = true; entrada.Tarea = null; Calculadas++;
        return entrada.Valor;
    }
    private void Recortar(TClave nueva)
    {
        while (_entradas.Count > _capacidad)
        {
            var expulsada = _entradas.Where(e => !EqualityComparer<TClave>.Default.Equals(e.Key, nueva)).OrderBy(e => e.Value.Uso).First().Key;
            _entradas.Remove(expulsada);
        }
    }
    private sealed class Entrada { public Task<TCalculo>? Tarea; public TValor? Valor; public bool Lista; public long Uso; }
}

// Sustituto del motor Godot: Godot.Collections.Array, Array<T> y Dictionary (guardan el orden de inserción).
using System.Collections;

namespace Godot.Collections;

public sealed class Array : IList<Variant>, IReadOnlyList<Variant>, IDisposable
{
    private readonly List<Variant> _lista;
    public Array() { _lista = new(); }
    public Array(IEnumerable<Variant> collection) { _lista = new(collection); }
    public Array(Variant[] array) { _lista = new(array); }
    public Variant this[int index] { get => _lista[index]; set => _lista[index] = value; }
    public int Count => _lista.Count;
    public bool IsReadOnly => false;
    public void Add(Variant item) => _lista.Add(item);
    public void Clear() => _lista.Clear();
    public bool Contains(Variant item) => _lista.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _lista.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _lista.IndexOf(item);
    public void Insert(int index, Variant item) => _lista.Insert(index, item);
    public bool Remove(Variant item) => _lista.Remove(item);
    public void RemoveAt(int index) => _lista.RemoveAt(index);
    /// <summary>
    /// The deep flag is ignored: nested arrays and dictionaries stay shared with the copy, unlike
    /// Godot, where a deep duplicate copies them too.
    /// </summary>
    public Array Duplicate(bool deep = false) => new(_lista);
    public IEnumerator<Variant> GetEnumerator() => _lista.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
    public override string ToString() => "[" + string.Join(", ", _lista) + "]";
}

/// <summary>Copia tipada (GetChildren devuelve una instantánea: los hijos pueden liberarse durante el recorrido).</summary>
public sealed class Array<T> : IList<T>, IReadOnlyList<T>
{
    private readonly List<T> _lista;
    public Array() { _lista = new(); }
    public Array(IEnumerable<T> collection) { _lista = new(collection); }
    public Array(T[] array) { _lista = new(array); }
    public T this[int index] { get => _lista[index]; set => _lista[index] = value; }
    public int Count => _lista.Count;
    public bool IsReadOnly => false;
    public void Add(T item) => _lista.Add(item);
    public void Clear() => _lista.Clear();
    public bool Contains(T item) => _lista.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _lista.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _lista.IndexOf(item);
    public void Insert(int index, T item) => _lista.Insert(index, item);
    public bool Remove(T item) => _lista.Remove(item);
    public void RemoveAt(int index) => _lista.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _lista.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, IDisposable
{
    private readonly Dictionary<Variant, Variant> _dic = new();
    private readonly List<Variant> _orden = new();
    public Variant this[Variant key]
    {
        get => _dic.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException(key.ToString());
        set { if (!_dic.ContainsKey(key)) _orden.Add(key); _dic[key] = value; }
    }
    public ICollection<Variant> Keys => _orden.ToList();
    public ICollection<Variant> Values => _orden.Select(k => _dic[k]).ToList();
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => Keys;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => Values;
    public int Count => _dic.Count;
    public bool IsReadOnly => false;
    public void Add(Variant key, Variant value) { _dic.Add(key, value); _orden.Add(key); }
    void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
    public void Clear() { _dic.Clear(); _orden.Clear(); }
    bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item) => _dic.TryGetValue(item.Key, out var v) && v.Equals(item.Value);
    public bool ContainsKey(Variant key) => _dic.ContainsKey(key);
    void ICollection<KeyValuePair<Variant, Variant>>.CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) { foreach (var kv in this) array[arrayIndex++] = kv; }
    public bool Remove(Variant key) { _orden.Remove(key); return _dic.Remove(key); }
    /// <summary>
    /// Removes the key whatever its stored value is, whereas Godot removes the pair only when the
    /// value also matches.
    /// </summary>
    bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) => Remove(item.Key);
    public bool TryGetValue(Variant key, out Variant value) => _dic.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _orden.Select(k => new KeyValuePair<Variant, Variant>(k, _dic[k])).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

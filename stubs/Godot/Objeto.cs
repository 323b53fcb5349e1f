// Sustituto del motor Godot: GodotObject, RefCounted, Resource, StringName, NodePath, Callable, señales ([Signal],
// EmitSignal, ToSignal/SignalAwaiter) y el contexto de sincronización que reanuda los `await` en el hilo del juego.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Godot;

/// <summary>Marca un delegado como señal del proyecto (el generador de Godot escribe su parte; aquí, a mano en el anfitrión).</summary>
[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }



public partial class GodotObject : IDisposable
{
    private static long _siguienteId;
    private readonly ulong _id = (ulong)Interlocked.Increment(ref _siguienteId);
    private Dictionary<StringName, Variant>? _meta;
    private Dictionary<StringName, List<SignalAwaiter>>? _esperas;
    internal bool Liberado;

    /// <summary>
    /// This stub's SignalName class is empty, unlike Godot, whose GodotObject.SignalName lists the
    /// object's engine signals, such as ScriptChanged and PropertyListChanged.
    /// </summary>
    public class SignalName
    {
    }

    public const long NotificationPredelete = 1;

    public ulong GetInstanceId() => _id;
    public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance.Liberado;

    public virtual void _Notification(int what) { }

    internal virtual void LiberarAhora()
    {
        if (Liberado) return;
        _Notification((int)NotificationPredelete);
        Liberado = true;
    }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { if (this is RefCounted) Liberado = true; }

    public bool HasMeta(StringName name) => _meta?.ContainsKey(name) == true;
    /// <summary>
    /// This stub stores a null Variant like any other value, so HasMeta then returns true, unlike
    /// Godot, where setting a metadata entry to null removes it.
    /// </summary>
    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;

    public string Tr(StringName message, StringName? context = null) => TranslationServer.Translate(message, context);

    /// <summary>Emite una señal: reanuda los `await ToSignal` que la esperan y pasa la emisión al código generado
    /// del proyecto (<see cref="RaiseGodotClassSignalCallbacks"/>), que invoca su evento.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        EmitirPropia(signal, args);
        RaiseGodotClassSignalCallbacks(signal, args);
        ReanudarEsperas(signal, args);
        return Error.Ok;
    }
    public Error EmitSignal(StringName signal, ReadOnlySpan<Variant> args) => EmitSignal(signal, args.ToArray());

    private static readonly ConcurrentDictionary<(Type, string), System.Reflection.FieldInfo?> EventosPropios = new();

    /// <summary>Señales del motor emitidas a mano: invoca el evento C# de la clase de Godot con ese nombre (p. ej. "pressed").</summary>
    private void EmitirPropia(StringName signal, Variant[] args)
    {
        var clave = (GetType(), signal.ToString());
        var campo = EventosPropios.GetOrAdd(clave, BuscarEventoPropio);
        if (campo?.GetValue(this) is Delegate d)
        {
            var ps = d.Method.GetParameters();
            d.DynamicInvoke(ps.Select((p, i) => i < args.Length ? args[i].ConvertirA(p.ParameterType) : null).ToArray());
        }
    }

    private static System.Reflection.FieldInfo? BuscarEventoPropio((Type, string) clave)
    {
        System.Reflection.FieldInfo? campo = null;
        string pascal = string.Concat(clave.Item2.Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
        for (var t = clave.Item1; t != null && campo == null; t = t.BaseType)
            if (t.Namespace == "Godot" && t.GetEvent(pascal, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly) != null)
                campo = t.GetField(pascal, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        return campo;
    }

    /// <summary>Gancho del código generado de las señales del proyecto: invoca el evento C# de la señal.</summary>
    protected virtual void RaiseGodotClassSignalCallbacks(StringName signal, Variant[] args) { }

    /// <summary>Emisión de una señal propia del motor: su evento ya se invocó; aquí se reanudan las esperas.</summary>
    internal void ReanudarEsperas(StringName signal, Variant[] args)
    {
        if (_esperas == null || !_esperas.Remove(signal, out var lista)) return;
        foreach (var espera in lista) espera.Completar(args);
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var espera = new SignalAwaiter();
        source._esperas ??= new();
        if (!source._esperas.TryGetValue(signal, out var lista)) source._esperas[signal] = lista = new();
        lista.Add(espera);
        return espera;
    }

    /// <summary>
    /// The stub matches the method name ignoring underscores and letter case, and takes the first
    /// public method with the same number of parameters, unlike Godot, which looks the method up by
    /// its exact registered name.
    /// </summary>
    public Variant Call(StringName method, params Variant[] args)
    {
        var m = GetType().GetMethods().FirstOrDefault(x => string.Equals(x.Name.Replace("_", ""), method.ToString().Replace("_", ""), StringComparison.OrdinalIgnoreCase)
            && x.GetParameters().Length == args.Length);
        if (m == null) { GD.PushError($"Método no encontrado: {method}"); return default; }
        var r = m.Invoke(this, m.GetParameters().Select((p, i) => args[i].ConvertirA(p.ParameterType)).ToArray());
        return m.ReturnType == typeof(void) ? default : Variant.DeObjeto(r);
    }

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        SceneTree.Diferir(() => Call(method, args));
        return default;
    }

    public override string ToString() => $"<{GetType().Name}#{_id}>";
}

public partial class RefCounted : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
}

public partial class Resource : RefCounted
{
    public new class SignalName : RefCounted.SignalName { public static readonly StringName Changed = "changed"; }
    public event Action? Changed;
    public string ResourcePath { get; set; } = "";

    /// <summary>Copia superficial de las propiedades (basta para los recursos del sustituto).</summary>
    public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _nombre;
    public StringName() { _nombre = ""; }
    public StringName(string name) { _nombre = name ?? ""; }
    public bool IsEmpty => _nombre.Length == 0;
    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?._nombre!;
    public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);
    public bool Equals(StringName? other) => other is not null && other._nombre == _nombre;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _nombre.GetHashCode();
    public override string ToString() => _nombre;
}

public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _ruta;
    public NodePath() { _ruta = ""; }
    public NodePath(string path) { _ruta = path ?? ""; }
    public bool IsEmpty => _ruta.Length == 0;
    public string GetName(int idx) => _ruta.Split(':')[0].Split('/', StringSplitOptions.RemoveEmptyEntries)[idx];
    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._ruta!;
    public static bool operator ==(NodePath? left, NodePath? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(NodePath? left, NodePath? right) => !(left == right);
    public bool Equals(NodePath? other) => other is not null && other._ruta == _ruta;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _ruta.GetHashCode();
    public override string ToString() => _ruta;
}

public readonly struct Callable
{
    private readonly Delegate? _delegado;
    private readonly GodotObject? _objetivo;
    private readonly StringName? _metodo;

    public Callable(GodotObject target, StringName method) { _objetivo = target; _metodo = method; _delegado = null; }
    private Callable(Delegate d) { _delegado = d; _objetivo = d.Target as GodotObject; _metodo = d.Method.Name; }

    public GodotObject? Target => _objetivo;
    public StringName? Method => _metodo;
    public Delegate? Delegate => _delegado;

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);
    public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);

    public Variant Call(params Variant[] args)
    {
        if (_delegado != null)
        {
            var ps = _delegado.Method.GetParameters();
            var r = _delegado.DynamicInvoke(ps.Select((p, i) => i < args.Length ? args[i].ConvertirA(p.ParameterType) : null).ToArray());
            return Variant.DeObjeto(r);
        }
        return _objetivo != null && _metodo != null ? _objetivo.Call(_metodo, args) : default;
    }

    /// <summary>Llama al final del cuadro en curso, como la cola de mensajes del motor.</summary>
    public void CallDeferred(params Variant[] args)
    {
        var copia = this;
        SceneTree.Diferir(() => copia.Call(args));
    }
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

/// <summary>Espera de una señal: se completa cuando el objeto la emite; la continuación corre en el hilo del juego.</summary>
public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    internal SignalAwaiter() { }
    private Action? _continuacion;
    private Variant[] _resultado = [];
    public bool IsCompleted { get; private set; }
    public IAwaiter<Variant[]> GetAwaiter() => this;
    public Variant[] GetResult() => _resultado;
    public void OnCompleted(Action continuation)
    {
        if (IsCompleted) continuation(); else _continuacion += continuation;
    }
    internal void Completar(Variant[] args)
    {
        _resultado = args;
        IsCompleted = true;
        var c = _continuacion; _continuacion = null;
        c?.Invoke();
    }
}

/// <summary>Contexto de sincronización del hilo del juego: lo que se publica corre al comienzo del cuadro siguiente.</summary>
internal sealed class ContextoJuego : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback, object?)> _cola = new();
    public override void Send(SendOrPostCallback d, object? state) => d(state);
    public void Ejecutar()
    {
        int n = _cola.Count;
        while (n-- > 0 && _cola.TryDequeue(out var item)) { var (d, estado) = item; Motor.Proteger(() => d(estado)); }
    }
}

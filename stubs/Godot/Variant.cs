// Sustituto del motor Godot: Variant, Godot.Collections.Array/Dictionary y Json de GodotSharp 4.4.1.
// Los enteros se guardan como long y los reales como double, como en el motor (los números JSON llegan como double).
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Godot;

public partial struct Variant : IDisposable, IEquatable<Variant>
{
    private readonly object? _obj;
    private readonly Type _tipo;

    private Variant(object? obj, Type tipo) { _obj = obj; _tipo = tipo; }

    public object? Obj => _obj;
    public Type VariantType => _tipo;
    /// <summary>
    /// Does nothing in this stub because the value is just a managed object, while Godot's Variant
    /// releases the native value it holds.
    /// </summary>
    public void Dispose() { }

    internal static Variant DeObjeto(object? o) => o switch
    {
        null => default,
        Variant v => v,
        bool b => b,
        int i => i,
        long l => l,
        uint u => u,
        ulong ul => ul,
        short s => (long)s,
        byte by => (long)by,
        float f => f,
        double d => d,
        string s => s,
        StringName sn => sn,
        NodePath np => np,
        Vector2 v2 => v2,
        Vector2I v2i => v2i,
        Rect2 r => r,
        Rect2I ri => ri,
        Color c => c,
        GodotObject go => go,
        Collections.Dictionary dic => dic,
        Collections.Array arr => arr,
        byte[] bs => bs,
        int[] ia => ia,
        long[] la => la,
        float[] fa => fa,
        double[] da => da,
        string[] sa => sa,
        Vector2[] va => va,
        Color[] ca => ca,
        Callable cb => cb,
        Enum e => Convert.ToInt64(e),
        _ => throw new ArgumentException($"Tipo no admitido en Variant: {o.GetType()}"),
    };

    internal object? ConvertirA(System.Type t)
    {
        if (t == typeof(Variant)) return this;
        if (t == typeof(object)) return _obj;
        if (t == typeof(bool)) return AsBool();
        if (t == typeof(int)) return AsInt32();
        if (t == typeof(long)) return AsInt64();
        if (t == typeof(uint)) return (uint)AsInt64();
        if (t == typeof(ulong)) return AsUInt64();
        if (t == typeof(float)) return AsSingle();
        if (t == typeof(double)) return AsDouble();
        if (t == typeof(string)) return AsString();
        if (t == typeof(StringName)) return AsStringName();
        if (t == typeof(NodePath)) return AsNodePath();
        if (t.IsEnum) return Enum.ToObject(t, AsInt64());
        if (t == typeof(string[])) return AsStringArray();
        if (_obj == null || t.IsInstanceOfType(_obj)) return _obj;
        return Convert.ChangeType(_obj, t, CultureInfo.InvariantCulture);
    }

    public static Variant From<T>(in T from) => DeObjeto(from);
    public T As<T>() => (T)ConvertirA(typeof(T))!;

    public bool AsBool() => _obj switch { bool b => b, long l => l != 0, double d => d != 0, string s => s.Length > 0, null => false, _ => true };
    public long AsInt64() => _obj switch
    {
        long l => l, double d => (long)d, bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : (long)(double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var rd) ? rd : 0),
        _ => 0,
    };
    public int AsInt32() => (int)AsInt64();
    public ulong AsUInt64() => _obj is double d ? (ulong)d : (ulong)AsInt64();
    public double AsDouble() => _obj switch
    {
        double d => d, long l => l, bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0,
        _ => 0,
    };
    public float AsSingle() => (float)AsDouble();
    public string AsString() => _obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        _ => _obj.ToString() ?? "",
    };
    public StringName AsStringName() => _obj as StringName ?? new StringName(AsString());
    public NodePath AsNodePath() => _obj as NodePath ?? new NodePath(AsString());
    public Vector2 AsVector2() => _obj is Vector2I vi ? vi : _obj is Vector2 v ? v : default;
    public Color AsColor() => _obj is Color c ? c : default;
    public Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
    public Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();
    public Collections.Array<T> AsGodotArray<T>() => new(AsGodotArray().Select(v => v.As<T>()));
    public string[] AsStringArray() => _obj as string[] ?? (_obj is Collections.Array a ? a.Select(v => v.AsString()).ToArray() : []);

    public static implicit operator Variant(bool from) => new(from, Type.Bool);
    public static implicit operator Variant(char from) => new((long)from, Type.Int);
    public static implicit operator Variant(sbyte from) => new((long)from, Type.Int);
    public static implicit operator Variant(short from) => new((long)from, Type.Int);
    public static implicit operator Variant(int from) => new((long)from, Type.Int);
    public static implicit operator Variant(long from) => new(from, Type.Int);
    public static implicit operator Variant(byte from) => new((long)from, Type.Int);
    public static implicit operator Variant(ushort from) => new((long)from, Type.Int);
    public static implicit operator Variant(uint from) => new((long)from, Type.Int);
    public static implicit operator Variant(ulong from) => new((long)from, Type.Int);
    public static implicit operator Variant(float from) => new((double)from, Type.Float);
    public static implicit operator Variant(double from) => new(from, Type.Float);
    public static implicit operator Variant(string from) => new(from, Type.String);
    public static implicit operator Variant(Vector2 from) => new(from, Type.Vector2);
    public static implicit operator Variant(Vector2I from) => new(from, Type.Vector2I);
    public static implicit operator Variant(Rect2 from) => new(from, Type.Rect2);
    public static implicit operator Variant(Rect2I from) => new(from, Type.Rect2I);
    public static implicit operator Variant(Color from) => new(from, Type.Color);
    public static implicit operator Variant(Callable from) => new(from, Type.Callable);
    public static implicit operator Variant(byte[] from) => new(from, Type.PackedByteArray);
    public static implicit operator Variant(int[] from) => new(from, Type.PackedInt32Array);
    public static implicit operator Variant(long[] from) => new(from, Type.PackedInt64Array);
    public static implicit operator Variant(float[] from) => new(from, Type.PackedFloat32Array);
    public static implicit operator Variant(double[] from) => new(from, Type.PackedFloat64Array);
    public static implicit operator Variant(string[] from) => new(from, Type.PackedStringArray);
    public static implicit operator Variant(Vector2[] from) => new(from, Type.PackedVector2Array);
    public static implicit operator Variant(Color[] from) => new(from, Type.PackedColorArray);
    public static implicit operator Variant(GodotObject from) => from is null ? default : new(from, Type.Object);
    public static implicit operator Variant(StringName from) => from is null ? default : new(from, Type.StringName);
    public static implicit operator Variant(NodePath from) => from is null ? default : new(from, Type.NodePath);
    public static implicit operator Variant(Collections.Dictionary from) => from is null ? default : new(from, Type.Dictionary);
    public static implicit operator Variant(Collections.Array from) => from is null ? default : new(from, Type.Array);

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator ulong(Variant from) => from.AsUInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator Vector2(Variant from) => from.AsVector2();
    public static explicit operator Color(Variant from) => from.AsColor();
    public static explicit operator string[](Variant from) => from.AsStringArray();
    public static explicit operator Collections.Dictionary(Variant from) => from.AsGodotDictionary();
    public static explicit operator Collections.Array(Variant from) => from.AsGodotArray();

    bool IEquatable<Variant>.Equals(Variant other) => _tipo == other._tipo && Equals(_obj, other._obj);
    public override bool Equals(object? obj) => obj is Variant v && ((IEquatable<Variant>)this).Equals(v);
    public override int GetHashCode() => _obj?.GetHashCode() ?? 0;
    public override string ToString() => AsString();
}

/// <summary>JSON del motor: objetos a Dictionary, listas a Array, números a double.</summary>
public partial class Json : Resource
{
    public Variant Data { get; private set; }
    private string _error = "";

    /// <summary>
    /// The keepText argument is ignored here, unlike Godot, where true keeps the source text so
    /// that GetParsedText can return it.
    /// </summary>
    public Error Parse(string jsonText, bool keepText = false)
    {
        try { Data = ParseString2(jsonText); _error = ""; return Error.Ok; }
        catch (JsonException e) { _error = e.Message; return Error.ParseError; }
    }

    public static Variant ParseString(string jsonString)
    {
        try { return ParseString2(jsonString); }
        catch (JsonException e) { GD.PushError($"Error al analizar JSON: {e.Message}"); return default; }
    }

    private static Variant ParseString2(string texto)
    {
        using var doc = JsonDocument.Parse(texto);
        return Convertir(doc.RootElement);
    }

    private static Variant Convertir(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var d = new Collections.Dictionary();
                foreach (var p in e.EnumerateObject()) d[p.Name] = Convertir(p.Value);
                return d;
            case JsonValueKind.Array:
                var a = new Collections.Array();
                foreach (var x in e.EnumerateArray()) a.Add(Convertir(x));
                return a;
            case JsonValueKind.String: return e.GetString()!;
            case JsonValueKind.Number: return e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return default;
        }
    }


    private static void Escribir(StringBuilder sb, Variant v, bool ordenar)
    {
        switch (v.Obj)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
            case double dd: sb.Append(dd == Math.Floor(dd) && Math.Abs(dd) < 1e15 ? ((long)dd).ToString(CultureInfo.InvariantCulture) : dd.ToString("R", CultureInfo.InvariantCulture)); break;
            case Collections.Dictionary dic:
                sb.Append('{');
                var claves = ordenar ? dic.Keys.OrderBy(k => k.AsString(), StringComparer.Ordinal) : dic.Keys.AsEnumerable();
                bool primero = true;
                foreach (var k in claves) { if (!primero) sb.Append(','); primero = false; sb.Append(JsonSerializer.Serialize(k.AsString())).Append(':'); Escribir(sb, dic[k], ordenar); }
                sb.Append('}'); break;
            case Collections.Array arr:
                sb.Append('['); for (int i = 0; i < arr.Count; i++) { if (i > 0) sb.Append(','); Escribir(sb, arr[i], ordenar); } sb.Append(']'); break;
            case string[] sa:
                sb.Append('[').Append(string.Join(",", sa.Select(s => JsonSerializer.Serialize(s)))).Append(']'); break;
            default: sb.Append(JsonSerializer.Serialize(v.AsString())); break;
        }
    }
}

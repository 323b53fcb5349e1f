// Sustituto del motor Godot: servicios estáticos (GD, OS, Time, Engine, Input, DisplayServer, ProjectSettings,
// FileAccess, ConfigFile, ResourceLoader, RenderingServer, AudioServer, RandomNumberGenerator). res:// es la carpeta
// del proyecto (la que tiene project.godot) y user:// una carpeta por usuario; GD.Print va a stdout y los errores a stderr.
using System.Globalization;
using System.Text;

namespace Godot;

public static partial class GD
{
    private static string Unir(object[] what) => string.Concat(what.Select(o => o switch { null => "<null>", Variant v => v.AsString(), bool b => b ? "true" : "false", IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => o.ToString() }));
    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void Print(params object[] what) => Console.Out.WriteLine(Unir(what));
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(Unir(what));
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushError(params object[] what) => Console.Error.WriteLine("ERROR: " + Unir(what));
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushWarning(params object[] what) => Console.Error.WriteLine("WARNING: " + Unir(what));

    public static Resource Load(string path) => ResourceLoader.Load(path);
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);

    private static readonly RandomNumberGenerator Azar = new();
    public static void Randomize() => Azar.Randomize();
    public static void Seed(ulong seed) => Azar.Seed = seed;
    public static float Randf() => Azar.Randf();
    public static uint Randi() => Azar.Randi();
    public static double Randfn(double mean, double deviation) => Azar.Randfn((float)mean, (float)deviation);
}

public partial class RandomNumberGenerator : RefCounted
{
    private Random _azar = new();
    private ulong _semilla;
    /// <summary>
    /// Godot seeds its own PCG generator here, so a given seed gives the same sequence there on
    /// every run. This stub folds the 64-bit seed into an int for System.Random instead, so its
    /// numbers never match Godot's for the same seed.
    /// </summary>
    public ulong Seed { get => _semilla; set { _semilla = value; _azar = new Random((int)(value ^ (value >> 32))); } }
    /// <summary>
    /// In Godot, setting State moves the generator to that exact point in its sequence. Here it is
    /// a plain stored value: Randi, Randf and the other methods never read or change it.
    /// </summary>
    public ulong State { get; set; }
    public void Randomize() => _azar = new Random();
    public uint Randi() => (uint)_azar.NextInt64(0, uint.MaxValue + 1L);
    public float Randf() => (float)_azar.NextDouble();
    public float RandfRange(float from, float to) => from + (float)_azar.NextDouble() * (to - from);
    public int RandiRange(int from, int to) => from <= to ? (int)_azar.NextInt64(from, (long)to + 1) : (int)_azar.NextInt64(to, (long)from + 1);
    public float Randfn(float mean = 0f, float deviation = 1f)
    {
        double u1 = 1.0 - _azar.NextDouble(), u2 = _azar.NextDouble();
        return mean + deviation * (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2));
    }
}

public static partial class OS
{
    private static string[] _argumentos = [];

    /// <summary>Fija la línea de órdenes del juego: lo que va tras el primer "--" son los argumentos de usuario.</summary>
    public static void FijarArgumentos(string[] argumentos) => _argumentos = argumentos;

    public static string[] GetCmdlineUserArgs() => _argumentos.SkipWhile(a => a != "--").Skip(1).ToArray();
    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
    /// <summary>
    /// Godot works out "debug", "template" and "64" from the build that is running. This stub
    /// always reports them as true. Any tag not listed here gives false, including "editor",
    /// "mobile" and "web".
    /// </summary>
    public static bool HasFeature(string tagName) => tagName switch
    {
        "pc" or "debug" or "64" or "template" => true,
        "linux" => OperatingSystem.IsLinux(),
        "windows" => OperatingSystem.IsWindows(),
        "macos" => OperatingSystem.IsMacOS(),
        "x86_64" => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64,
        "arm64" => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64,
        _ => false,
    };
    /// <summary>
    /// Godot also reports names such as "Android", "iOS" or "FreeBSD". This stub returns "Linux"
    /// for any system that is neither Windows nor macOS.
    /// </summary>
    public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
    public static string GetLocale() => CultureInfo.CurrentCulture.Name.Replace('-', '_') is { Length: > 0 } l ? l : "en";
    /// <summary>
    /// Godot hands the URI to the system's default application. This stub only prints it to stdout
    /// and always returns Error.Ok.
    /// </summary>
    public static Error ShellOpen(string uri) { GD.Print("OS.ShellOpen: " + uri); return Error.Ok; }
}

public static partial class Time
{
    private static readonly System.Diagnostics.Stopwatch Reloj = System.Diagnostics.Stopwatch.StartNew();
    public static ulong GetTicksMsec() => (ulong)Reloj.ElapsedMilliseconds;
}

public static partial class Engine
{
    [ThreadStatic] internal static ulong CuadrosProceso;
    public static ulong GetProcessFrames() => CuadrosProceso;
}

public static partial class Input
{
    // Estado de teclas y botones por hilo de juego (cada árbol lleva el suyo).
    [ThreadStatic] private static HashSet<Key>? _teclas;
    [ThreadStatic] private static HashSet<MouseButton>? _botones;
    private static HashSet<Key> Teclas => _teclas ??= new();
    private static HashSet<MouseButton> Botones => _botones ??= new();
    internal static void AnotarTecla(InputEventKey k) { if (k.Pressed) Teclas.Add(k.Keycode); else Teclas.Remove(k.Keycode); }
    internal static void AnotarBoton(InputEventMouseButton b) { if (b.Pressed) Botones.Add(b.ButtonIndex); else Botones.Remove(b.ButtonIndex); }
    public static bool IsKeyPressed(Key keycode) => Teclas.Contains(keycode);
    [ThreadStatic] private static int? _dedoRaton;
    /// <summary>El ratón que emula el motor desde el primer dedo apoyado (input_devices/pointing/emulate_mouse_from_touch,
    /// activo por defecto); va antes que el toque.</summary>
    internal static InputEventMouse? RatonDesdeToque(InputEvent ev)
    {
        switch (ev)
        {
            case InputEventScreenTouch { Pressed: true } t when _dedoRaton == null:
                _dedoRaton = t.Index;
                return new InputEventMouseButton { Position = t.Position, GlobalPosition = t.Position, ButtonIndex = MouseButton.Left, ButtonMask = MouseButtonMask.Left, Pressed = true };
            case InputEventScreenTouch { Pressed: false } t when t.Index == _dedoRaton:
                _dedoRaton = null;
                return new InputEventMouseButton { Position = t.Position, GlobalPosition = t.Position, ButtonIndex = MouseButton.Left, Canceled = t.Canceled };
            case InputEventScreenDrag d when d.Index == _dedoRaton:
                return new InputEventMouseMotion { Position = d.Position, GlobalPosition = d.Position, Relative = d.Relative, ButtonMask = MouseButtonMask.Left };
        }
        return null;
    }
    /// <summary>
    /// Godot makes handheld devices vibrate. This stub has an empty body and ignores both
    /// arguments.
    /// </summary>
    public static void VibrateHandheld(int durationMs = 500, float amplitude = -1f) { }
}

public static partial class DisplayServer
{
    /// <summary>
    /// Godot returns the real screen's DPI. This stub always returns 96, whatever screen index is
    /// passed.
    /// </summary>
    public static int ScreenGetDpi(int screen = -1) => 96;
    /// <summary>
    /// Godot stops the screen from dimming while this is enabled. This stub does nothing.
    /// </summary>
    public static void ScreenSetKeepOn(bool enable) { }
    public static string GetName() => "headless";
}

public static partial class ProjectSettings
{
    private static string? _raiz;
    private static string? _usuario;
    private static Dictionary<string, string>? _ajustes;

    /// <summary>Carpeta de res://: la fijada por el anfitrión, si no la primera hacia arriba con project.godot.</summary>
    public static string RaizRecursos
    {
        get
        {
            if (_raiz != null) return _raiz;
            for (var d = new DirectoryInfo(System.Environment.CurrentDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "project.godot"))) return _raiz = d.FullName;
            return _raiz = System.Environment.CurrentDirectory;
        }
        set { _raiz = Path.GetFullPath(value); _ajustes = null; }
    }

    /// <summary>Carpeta de user://: la fijada por el anfitrión, si no la de datos de usuario de Godot para el proyecto.</summary>
    public static string CarpetaUsuario
    {
        get
        {
            if (_usuario != null) return _usuario;
            var nombre = Ajuste("application/config/name") is { Length: > 0 } n ? n : "MelviVia";
            var baseDatos = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.Create);
            return _usuario = Path.Combine(baseDatos, "godot", "app_userdata", nombre);
        }
        set => _usuario = Path.GetFullPath(value);
    }

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(RaizRecursos, path[6..]);
        if (path.StartsWith("user://"))
        {
            Directory.CreateDirectory(CarpetaUsuario);
            return Path.Combine(CarpetaUsuario, path[7..]);
        }
        return path;
    }

    /// <summary>Valor textual de un ajuste de project.godot ("seccion/clave"), sin comillas.</summary>
    internal static string? Ajuste(string nombre)
    {
        if (_ajustes == null)
        {
            _ajustes = new();
            var ruta = Path.Combine(_raiz ?? RaizRecursos, "project.godot");
            if (File.Exists(ruta))
            {
                string seccion = "";
                foreach (var bruta in File.ReadAllLines(ruta))
                {
                    var linea = bruta.Trim();
                    if (linea.Length == 0 || linea.StartsWith(';')) continue;
                    if (linea.StartsWith('[')) { seccion = linea.Trim('[', ']'); continue; }
                    int igual = linea.IndexOf('=');
                    if (igual > 0) _ajustes[(seccion.Length > 0 ? seccion + "/" : "") + linea[..igual].Trim()] = linea[(igual + 1)..].Trim().Trim('"');
                }
            }
        }
        return _ajustes.TryGetValue(nombre, out var v) ? v : null;
    }

}

public partial class FileAccess : RefCounted
{
    private static Error _ultimoError;
    private readonly FileStream _flujo;
    private FileAccess(FileStream flujo) { _flujo = flujo; }

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
    public static byte[] GetFileAsBytes(string path)
    {
        var real = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(real)) { _ultimoError = Error.FileNotFound; return []; }
        _ultimoError = Error.Ok;
        return File.ReadAllBytes(real);
    }
    public static string GetFileAsString(string path)
    {
        var real = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(real)) { _ultimoError = Error.FileNotFound; return ""; }
        _ultimoError = Error.Ok;
        return File.ReadAllText(real, Encoding.UTF8);
    }
    public static Error GetOpenError() => _ultimoError;

    public static FileAccess Open(string path, ModeFlags flags)
    {
        var real = ProjectSettings.GlobalizePath(path);
        try
        {
            // Godot's FileAccess.Open fails when the parent folder does not exist. This stub
            // creates the missing folders for every mode except Read, so a write can succeed here
            // when it would fail in Godot.
            if (flags != ModeFlags.Read) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(real))!);
            var modo = flags switch { ModeFlags.Read => FileMode.Open, ModeFlags.Write => FileMode.Create, ModeFlags.ReadWrite => FileMode.Open, _ => FileMode.Create };
            var acceso = flags switch { ModeFlags.Read => System.IO.FileAccess.Read, ModeFlags.Write => System.IO.FileAccess.Write, _ => System.IO.FileAccess.ReadWrite };
            _ultimoError = Error.Ok;
            return new FileAccess(new FileStream(real, modo, acceso));
        }
        catch (FileNotFoundException) { _ultimoError = Error.FileNotFound; return null!; }
        catch (DirectoryNotFoundException) { _ultimoError = Error.FileNotFound; return null!; }
        catch (Exception) { _ultimoError = Error.FileCantOpen; return null!; }
    }

    public ulong GetLength() => (ulong)_flujo.Length;
    public bool EofReached() => _flujo.Position >= _flujo.Length;
    /// <summary>Una fila CSV (los campos entre comillas pueden llevar separadores, comillas dobladas y saltos de línea).</summary>
    public string[] GetCsvLine(string delim = ",")
    {
        var campos = new List<string>();
        var campo = new StringBuilder();
        bool comillas = false;
        do
        {
            var linea = GetLine();
            for (int i = 0; i < linea.Length; i++)
            {
                char c = linea[i];
                if (comillas)
                {
                    if (c == '"' && i + 1 < linea.Length && linea[i + 1] == '"') { campo.Append('"'); i++; }
                    else if (c == '"') comillas = false;
                    else campo.Append(c);
                }
                else if (c == '"') comillas = true;
                else if (linea.AsSpan(i).StartsWith(delim)) { campos.Add(campo.ToString()); campo.Clear(); i += delim.Length - 1; }
                else campo.Append(c);
            }
            if (comillas) campo.Append('\n');
        } while (comillas && !EofReached());
        campos.Add(campo.ToString());
        return campos.ToArray();
    }
    public string GetLine()
    {
        var bytes = new List<byte>();
        int b;
        while ((b = _flujo.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
        return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
    }
    public void Flush() => _flujo.Flush();
    public void Close() => _flujo.Dispose();
    protected override void Dispose(bool disposing) { _flujo.Dispose(); base.Dispose(disposing); }
}


/// <summary>Fichero de configuración al estilo de Godot: [seccion] y clave=valor con valores en sintaxis de Variant.</summary>
public partial class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _secciones = new();
    private readonly List<string> _orden = new();

    public ConfigFile() { }

    public void SetValue(string section, string key, Variant value)
    {
        if (!_secciones.TryGetValue(section, out var s))
        {
            if (value.VariantType == Variant.Type.Nil) return;
            _secciones[section] = s = new(); _orden.Add(section);
        }
        if (value.VariantType == Variant.Type.Nil) { s.Remove(key); if (s.Count == 0) { _secciones.Remove(section); _orden.Remove(section); } }
        else s[key] = value;
    }
    public Variant GetValue(string section, string key, Variant @default = default)
    {
        if (_secciones.TryGetValue(section, out var s) && s.TryGetValue(key, out var v)) return v;
        if (@default.VariantType == Variant.Type.Nil) GD.PushError($"No existe la clave '{key}' en la sección '{section}' y no se dio valor por defecto.");
        return @default;
    }
    public bool HasSectionKey(string section, string key) => _secciones.TryGetValue(section, out var s) && s.ContainsKey(key);
    public void Clear() { _secciones.Clear(); _orden.Clear(); }

    public Error Load(string path)
    {
        var real = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(real)) return Error.FileNotFound;
        return Parse(File.ReadAllText(real, Encoding.UTF8));
    }
    public Error Parse(string data)
    {
        Clear();
        string seccion = "";
        foreach (var bruta in data.Split('\n'))
        {
            var linea = bruta.Trim();
            if (linea.Length == 0 || linea.StartsWith(';') || linea.StartsWith('#')) continue;
            if (linea.StartsWith('[') && linea.EndsWith(']')) { seccion = linea[1..^1]; if (!_secciones.ContainsKey(seccion)) { _secciones[seccion] = new(); _orden.Add(seccion); } continue; }
            int igual = linea.IndexOf('=');
            if (igual <= 0) return Error.ParseError;
            if (!_secciones.ContainsKey(seccion)) { _secciones[seccion] = new(); _orden.Add(seccion); }
            _secciones[seccion][linea[..igual].Trim()] = TextoVariant.Leer(linea[(igual + 1)..].Trim());
        }
        return Error.Ok;
    }
    public Error Save(string path)
    {
        try
        {
            var real = ProjectSettings.GlobalizePath(path);
            // Like FileAccess.Open here, Save creates any missing parent folders before writing,
            // which Godot's ConfigFile.Save does not do.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(real))!);
            File.WriteAllText(real, EncodeToText(), new UTF8Encoding(false));
            return Error.Ok;
        }
        catch (Exception) { return Error.FileCantWrite; }
    }
    public string EncodeToText()
    {
        var sb = new StringBuilder();
        foreach (var sec in _orden)
        {
            if (sb.Length > 0) sb.Append('\n');
            if (sec.Length > 0) sb.Append('[').Append(sec).Append("]\n\n");
            foreach (var (k, v) in _secciones[sec]) sb.Append(k).Append('=').Append(TextoVariant.Escribir(v)).Append('\n');
        }
        return sb.ToString();
    }
}

/// <summary>Escritura y lectura de valores con la sintaxis de texto de Variant (la de los .cfg y .tscn).</summary>
internal static class TextoVariant
{
    public static string Escribir(Variant v) => v.Obj switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => double.IsInteger(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
        string s => Citar(s),
        StringName sn => "&" + Citar(sn),
        Vector2 p => FormattableString.Invariant($"Vector2({p.X}, {p.Y})"),
        Vector2I p => FormattableString.Invariant($"Vector2i({p.X}, {p.Y})"),
        Color c => FormattableString.Invariant($"Color({c.R}, {c.G}, {c.B}, {c.A})"),
        string[] a => "PackedStringArray(" + string.Join(", ", a.Select(Citar)) + ")",
        Collections.Array a => "[" + string.Join(", ", a.Select(Escribir)) + "]",
        Collections.Dictionary d => "{\n" + string.Join(",\n", d.Select(kv => Escribir(kv.Key) + ": " + Escribir(kv.Value))) + "\n}",
        _ => Citar(v.AsString()),
    };

    private static string Citar(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";

    public static Variant Leer(string texto)
    {
        int i = 0;
        return Valor(texto, ref i);
    }

    private static void Blancos(string t, ref int i) { while (i < t.Length && char.IsWhiteSpace(t[i])) i++; }

    private static Variant Valor(string t, ref int i)
    {
        Blancos(t, ref i);
        if (i >= t.Length) return default;
        char c = t[i];
        if (c == '"') return Cadena(t, ref i);
        if (c == '&' && i + 1 < t.Length && t[i + 1] == '"') { i++; return new StringName(Cadena(t, ref i)); }
        if (c == '[')
        {
            i++; var a = new Collections.Array();
            Blancos(t, ref i);
            while (i < t.Length && t[i] != ']') { a.Add(Valor(t, ref i)); Blancos(t, ref i); if (i < t.Length && t[i] == ',') i++; Blancos(t, ref i); }
            i++; return a;
        }
        if (c == '{')
        {
            i++; var d = new Collections.Dictionary();
            Blancos(t, ref i);
            while (i < t.Length && t[i] != '}')
            {
                var k = Valor(t, ref i); Blancos(t, ref i);
                if (i < t.Length && t[i] == ':') i++;
                d[k] = Valor(t, ref i); Blancos(t, ref i);
                if (i < t.Length && t[i] == ',') i++;
                Blancos(t, ref i);
            }
            i++; return d;
        }
        int ini = i;
        while (i < t.Length && (char.IsLetterOrDigit(t[i]) || t[i] is '_' or '.' or '-' or '+')) i++;
        var palabra = t[ini..i];
        Blancos(t, ref i);
        if (i < t.Length && t[i] == '(')
        {
            i++;
            var args = new List<Variant>();
            Blancos(t, ref i);
            while (i < t.Length && t[i] != ')') { args.Add(Valor(t, ref i)); Blancos(t, ref i); if (i < t.Length && t[i] == ',') i++; Blancos(t, ref i); }
            i++;
            float F(int n) => n < args.Count ? args[n].AsSingle() : 0;
            return palabra switch
            {
                "Vector2" => new Vector2(F(0), F(1)),
                "Vector2i" => new Vector2I((int)F(0), (int)F(1)),
                "Color" => new Color(F(0), F(1), F(2), args.Count > 3 ? F(3) : 1),
                "Rect2" => new Rect2(F(0), F(1), F(2), F(3)),
                "PackedStringArray" => args.Select(a => a.AsString()).ToArray(),
                "PackedInt32Array" => args.Select(a => a.AsInt32()).ToArray(),
                "PackedFloat32Array" => args.Select(a => a.AsSingle()).ToArray(),
                _ => new Collections.Array(args),
            };
        }
        return palabra switch
        {
            "true" => true,
            "false" => false,
            "null" or "" => default,
            "inf" => double.PositiveInfinity,
            "nan" => double.NaN,
            _ when long.TryParse(palabra, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
            _ when double.TryParse(palabra, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => palabra,
        };
    }

    private static string Cadena(string t, ref int i)
    {
        var sb = new StringBuilder();
        i++;
        while (i < t.Length && t[i] != '"')
        {
            if (t[i] == '\\' && i + 1 < t.Length)
            {
                i++;
                sb.Append(t[i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => t[i] });
            }
            else sb.Append(t[i]);
            i++;
        }
        i++;
        return sb.ToString();
    }
}

public static partial class ResourceLoader
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Resource> Cache = new();

    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path)) || Cache.ContainsKey(path);

    public static T Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class => (Load(path, typeHint, cacheMode) as T)!;

    /// <summary>Carga por extensión: imágenes como textura, .wav/.mp3/.ogg como audio, .ttf/.otf como fuente, .json como Json.</summary>
    public static Resource Load(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
    {
        if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.Replace && Cache.TryGetValue(path, out var guardado)) return guardado;
        var real = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(real)) { GD.PushError($"No se puede abrir el recurso: {path} (no existe)."); return null!; }
        Resource? r;
        var ext = Path.GetExtension(real).ToLowerInvariant();
        switch (ext)
        {
            case ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tga":
                var img = new Image();
                r = img.LoadPngFromBuffer(File.ReadAllBytes(real)) == Error.Ok ? ImageTexture.CreateFromImage(img) : null;
                break;
            case ".wav": r = AudioStreamWav.DesdeFichero(File.ReadAllBytes(real)); break;
            case ".mp3": r = new AudioStreamMP3 { Data = File.ReadAllBytes(real) }; break;
            // Godot decodes the Ogg Vorbis file. This stub never reads the file and returns an
            // empty stream with no audio data.
            case ".ogg": r = new AudioStreamOggVorbis(); break;
            case ".ttf" or ".otf" or ".woff" or ".woff2": var f = new FontFile(); f.LoadDynamicFont(path); r = f; break;
            case ".json": var j = new Json(); j.Parse(File.ReadAllText(real)); r = j; break;
            // These extensions give an empty Resource here. None of the file's text is loaded into
            // it, unlike a real Godot resource.
            case ".txt" or ".cfg": r = new Resource(); break;
            default: GD.PushError($"El sustituto de Godot no sabe cargar recursos '{ext}': {path}"); return null!;
        }
        if (r == null) return null!;
        r.ResourcePath = path;
        if (cacheMode != CacheMode.Ignore) Cache[path] = r;
        return r;
    }
}

public static partial class RenderingServer
{
    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }
    public static event Action? FramePostDraw;
    public static RenderingServerInstance Singleton { get; } = new();
    internal static void EmitirFramePostDraw()
    {
        FramePostDraw?.Invoke();
        Singleton.ReanudarEsperas(SignalName.FramePostDraw, []);
    }
}

public partial class RenderingServerInstance : GodotObject { }

public static partial class AudioServer
{
    private sealed class Bus { public string Nombre = ""; public float Db; public bool Mudo; }
    /// <summary>
    /// Godot builds its buses from the project's bus layout. This stub has only "Master" (index 0),
    /// so GetBusIndex returns -1 for any other bus name.
    /// </summary>
    private static readonly List<Bus> Buses = new() { new Bus { Nombre = "Master" } };
    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Nombre == busName);
    /// <summary>
    /// The volume and mute values are only stored here. Nothing plays sound, and index checks
    /// silently ignore any bus number out of range.
    /// </summary>
    public static void SetBusVolumeDb(int busIdx, float volumeDb) { if (busIdx >= 0 && busIdx < Buses.Count) Buses[busIdx].Db = volumeDb; }
    public static void SetBusMute(int busIdx, bool enable) { if (busIdx >= 0 && busIdx < Buses.Count) Buses[busIdx].Mudo = enable; }
}

// Sustituto del motor Godot: TranslationServer, Translation y TextServer. Las traducciones se leen de las fuentes
// (CSV de claves o .po) que cita project.godot en internationalization/locale/translations, y las que se añadan con
// AddTranslation. Al cambiar de idioma el árbol recibe NotificationTranslationChanged.
using System.Text;

namespace Godot;

public partial class Translation : Resource
{
    private readonly Dictionary<string, string> _mensajes = new();
    public string Locale { get; set; } = "en";
    /// <summary>
    /// Godot keeps messages with a context apart from those without one. This stub ignores the
    /// context, so a later message with the same source text replaces the earlier one, whatever its
    /// context.
    /// </summary>
    public void AddMessage(StringName srcMessage, StringName xlatedMessage, StringName? context = null) => _mensajes[srcMessage] = xlatedMessage;
    internal bool Tiene(string clave, out string texto) => _mensajes.TryGetValue(clave, out texto!);
}

public static partial class TranslationServer
{
    private static readonly List<Translation> Traducciones = new();
    private static bool _cargadas;
    private static string? _locale;

    public static string GetLocale() => _locale ??= OS.GetLocale();
    public static void SetLocale(string locale)
    {
        _locale = locale;
        CultureInfoDesdeLocale(locale);
        var arbol = SceneTree.Actual;
        arbol?.Root.PropagarNotificacion((int)Node.NotificationTranslationChanged);
        if (arbol != null) foreach (var ci in arbol.Root.Recorrer().OfType<CanvasItem>()) { ci.QueueRedraw(); if (ci is Control c) c.UpdateMinimumSize(); }
    }
    private static void CultureInfoDesdeLocale(string locale) { }

    public static void AddTranslation(Translation translation) { Cargar(); lock (Traducciones) Traducciones.Add(translation); }
    public static void Clear() { lock (Traducciones) Traducciones.Clear(); }

    public static StringName Translate(StringName message, StringName? context = null)
    {
        Cargar();
        if (message is null) return "";
        Translation[] lista;
        lock (Traducciones) lista = Traducciones.ToArray();
        string clave = message;
        string locale = GetLocale();
        string idioma = locale.Split('_')[0];
        foreach (var t in lista) if (t.Locale == locale && t.Tiene(clave, out var m)) return m;
        foreach (var t in lista) if (t.Locale.Split('_')[0] == idioma && t.Tiene(clave, out var m)) return m;
        string reserva = ProjectSettings.Ajuste("internationalization/locale/fallback") ?? "en";
        foreach (var t in lista) if (t.Locale.Split('_')[0] == reserva.Split('_')[0] && t.Tiene(clave, out var m)) return m;
        return clave;
    }

    private static void Cargar()
    {
        lock (Traducciones)
        {
            if (_cargadas) return;
            _cargadas = true;
        }
        var lista = ProjectSettings.Ajuste("internationalization/locale/translations");
        var rutas = new List<string>();
        if (lista != null)
            foreach (var parte in lista.Replace("PackedStringArray(", "").TrimEnd(')').Split(','))
            {
                var ruta = ProjectSettings.GlobalizePath(parte.Trim().Trim('"'));
                // Godot importa el CSV a un .translation por idioma; aquí se lee la fuente.
                if (ruta.EndsWith(".translation"))
                {
                    var carpeta = Path.GetDirectoryName(ruta)!;
                    var baseNombre = Path.GetFileName(ruta).Split('.')[0];
                    ruta = Path.Combine(carpeta, baseNombre + ".csv");
                }
                if (File.Exists(ruta) && !rutas.Contains(ruta)) rutas.Add(ruta);
            }
        foreach (var ruta in rutas)
        {
            try { if (ruta.EndsWith(".po")) LeerPo(ruta); else LeerCsv(ruta); }
            catch (Exception e) { GD.PushError($"No se pudo leer la traducción {ruta}: {e.Message}"); }
        }
    }

    private static void LeerCsv(string ruta)
    {
        var filas = Csv(File.ReadAllText(ruta, Encoding.UTF8));
        if (filas.Count == 0) return;
        var cabecera = filas[0];
        var porIdioma = new Dictionary<int, Translation>();
        for (int c = 1; c < cabecera.Count; c++)
            if (cabecera[c].Length > 0 && !cabecera[c].StartsWith('_')) porIdioma[c] = new Translation { Locale = cabecera[c].Trim() };
        foreach (var fila in filas.Skip(1))
        {
            if (fila.Count == 0 || fila[0].Length == 0) continue;
            foreach (var (c, t) in porIdioma) if (c < fila.Count && fila[c].Length > 0) t.AddMessage(fila[0], fila[c]);
        }
        lock (Traducciones) Traducciones.AddRange(porIdioma.Values);
    }

    private static List<List<string>> Csv(string texto)
    {
        var filas = new List<List<string>>();
        var fila = new List<string>();
        var campo = new StringBuilder();
        bool comillas = false;
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            if (comillas)
            {
                if (c == '"' && i + 1 < texto.Length && texto[i + 1] == '"') { campo.Append('"'); i++; }
                else if (c == '"') comillas = false;
                else campo.Append(c);
            }
            else if (c == '"') comillas = true;
            else if (c == ',') { fila.Add(campo.ToString()); campo.Clear(); }
            else if (c == '\n') { fila.Add(campo.ToString().TrimEnd('\r')); campo.Clear(); filas.Add(fila); fila = new(); }
            else campo.Append(c);
        }
        if (campo.Length > 0 || fila.Count > 0) { fila.Add(campo.ToString().TrimEnd('\r')); filas.Add(fila); }
        return filas;
    }

    private static void LeerPo(string ruta)
    {
        var t = new Translation();
        string? id = null, clave = null; var sb = new StringBuilder();
        void Cerrar() { if (clave == "msgstr" && id != null && id.Length > 0 && sb.Length > 0) t.AddMessage(id, sb.ToString()); if (clave == "msgid") id = sb.ToString(); }
        foreach (var bruta in File.ReadAllLines(ruta, Encoding.UTF8))
        {
            var linea = bruta.Trim();
            if (linea.StartsWith("msgid ")) { Cerrar(); clave = "msgid"; sb.Clear(); sb.Append(Cita(linea[6..])); }
            else if (linea.StartsWith("msgstr ")) { Cerrar(); clave = "msgstr"; sb.Clear(); sb.Append(Cita(linea[7..])); }
            else if (linea.StartsWith('"')) sb.Append(Cita(linea));
            else if (linea.StartsWith("\"Language:")) { }
        }
        Cerrar();
        // Godot takes a .po file's locale from the "Language:" line of its header. This stub takes
        // it from the file name instead, using the part after the last dot, so "game.es.po" gives
        // "es" and "fr.po" gives "fr".
        var idioma = Path.GetFileNameWithoutExtension(ruta);
        t.Locale = idioma.Contains('.') ? idioma[(idioma.LastIndexOf('.') + 1)..] : idioma;
        lock (Traducciones) Traducciones.Add(t);
        static string Cita(string s) => s.Trim().Trim('"').Replace("\\n", "\n").Replace("\\\"", "\"");
    }
}

public partial class TextServer : GodotObject { }

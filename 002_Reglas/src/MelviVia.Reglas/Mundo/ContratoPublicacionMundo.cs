/*
 * Checks a world's data folder before publication. Camera and NPC files are loaded from subfolders
 * of the data root and checked against the given zone maps. Mission and interaction files are read
 * loosely, only to cross-check references. Content errors become findings tagged with one of the
 * P-codes instead of exceptions, so one bad file does not stop the other files from being checked.
 * Files are visited in ordinal path order, which keeps the findings in a stable order. The result
 * holds the loaded cameras and NPCs plus the findings, and counts as publishable only when there
 * are no findings.
 */
using System.Text.Json;
using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

public sealed record MundoPublicable(
    IReadOnlyDictionary<string, DefinicionCamara> Camaras,
    IReadOnlyList<DefinicionNpc> Npcs,
    IReadOnlyList<HallazgoPublicacion> Hallazgos)
{
    /// <summary>
    /// Cameras and NPCs are returned even when findings exist, so callers must test this flag
    /// before using them.
    /// </summary>
    public bool EsPublicable => Hallazgos.Count == 0;
}

public static class ContratoPublicacionMundo
{
    /// <summary>
    /// CamaraIlegible tags both unreadable camera files and camera ids that appear twice.
    /// </summary>
    public const string CamaraIlegible = "P1-camara-ilegible";
    public const string CamaraZona = "P2-camara-zona";
    public const string CamaraEntrada = "P3-camara-entrada";
    public const string NpcIlegible = "P4-npc-ilegible";
    public const string NpcInvalido = "P5-npc-invalido";
    public const string NpcRuta = "P6-npc-ruta";
    public const string NpcRepetido = "P7-npc-repetido";
    public const string Otorgante = "P8-otorgante";
    public const string Interaccion = "P9-interaccion";

    /// <summary>
    /// Each listed id must appear among the interaction files, but only when mundoCompleto is true.
    /// </summary>
    public static readonly IReadOnlyList<string> InteraccionesRequeridas =
        ["caravana_junco", "cueva_troll"];

    public static MundoPublicable Comprobar(
        string raizDatos,
        IReadOnlyDictionary<string, MapaZona> zonas,
        CatalogoPiezasVisuales catalogo,
        bool mundoCompleto)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(raizDatos);
        ArgumentNullException.ThrowIfNull(zonas);
        ArgumentNullException.ThrowIfNull(catalogo);
        var hallazgos = new List<HallazgoPublicacion>();
        var camaras = new Dictionary<string, DefinicionCamara>(StringComparer.Ordinal);
        // Records the file that first supplied each camera id, so a duplicate finding can name
        // both files.
        var origen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var ruta in Ficheros(raizDatos, "camaras"))
        {
            var archivo = Path.GetFileName(ruta);
            try
            {
                var camara = CargadorCamaras.Cargar(ruta, catalogo);
                // The first camera loaded for an id is kept. Because files are sorted, if a.json
                // and b.json share an id, b.json's camera is dropped and reported.
                if (camaras.TryAdd(camara.Id, camara)) origen[camara.Id] = archivo;
                else hallazgos.Add(new HallazgoPublicacion(CamaraIlegible, "camara " + camara.Id, $"está repetida en {origen[camara.Id]} y en {archivo}."));
            }
            catch (Exception ex) when (EsDeContenido(ex))
            {
                // Only exception types accepted by EsDeContenido become findings; any other type
                // propagates out of Comprobar.
                hallazgos.Add(new HallazgoPublicacion(CamaraIlegible, "camara " + archivo, ex.Message));
            }
        }
        // Runs after every file has loaded, in ordinal id order, so the output order does not
        // depend on dictionary order.
        foreach (var camara in camaras.Values.OrderBy(c => c.Id, StringComparer.Ordinal))
            hallazgos.AddRange(ComprobarCamara(camara, zonas));

        var npcs = new List<DefinicionNpc>();
        foreach (var ruta in Ficheros(raizDatos, "npcs"))
        {
            try { npcs.Add(CargadorNpcs.Cargar(ruta)); }
            catch (Exception ex) when (EsDeContenido(ex))
            {
                hallazgos.Add(new HallazgoPublicacion(NpcIlegible, "npc " + Path.GetFileName(ruta), ex.Message));
            }
        }
        foreach (var npc in npcs)
        {
            // A missing zone yields one finding and skips ComprobarNpc, which needs the zone's
            // map.
            if (!zonas.TryGetValue(npc.ZonaId, out var zona)) { hallazgos.Add(new HallazgoPublicacion(NpcInvalido, "npc " + npc.Id, $"su zona '{npc.ZonaId}' no existe.")); continue; }
            hallazgos.AddRange(ComprobarNpc(npc, zona));
        }
        // Duplicates are sought among all loaded NPCs, including those whose zone was missing.
        hallazgos.AddRange(NpcsRepetidos(npcs));
        // Missions are matched against every loaded NPC, even NPCs that failed their own checks.
        hallazgos.AddRange(ComprobarOtorgantes(LeerMisiones(raizDatos), npcs));
        hallazgos.AddRange(ComprobarInteracciones(LeerIdsDeInteracciones(raizDatos), mundoCompleto));
        return new MundoPublicable(camaras, npcs, hallazgos);
    }

    public static IReadOnlyList<HallazgoPublicacion> ComprobarCamara(DefinicionCamara camara, IReadOnlyDictionary<string, MapaZona> zonas)
    {
        var objeto = "camara " + camara.Id;
        // An unknown origin zone ends the check, because the entrance cannot be tested without
        // that zone.
        if (!zonas.TryGetValue(camara.ZonaOrigen, out var zona)) return [new HallazgoPublicacion(CamaraZona, objeto, $"se abre desde la zona '{camara.ZonaOrigen}', que no existe.")];
        return zona.EsTransitable(camara.EntradaEnElMundo)
            ? []
            : [new HallazgoPublicacion(CamaraEntrada, objeto, $"su entrada en {camara.EntradaEnElMundo} no es transitable en '{camara.ZonaOrigen}'.")];
    }

    public static IReadOnlyList<HallazgoPublicacion> ComprobarNpc(DefinicionNpc npc, MapaZona zona)
    {
        var objeto = "npc " + npc.Id;
        var hallazgos = new List<HallazgoPublicacion>();
        // Basic validity failures return a single finding at once, for example CadenciaMs 99 fails
        // and 100 passes; the route checks are skipped.
        if (!FormasNpc.EsNpc(npc.Forma) || npc.CadenciaMs < 100 || npc.Ruta.Count < 1 || string.IsNullOrWhiteSpace(npc.NombreClave))
        {
            hallazgos.Add(new HallazgoPublicacion(NpcInvalido, objeto, "su forma no es de NPC, su cadencia baja de 100 ms, no tiene ruta o no tiene nombre."));
            return hallazgos;
        }
        // A null Paseo skips this check. Radius must be 1 to 6, pauses 3000 to 10000 ms, and the
        // minimum no greater than the maximum. A failure here does not stop the route checks.
        if (npc.Paseo is { } paseo && (paseo.Radio < 1 || paseo.Radio > 6 || paseo.PausaMinMs < 3000 || paseo.PausaMaxMs > 10000 || paseo.PausaMinMs > paseo.PausaMaxMs))
            hallazgos.Add(new HallazgoPublicacion(NpcInvalido, objeto, "el radio o las pausas de su paseo no valen."));
        // A one-cell route is a standing NPC: only that cell must be walkable.
        if (npc.Ruta.Count == 1)
        {
            if (!zona.EsTransitable(npc.Ruta[0])) hallazgos.Add(new HallazgoPublicacion(NpcRuta, objeto, $"su casilla {npc.Ruta[0]} no es transitable."));
            return hallazgos;
        }
        // The route is treated as a closed loop, so the last cell must also be one step from the
        // first. For example, (0,0),(1,0),(1,1) fails at (1,1) because the step back to (0,0) has
        // distance 2.
        for (var i = 0; i < npc.Ruta.Count; i++)
        {
            var actual = npc.Ruta[i]; var siguiente = npc.Ruta[(i + 1) % npc.Ruta.Count];
            // A Manhattan distance of exactly 1 on the same floor rules out diagonals, jumps and
            // repeated consecutive cells. Each failing cell adds its own finding.
            if (!zona.EsTransitable(actual) || actual.Piso != siguiente.Piso || Math.Abs(actual.X - siguiente.X) + Math.Abs(actual.Y - siguiente.Y) != 1)
                hallazgos.Add(new HallazgoPublicacion(NpcRuta, objeto, $"su ruta no es transitable o no es cardinal en {actual}."));
        }
        return hallazgos;
    }

    public static IReadOnlyList<HallazgoPublicacion> NpcsRepetidos(IReadOnlyList<DefinicionNpc> npcs)
    {
        var hallazgos = new List<HallazgoPublicacion>();
        // One finding per repeated id, however many copies exist.
        foreach (var grupo in npcs.GroupBy(n => n.Id, StringComparer.Ordinal).Where(g => g.Count() > 1))
            hallazgos.Add(new HallazgoPublicacion(NpcRepetido, "npc " + grupo.Key, "su id está repetido."));
        // A shared name is reported once, against the last NPC with that name in file order, and
        // names the first NPC as its owner.
        foreach (var grupo in npcs.GroupBy(n => n.NombreClave, StringComparer.Ordinal).Where(g => g.Count() > 1))
            hallazgos.Add(new HallazgoPublicacion(NpcRepetido, "npc " + grupo.Last().Id, $"el nombre {grupo.Key} ya es de '{grupo.First().Id}': el cliente distingue a cada NPC por él."));
        return hallazgos;
    }

    /// <summary>
    /// Missions without a giver are skipped. The giver must be an NPC whose id and zone both equal
    /// the mission's values exactly.
    /// </summary>
    public static IReadOnlyList<HallazgoPublicacion> ComprobarOtorgantes(IEnumerable<(string MisionId, string? OtorganteId, string? ZonaInicio)> misiones, IReadOnlyList<DefinicionNpc> npcs) =>
        [.. misiones.Where(m => m.OtorganteId is not null).Where(m => !npcs.Any(n => n.Id == m.OtorganteId && n.ZonaId == m.ZonaInicio))
            .Select(m => new HallazgoPublicacion(Otorgante, "mision " + m.MisionId, $"su otorgante '{m.OtorganteId}' no existe o no está en la zona donde empieza ('{m.ZonaInicio}')."))];

    /// <summary>
    /// When mundoCompleto is false nothing is required, so a partial world passes this check.
    /// </summary>
    public static IReadOnlyList<HallazgoPublicacion> ComprobarInteracciones(IReadOnlySet<string> ids, bool mundoCompleto) =>
        mundoCompleto ? [.. InteraccionesRequeridas.Where(id => !ids.Contains(id)).Select(id => new HallazgoPublicacion(Interaccion, "interaccion " + id, "falta: el servidor conecta un servicio a ella al arrancar."))] : [];

    private static IEnumerable<string> Ficheros(string raizDatos, string carpeta)
    {
        var dir = Path.Combine(raizDatos, carpeta);
        // A missing folder yields no files instead of an error. Only top-level *.json files are
        // listed, sorted ordinally by full path.
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.json").Order(StringComparer.Ordinal) : [];
    }

    /// <summary>
    /// Exception types treated as bad file content. Other types, such as IOException, are not
    /// caught.
    /// </summary>
    private static bool EsDeContenido(Exception ex) => ex is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException or OverflowException;

    /// <summary>
    /// Reads missions leniently: a file that is not valid JSON or lacks a string id is skipped and
    /// produces no finding.
    /// </summary>
    private static IEnumerable<(string MisionId, string? OtorganteId, string? ZonaInicio)> LeerMisiones(string raizDatos)
    {
        foreach (var ruta in Ficheros(raizDatos, "misiones"))
        {
            (string MisionId, string? OtorganteId, string? ZonaInicio)? m = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(ruta));
                var raiz = doc.RootElement;
                // The start zone comes from inicio.zonaId only when inicio is an object; otherwise
                // it is null. A non-string otorganteId is also null.
                if (Cadena(raiz, "id") is { } id) m = (id, Cadena(raiz, "otorganteId"), Propiedad(raiz, "inicio") is { ValueKind: JsonValueKind.Object } inicio ? Cadena(inicio, "zonaId") : null);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
            // The yield sits outside the try because C# forbids yield return inside a try block
            // that has a catch clause.
            if (m is { } dato) yield return dato;
        }
    }

    private static IReadOnlySet<string> LeerIdsDeInteracciones(string raizDatos)
    {
        // Ids that appear in several files collapse into one entry.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ruta in Ficheros(raizDatos, "interacciones"))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(ruta));
                if (Cadena(doc.RootElement, "id") is { } id) ids.Add(id);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        }
        return ids;
    }

    /// <summary>
    /// Matching ignores case, so "Id" matches "id", and the first match in document order wins. A
    /// non-object input yields null.
    /// </summary>
    private static JsonElement? Propiedad(JsonElement objeto, string nombre)
    {
        if (objeto.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in objeto.EnumerateObject())
            if (string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    /// <summary>
    /// Returns null unless the property exists and holds a JSON string, so a numeric id such as 5
    /// gives null.
    /// </summary>
    private static string? Cadena(JsonElement objeto, string nombre) =>
        Propiedad(objeto, nombre) is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;
}

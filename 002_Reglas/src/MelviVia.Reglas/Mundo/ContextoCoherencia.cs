/*
 * Builds the context used for coherence checks from JSON documents. DesdeCarpetaDatos reads the
 * *.json files of six known subfolders in ordinal name order. It keeps only files whose "esquema"
 * matches the folder and which carry an "id", then hands them to Extraer. Extraer collects
 * creature levels and vision, encounter entry levels, and world points from NPC routes, cameras,
 * services and missions. Because dictionary entries use TryAdd, the order of the documents decides
 * which duplicate id wins.
 */
using System.Text.Json.Nodes;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Contexto agregado para coherencia con el resto del juego.
/// </summary>
public sealed record ContextoCoherencia(
    IReadOnlyDictionary<string, CriaturaParaCoherencia> Criaturas,
    IReadOnlyDictionary<string, int> NivelesDeEncuentro,
    IReadOnlyList<PuntoExternoCoherencia> Externos)
{
    /// <summary>Contexto sin criaturas, encuentros ni puntos externos.</summary>
    public static ContextoCoherencia Vacio { get; } = new(
        new Dictionary<string, CriaturaParaCoherencia>(),
        new Dictionary<string, int>(),
        Array.Empty<PuntoExternoCoherencia>());

    /// <summary>
    /// Pairs each subfolder with the schema its documents must declare. This array order is also
    /// the reading order across folders.
    /// </summary>
    private static readonly (string Carpeta, string Esquema)[] Carpetas =
    [
        ("criaturas", "criatura"), ("encuentros", "encuentro"), ("npcs", "npc"),
        ("camaras", "camara"), ("servicios", "servicio"), ("misiones", "mision")];

    /// <summary>
    /// Extrae datos de documentos JSON ya leídos. Ante identificadores repetidos
    /// prevalece el primer documento.
    /// </summary>
    public static ContextoCoherencia Extraer(
        IEnumerable<(string Esquema, string Id, JsonNode Documento)> documentos)
    {
        ArgumentNullException.ThrowIfNull(documentos);
        var criaturas = new Dictionary<string, CriaturaParaCoherencia>(StringComparer.Ordinal);
        var encuentros = new Dictionary<string, int>(StringComparer.Ordinal);
        var puntos = new List<PuntoExternoCoherencia>();
        foreach (var (esquema, id, doc) in documentos)
        {
            switch (esquema)
            {
                // Creatures without "nivel" are skipped entirely. A missing "vision" becomes 0.
                case "criatura" when doc["nivel"]?.GetValue<int>() is { } nivel:
                    criaturas.TryAdd(id, new(nivel, doc["vision"]?.GetValue<int>() ?? 0));
                    break;
                case "encuentro" when doc["nivelEntrada"]?.GetValue<int>() is { } nivel:
                    encuentros.TryAdd(id, nivel);
                    break;
                case "npc":
                    // Every route point takes the NPC's "zonaId" when present. Otherwise it falls
                    // back to the point's own zone.
                    foreach (var punto in doc["ruta"]?.AsArray() ?? [])
                        Punto("npc " + id, punto, doc["zonaId"]?.GetValue<string>());
                    break;
                case "camara":
                    Punto("camara " + id, doc["entradaEnElMundo"], doc["zonaOrigen"]?.GetValue<string>());
                    break;
                case "servicio":
                    // Services and missions are flagged as counters and take their zone only from
                    // the point itself.
                    Punto("servicio " + id, doc["punto"], mostrador: true);
                    break;
                case "mision":
                    Punto("mision " + id, doc["inicio"], mostrador: true);
                    // Null objectives are tolerated, because Punto ignores a null point.
                    foreach (var objetivo in doc["objetivos"]?.AsArray() ?? [])
                        Punto("mision " + id, objetivo?["punto"], mostrador: true);
                    break;
            }
        }
        return new(criaturas, encuentros, puntos);

        // Appends to the captured puntos list, so it is only meaningful inside this call.
        void Punto(string origen, JsonNode? punto, string? zonaId = null, bool mostrador = false)
        {
            // Points lacking either coordinate are dropped silently.
            if (punto?["x"] is null || punto["y"] is null) return;
            // An explicit zone takes precedence over the point's "zonaId". A point with neither is
            // discarded.
            if ((zonaId ?? punto["zonaId"]?.GetValue<string>()) is not { } zona) return;
            puntos.Add(new(origen, zona, punto["x"]!.GetValue<int>(), punto["y"]!.GetValue<int>(), mostrador));
        }
    }

    /// <summary>Lee los documentos JSON con `esquema` e `id` de las subcarpetas de datos conocidas.</summary>
    public static ContextoCoherencia DesdeCarpetaDatos(string raizDatos)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(raizDatos);
        List<(string, string, JsonNode)> documentos = [];
        foreach (var carpeta in Carpetas)
        {
            var carpetaDatos = Path.Combine(raizDatos, carpeta.Carpeta);
            if (!Directory.Exists(carpetaDatos)) continue;
            // Ordinal ordering keeps the first-wins outcome the same across file systems.
            foreach (var archivo in Directory.EnumerateFiles(carpetaDatos, "*.json")
                         .Order(StringComparer.Ordinal))
            {
                try
                {
                    // Skips files that are not JSON objects, have no "id", or declare a different
                    // schema than their folder expects.
                    if (JsonNode.Parse(File.ReadAllText(archivo)) is not JsonObject doc ||
                        doc["id"]?.GetValue<string>() is not { } id ||
                        doc["esquema"]?.GetValue<string>() != carpeta.Esquema)
                    {
                        continue;
                    }
                    documentos.Add((carpeta.Esquema, id, doc));
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException
                    or InvalidOperationException) { continue; }
            }
        }
        return Extraer(documentos);
    }
}

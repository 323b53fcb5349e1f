/*
 * Reads documented exceptions to coherence findings and removes the findings they cover. An
 * exception matches on the triple (Regla, ZonaId, Clave) with ordinal string equality. Motivo only
 * documents the acceptance and plays no part in matching. LeerDeCarpeta reads the conventional
 * file when it exists, and SinExceptuar filters a set of findings against the exceptions.
 */
using System.Text.Json.Nodes;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Aceptación documentada de un hallazgo de coherencia, identificada por regla,
/// zona y clave con comparación ordinal.
/// </summary>
public sealed record ExcepcionCoherencia(
    string Regla,
    string ZonaId,
    string Clave,
    string Motivo)
{
    public (string Regla, string ZonaId, string Clave) Identidad => (Regla, ZonaId, Clave);

    /// <summary>
    /// Two exceptions with different Motivo still cover the same findings.
    /// </summary>
    public bool Cubre(HallazgoCoherencia hallazgo) =>
        Identidad == (hallazgo.Regla, hallazgo.ZonaId, hallazgo.Clave);
}

/// <summary>Archivo de excepciones y utilidad de filtrado para hallazgos.</summary>
public static class ExcepcionesCoherencia
{
    /// <summary>Ruta convencional dentro de la carpeta de datos.</summary>
    public const string RutaRelativa = "coherencia/excepciones_coherencia.json";

    public static IReadOnlyList<ExcepcionCoherencia> Leer(JsonNode raiz)
    {
        ArgumentNullException.ThrowIfNull(raiz);
        // Array entries that are not objects are ignored. Each object entry must supply all four
        // string fields, or the null-forgiving reads fail.
        return (raiz["excepciones"]?.AsArray() ?? [])
            .OfType<JsonObject>()
            .Select(e => new ExcepcionCoherencia(
                e["regla"]!.GetValue<string>(),
                e["zonaId"]!.GetValue<string>(),
                e["clave"]!.GetValue<string>(),
                e["motivo"]!.GetValue<string>()))
            .ToArray();
    }

    public static IReadOnlyList<ExcepcionCoherencia> LeerDeCarpeta(string raizDatos)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(raizDatos);
        var ruta = Path.Combine(raizDatos, RutaRelativa);
        // A missing file yields an empty list. A malformed file throws from the parser.
        return File.Exists(ruta) ? Leer(JsonNode.Parse(File.ReadAllText(ruta))!) : [];
    }

    public static IReadOnlyList<HallazgoCoherencia> SinExceptuar(
        IEnumerable<HallazgoCoherencia> hallazgos,
        IEnumerable<ExcepcionCoherencia> excepciones)
    {
        // Duplicate identities collapse into one set entry, and each finding is then checked in
        // constant time.
        var cubiertas = excepciones.Select(e => e.Identidad).ToHashSet();
        // Uncovered findings keep their original order.
        return hallazgos.Where(h => !cubiertas.Contains((h.Regla, h.ZonaId, h.Clave))).ToArray();
    }
}

/*
 * Loads a line-delimited JSON registry that fixes a single-bit value for each (target, point)
 * pair, and checks target definitions against it. The packaged registry and definitions come from
 * embedded resources and are parsed lazily, once, on first access. Cargar instead reads the
 * registry from an "identidad" folder beside the given folder, then parses each JSON file in that
 * folder against it. Only enabled targets are checked against the maps. Progress keeps recovered
 * points as a bit mask, so the number of recovered points is the number of set bits.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Interacciones;

/// <summary>Registro publicado de IDs estables y bit reservable de cada punto de recolección.</summary>
public sealed class RegistroObjetivosRecoleccion
{
    /// <summary>
    /// The key is (target id, point id) and the value is that point's bit.
    /// </summary>
    private readonly FrozenDictionary<(string Objetivo, string Punto), int> _bits;
    private RegistroObjetivosRecoleccion(Dictionary<(string, string), int> bits) => _bits = bits.ToFrozenDictionary();
    public static RegistroObjetivosRecoleccion DesdeJsonl(string texto)
    {
        // The text must use LF line endings only and must end with a newline. That final newline
        // is cut off before splitting, so no empty last line is parsed.
        if (texto.Contains('\r') || !texto.EndsWith('\n')) throw new InvalidDataException("El registro de objetivos requiere eventos con LF.");
        // reservados stops two points of the same target from sharing a bit. consecutivo is the
        // last sequence number accepted.
        var resultado = new Dictionary<(string, string), int>(); var reservados = new HashSet<(string, int)>(); var consecutivo = 0;
        foreach (var linea in texto[..^1].Split('\n'))
        {
            using var doc = JsonDocument.Parse(linea); var e = doc.RootElement;
            DefinicionObjetivoRecoleccion.ExigirClaves(e, "version", "seq", "objetivo", "punto", "bit");
            var objetivo = e.GetProperty("objetivo").GetString()!; var punto = e.GetProperty("punto").GetString()!; var bit = e.GetProperty("bit").GetInt32();
            // Each line needs version 1, a seq that continues 1, 2, 3 with no gaps, and a positive
            // bit with exactly one bit set within the limit. For example, 4 passes because 4 & 3
            // is 0, but 6 fails because 6 & 5 is 4. A (target, point) pair may appear only once.
            if (e.GetProperty("version").GetInt32() != 1 || e.GetProperty("seq").GetInt32() != ++consecutivo || bit <= 0 || bit > 536870912 || (bit & (bit - 1)) != 0 || !resultado.TryAdd((objetivo, punto), bit) || !reservados.Add((objetivo, bit))) throw new InvalidDataException("Registro de identidad de objetivos inválido o reasignado.");
        }
        return new RegistroObjetivosRecoleccion(resultado);
    }
    public void Validar(DefinicionObjetivoRecoleccion objetivo)
    {
        // Fails if the registry holds a different number of points for this target, or if any
        // point is missing or has another bit. For example, a registry with p1=1 and p2=2 rejects
        // a definition that gives p1 the bit 2.
        if (_bits.Count(p => p.Key.Objetivo == objetivo.Id) != objetivo.Puntos.Count || objetivo.Puntos.Any(p => !_bits.TryGetValue((objetivo.Id, p.Id), out var bit) || bit != p.Bit))
            throw new InvalidDataException($"'{objetivo.Id}' intenta cambiar la identidad durable de sus puntos. Requiere migración de progreso.");
    }
}

public static class CatalogoObjetivosRecoleccion
{
    public static RegistroObjetivosRecoleccion IdentidadesPublicadas => RegistroPaquete.Value;
    private static readonly Lazy<RegistroObjetivosRecoleccion> RegistroPaquete = new(() => RegistroObjetivosRecoleccion.DesdeJsonl(LeerRecurso("interacciones-identidad.jsonl")));
    /// <summary>
    /// Every embedded resource whose name starts with "interacciones/" is parsed with no registry
    /// and keyed by its id.
    /// </summary>
    private static readonly Lazy<FrozenDictionary<string, DefinicionObjetivoRecoleccion>> DefinicionesPaquete = new(() => typeof(CatalogoObjetivosRecoleccion).Assembly.GetManifestResourceNames().Where(n => n.StartsWith("interacciones/", StringComparison.Ordinal)).Select(n => DefinicionObjetivoRecoleccion.DesdeJson(LeerRecurso(n), null)).ToFrozenDictionary(d => d.Id, StringComparer.Ordinal));
    public static IReadOnlyDictionary<string, DefinicionObjetivoRecoleccion> Publicadas => DefinicionesPaquete.Value;
    public static IReadOnlyDictionary<string, DefinicionObjetivoRecoleccion> Cargar(string carpeta, IReadOnlyDictionary<string, MapaZona> mapas)
    {
        // The registry is read from "identidad/objetivos_recoleccion.jsonl" in the parent of
        // carpeta, not from carpeta itself.
        var registro = RegistroObjetivosRecoleccion.DesdeJsonl(File.ReadAllText(Path.Combine(carpeta, "..", "identidad", "objetivos_recoleccion.jsonl")));
        var resultado = new Dictionary<string, DefinicionObjetivoRecoleccion>(StringComparer.Ordinal);
        // Ordinal order keeps loading deterministic, so the same files always report the same
        // duplicate.
        foreach (var ruta in Directory.EnumerateFiles(carpeta, "*.json").Order(StringComparer.Ordinal))
        {
            var objetivo = DefinicionObjetivoRecoleccion.DesdeJson(File.ReadAllText(ruta), registro);
            if (objetivo.Habilitada) objetivo.ValidarMapa(mapas);
            if (!resultado.TryAdd(objetivo.Id, objetivo)) throw new InvalidDataException($"Objetivo duplicado: {objetivo.Id}.");
        }
        return resultado.ToFrozenDictionary(StringComparer.Ordinal);
    }
    private static string LeerRecurso(string nombre)
    {
        // A missing resource is reported as InvalidDataException, the same type used for bad
        // content.
        using var stream = typeof(CatalogoObjetivosRecoleccion).Assembly.GetManifestResourceStream(nombre) ?? throw new InvalidDataException($"Falta el contenido de objetivos '{nombre}'.");
        using var reader = new StreamReader(stream); return reader.ReadToEnd();
    }
}
/// <summary>Punto recuperable; su ID y su bit nunca cambian para un paquete ya publicado.</summary>
public sealed record PuntoObjetivoRecoleccion(string Id, int Bit, int Numero, Posicion Posicion);

/// <summary>Estado durable de una instancia de recolección.</summary>
public sealed record ProgresoObjetivoRecoleccion(int Mascara = 0, bool Entregada = false)
{
    /// <summary>
    /// Counts the set bits in the mask. For example, a mask of 0b1011 gives 3 recovered points.
    /// </summary>
    public int Recuperadas => System.Numerics.BitOperations.PopCount((uint)Mascara);
}
/// <summary>Resultado de un paso de recolección: el progreso, su resultado y las monedas ganadas.</summary>
public sealed record PasoObjetivoRecoleccion(ProgresoObjetivoRecoleccion Progreso, ResultadoObjetivoRecoleccion Resultado, int Monedas = 0);

/*
 * Defines collect-and-deliver challenges, each made of pickup points on one floor of a zone plus a
 * delivery tile, and the pure rule that advances a player's progress through them. DesdeJson reads
 * a definition with every key required, and Validar checks it and consults an identity registry;
 * ValidarMapa separately checks it against the zone map. Each point owns one power-of-two bit, and
 * progress is a bitmask of collected points plus a delivered flag. OperacionEn turns a tile into
 * the operation code that MotorObjetivoRecoleccion.Aplicar consumes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Interacciones;

/// <summary>
/// Definición declarativa de un reto de recolección-entrega en una zona.
/// </summary>
public sealed record DefinicionObjetivoRecoleccion(
    string Id,
    string ZonaId,
    sbyte Piso,
    Posicion Entrega,
    IReadOnlyList<PuntoObjetivoRecoleccion> Puntos,
    int RecompensaMonedas,
    string ClaveBase,
    bool Habilitada = true)
{
    /// <summary>
    /// ORs together every point's bit and is recomputed on each access: points with bits 1, 2 and 4
    /// give 7, and an empty list gives 0.
    /// </summary>
    public int MascaraCompleta => Puntos.Aggregate(0, (m, p) => m | p.Bit);

    /// <summary>
    /// Returns 0 for the delivery tile, the matching point's bit for a pickup tile, and null for
    /// any other tile. Validated bits are never 0, so 0 always means delivery.
    /// </summary>
    public int? OperacionEn(Posicion posicion)
    {
        if (posicion == Entrega) return 0;
        return Puntos.FirstOrDefault(p => p.Posicion == posicion)?.Bit;
    }

    /// <summary>
    /// For example, a ClaveBase of "a.b" with the suffix "progreso" gives "a.b.progreso".
    /// </summary>
    public string Clave(string sufijo) => ClaveBase + "." + sufijo;

    /// <summary>
    /// A disabled definition is never active, whatever its zone and floor.
    /// </summary>
    public bool ActivaEn(string zonaId, sbyte piso) =>
        Habilitada && ZonaId == zonaId && Piso == piso;

    public void Validar(RegistroObjetivosRecoleccion identidades)
    {
        // Ids must pass EsIdentificador, the floor must lie in -15..15 and the reward in
        // 1..1,000,000, and ClaveBase is a lowercase key of at most 96 characters that may contain
        // dots.
        if (!EsIdentificador(Id) || !EsIdentificador(ZonaId) || Piso is < -15 or > 15 ||
            RecompensaMonedas is < 1 or > 1_000_000 || ClaveBase is null ||
            !Regex.IsMatch(ClaveBase, @"\A[a-z][a-z0-9_.]{0,95}\z",
                RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException("Identidad, piso, recompensa o clave de objetivo no válidos.");
        }
        // A bit b is a power of two only when b & (b - 1) is 0: 4 & 3 is 0, but 6 & 5 is 4.
        // Capping bits at 1 << 29 keeps masks positive. Ids, bits and numbers must be unique, and
        // no two points may share a tile, nor may a point share the delivery tile.
        if (Puntos.Count is < 1 or > 30 ||
            Puntos.Any(p => !EsIdentificador(p.Id) ||
                            p.Bit <= 0 || (p.Bit & (p.Bit - 1)) != 0 || p.Bit > 1 << 29 ||
                            p.Numero is < 1 or > 30 || p.Posicion.Piso != Piso) ||
            Puntos.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != Puntos.Count ||
            Puntos.Select(p => p.Bit).Distinct().Count() != Puntos.Count ||
            Puntos.Select(p => p.Numero).Distinct().Count() != Puntos.Count ||
            Puntos.Select(p => p.Posicion).Append(Entrega).Distinct().Count() != Puntos.Count + 1 ||
            Puntos.Select(p => p.Posicion).Append(Entrega).Any(p => p.X < 0 || p.Y < 0 || p.Piso != Piso))
        {
            throw new InvalidDataException($"Los puntos o la entrega de '{Id}' no son válidos.");
        }
        identidades.Validar(this);
    }

    /// <summary>
    /// Kept apart from Validar because it needs the loaded maps. The zone must exist on the same
    /// floor, and every pickup and delivery tile must be walkable.
    /// </summary>
    public void ValidarMapa(IReadOnlyDictionary<string, MapaZona> mapas)
    {
        if (!mapas.TryGetValue(ZonaId, out MapaZona? mapa) || mapa.Piso != Piso)
        {
            throw new InvalidDataException(
                $"El objetivo '{Id}' requiere la zona '{ZonaId}' en el piso {Piso}.");
        }
        foreach (Posicion posicion in Puntos.Select(p => p.Posicion).Append(Entrega))
        {
            if (!mapa.EsTransitable(posicion))
            {
                throw new InvalidDataException(
                    $"El objetivo '{Id}' tiene una casilla no transitable: {posicion}.");
            }
        }
    }

    /// <summary>
    /// Lee una definición publicada: <c>version</c> (1), <c>id</c>, <c>zona</c>, <c>piso</c>,
    /// <c>entrega</c> {x, y}, <c>puntos</c> [{id, bit, numero, x, y}], <c>monedas</c>, <c>clave</c> y
    /// <c>habilitada</c>; y la valida contra el registro de identidades (sin él, el publicado).
    /// </summary>
    public static DefinicionObjetivoRecoleccion DesdeJson(string json, RegistroObjetivosRecoleccion? registro)
    {
        using var doc = JsonDocument.Parse(json);
        var e = doc.RootElement;
        // Each level must have exactly its listed keys, so a missing, extra or repeated property
        // fails before any value is read.
        ExigirClaves(e, "version", "id", "zona", "piso", "entrega", "puntos", "monedas", "clave", "habilitada");
        if (e.GetProperty("version").GetInt32() != 1) throw new InvalidDataException("Versión de objetivo desconocida.");
        // checked throws OverflowException for a floor outside -128..127; Validar enforces the
        // narrower -15..15 range later.
        var piso = checked((sbyte)e.GetProperty("piso").GetInt32());
        // Every tile takes the definition's floor, so the JSON carries no floor per tile.
        Posicion Casilla(JsonElement c) => new(c.GetProperty("x").GetInt32(), c.GetProperty("y").GetInt32(), piso);
        ExigirClaves(e.GetProperty("entrega"), "x", "y");
        var puntos = e.GetProperty("puntos").EnumerateArray().Select(p =>
        {
            ExigirClaves(p, "id", "bit", "numero", "x", "y");
            return new PuntoObjetivoRecoleccion(p.GetProperty("id").GetString()!, p.GetProperty("bit").GetInt32(),
                p.GetProperty("numero").GetInt32(), Casilla(p));
        }).ToArray();
        // The ! operators only silence nullability warnings. A JSON null string gets through here
        // and is then rejected by Validar.
        var objetivo = new DefinicionObjetivoRecoleccion(e.GetProperty("id").GetString()!, e.GetProperty("zona").GetString()!,
            piso, Casilla(e.GetProperty("entrega")), puntos, e.GetProperty("monedas").GetInt32(),
            e.GetProperty("clave").GetString()!, e.GetProperty("habilitada").GetBoolean());
        // The result has not yet been checked against the zone maps, which is ValidarMapa's job.
        objetivo.Validar(registro ?? CatalogoObjetivosRecoleccion.IdentidadesPublicadas);
        return objetivo;
    }

    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails, which a $ anchor would let
    /// through.
    /// </summary>
    internal static bool EsIdentificador(string? valor) =>
        valor is not null && Regex.IsMatch(valor, @"\A[a-z][a-z0-9_]{0,63}\z",
            RegexOptions.CultureInvariant);

    internal static void ExigirClaves(JsonElement elemento, params string[] claves)
    {
        // Names are sorted ordinally and compared as whole sequences, so a duplicated name fails
        // just as a missing or unknown one does.
        if (elemento.ValueKind != JsonValueKind.Object ||
            !elemento.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal)
                .SequenceEqual(claves.Order(StringComparer.Ordinal)))
        {
            throw new InvalidDataException("La definición tiene propiedades ausentes, repetidas o desconocidas.");
        }
    }
}

/// <summary>Motor puro compartido por todo objetivo de recolección.</summary>
public static class MotorObjetivoRecoleccion
{
    /// <summary>
    /// Returns the next progress, the result and any coins won without changing its input; new
    /// progress values are built with with-expressions.
    /// </summary>
    public static PasoObjetivoRecoleccion Aplicar(DefinicionObjetivoRecoleccion objetivo,
        ProgresoObjetivoRecoleccion progreso, int operacion)
    {
        if (operacion != 0 && objetivo.Puntos.All(p => p.Bit != operacion))
        {
            throw new InvalidDataException("La operación no corresponde a un punto del objetivo.");
        }
        // Rejects a negative mask, bits outside this definition, or delivered progress that lacks
        // some bit; for example, mask 5 fails against a full mask of 3.
        if (progreso.Mascara < 0 || (progreso.Mascara & ~objetivo.MascaraCompleta) != 0 ||
            (progreso.Entregada && progreso.Mascara != objetivo.MascaraCompleta))
        {
            throw new InvalidDataException("El progreso guardado no corresponde a la identidad del objetivo.");
        }
        // Once the challenge is delivered, every operation reports Completada and pays nothing, so
        // the reward is paid only once.
        if (progreso.Entregada) return new PasoObjetivoRecoleccion(progreso,
            ResultadoObjetivoRecoleccion.Completada, 0);
        if (operacion != 0)
        {
            // Collecting a point sets its bit; collecting it again leaves progress unchanged.
            return (progreso.Mascara & operacion) == 0
                ? new PasoObjetivoRecoleccion(progreso with { Mascara = progreso.Mascara | operacion },
                    ResultadoObjetivoRecoleccion.Recuperada, 0)
                : new PasoObjetivoRecoleccion(progreso,
                    ResultadoObjetivoRecoleccion.YaRecuperada, 0);
        }
        // Delivering with mask 3 of a full 7 gives Incompleta, while delivering with 7 sets
        // Entregada and pays the reward, the only path that pays coins.
        return progreso.Mascara != objetivo.MascaraCompleta
            ? new PasoObjetivoRecoleccion(progreso, ResultadoObjetivoRecoleccion.Incompleta, 0)
            : new PasoObjetivoRecoleccion(progreso with { Entregada = true },
                ResultadoObjetivoRecoleccion.Recompensada, objetivo.RecompensaMonedas);
    }
}

/// <summary>Identidad estable de la caravana del junco.</summary>
public static class ObjetivoCaravanaJunco
{
    /// <summary>
    /// Looks the definition up in the published catalogue on every access, and every other member
    /// here derives from it.
    /// </summary>
    public static DefinicionObjetivoRecoleccion Definicion =>
        CatalogoObjetivosRecoleccion.Publicadas["caravana_junco"];
    public static string ZonaId => Definicion.ZonaId;
    public static int RecompensaMonedas => Definicion.RecompensaMonedas;
    public static sbyte Piso => Definicion.Piso;
    public static Posicion Entrega => Definicion.Entrega;
    /// <summary>
    /// Orders the pickup tiles by Numero rather than by bit and wraps a fresh array as read-only.
    /// </summary>
    public static IReadOnlyList<Posicion> Cargas =>
        Array.AsReadOnly(Definicion.Puntos.OrderBy(p => p.Numero).Select(p => p.Posicion).ToArray());
    public static string Instrucciones => Definicion.Clave("instrucciones");
    public static string Progreso => Definicion.Clave("progreso");
    public static string Recuperada => Definicion.Clave("recuperada");
    public static string YaRecuperada => Definicion.Clave("ya_recuperada");
    public static string Incompleta => Definicion.Clave("incompleta");
    public static string Recompensada => Definicion.Clave("recompensada");
    public static string Completada => Definicion.Clave("completada");
    public static string Reintentar => Definicion.Clave("reintentar");
    public static int? OperacionEn(Posicion posicion) => Definicion.OperacionEn(posicion);
}

/// <summary>Identidad estable del objetivo de la cueva del troll.</summary>
public static class ObjetivoCuevaTroll
{
    /// <summary>
    /// Mirrors ObjetivoCaravanaJunco member for member but reads the cueva_troll entry of the
    /// published catalogue.
    /// </summary>
    public static DefinicionObjetivoRecoleccion Definicion =>
        CatalogoObjetivosRecoleccion.Publicadas["cueva_troll"];
    public static string ZonaId => Definicion.ZonaId;
    public static int RecompensaMonedas => Definicion.RecompensaMonedas;
    public static sbyte Piso => Definicion.Piso;
    public static Posicion Entrega => Definicion.Entrega;
    public static IReadOnlyList<Posicion> Cargas =>
        Array.AsReadOnly(Definicion.Puntos.OrderBy(p => p.Numero).Select(p => p.Posicion).ToArray());
    public static string Instrucciones => Definicion.Clave("instrucciones");
    public static string Progreso => Definicion.Clave("progreso");
    public static string Recuperada => Definicion.Clave("recuperada");
    public static string YaRecuperada => Definicion.Clave("ya_recuperada");
    public static string Incompleta => Definicion.Clave("incompleta");
    public static string Recompensada => Definicion.Clave("recompensada");
    public static string Completada => Definicion.Clave("completada");
    public static string Reintentar => Definicion.Clave("reintentar");
    public static int? OperacionEn(Posicion posicion) => Definicion.OperacionEn(posicion);
}

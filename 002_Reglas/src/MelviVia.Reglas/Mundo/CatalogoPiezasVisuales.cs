using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Catálogo de piezas visuales: la identidad de cada pieza (su registro JSONL de
/// uid, slug y asset) unida a su definición (banco, medidas, anclas, capas,
/// huella, luz...). Se lee de una carpeta con un JSON por pieza o de un paquete
/// con las dos mitades; su huella SHA-256 es la de su forma canónica, así que la
/// carpeta y el paquete del mismo contenido firman igual.
/// </summary>
/// <remarks>
/// Paquete: <c>{"version":1,"identidad":"&lt;texto JSONL&gt;","piezas":[...]}</c>, con las
/// piezas en los mismos campos que cada JSON de la carpeta (<c>uid</c>, <c>banco</c>,
/// <c>ancho</c>, <c>alto</c>, <c>anclaPiesX</c>..., <c>capas</c>, <c>variantes</c>,
/// <c>huellaBloqueada</c> como pares <c>[x,y]</c>, y los opcionales).
/// </remarks>
public sealed class CatalogoPiezasVisuales
{
    private const int VersionPaquete = 1;

    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline never matches. A uid is exactly
    /// "pz_" plus 16 lowercase hex digits.
    /// </summary>
    private static readonly Regex PatronUid = new(@"\Apz_[0-9a-f]{16}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// These options are used both to read and to hash. Changing naming, null handling or enum
    /// spelling changes every HuellaSha256. Unknown fields are rejected, and enums are read only as
    /// snake_case text, never as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false) },
    };

    private readonly RegistroIdentidadPiezasVisuales _registro;
    private readonly FrozenDictionary<string, PiezaVisualCatalogo> _porUid;

    private CatalogoPiezasVisuales(
        RegistroIdentidadPiezasVisuales registro,
        FrozenDictionary<string, PiezaVisualCatalogo> porUid,
        string huellaSha256)
    {
        _registro = registro;
        _porUid = porUid;
        HuellaSha256 = huellaSha256;
    }

    /// <summary>El catálogo sin piezas: toda referencia es desconocida y no firma nada.</summary>
    public static CatalogoPiezasVisuales Vacio { get; } = new(
        RegistroIdentidadPiezasVisuales.DesdeTexto(string.Empty),
        FrozenDictionary<string, PiezaVisualCatalogo>.Empty,
        string.Empty);

    /// <summary>SHA-256 (hex en minúsculas) de la forma canónica del catálogo.</summary>
    public string HuellaSha256 { get; }

    /// <summary>Las piezas del catálogo.</summary>
    public IReadOnlyCollection<PiezaVisualCatalogo> Piezas => _porUid.Values;

    /// <summary>Lee un JSON por pieza de <paramref name="carpetaPiezas"/> (y sus subcarpetas) y la identidad de su JSONL.</summary>
    public static CatalogoPiezasVisuales DesdeDirectorio(string carpetaPiezas, string rutaJsonlIdentidad)
    {
        var registro = RegistroIdentidadPiezasVisuales.DesdeJsonl(rutaJsonlIdentidad);
        var piezas = new List<PiezaJson>();
        // Files are read in ordinal path order, so errors surface in the same order on every
        // machine. The hash uses its own uid order anyway.
        foreach (var ruta in Directory.EnumerateFiles(carpetaPiezas, "*.json", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            piezas.Add(LeerPieza(File.ReadAllText(ruta), ruta));
        // The identity file is read twice: once parsed and once as raw text for the hash. The
        // package carries that same text, so both sources hash alike.
        return Construir(registro, File.ReadAllText(rutaJsonlIdentidad), piezas);
    }

    /// <summary>Reconstruye el catálogo de su paquete JSON (identidad y piezas juntas).</summary>
    public static CatalogoPiezasVisuales DesdePaquete(string json)
    {
        PaqueteJson paquete;
        // A document that is just "null" deserializes to null and is rejected on the next check.
        try { paquete = JsonSerializer.Deserialize<PaqueteJson>(json, Opciones)!; }
        catch (JsonException ex) { throw new InvalidDataException("El paquete del catálogo no es válido: " + ex.Message, ex); }
        if (paquete is null || paquete.Version != VersionPaquete)
            throw new InvalidDataException($"El paquete del catálogo debe tener version {VersionPaquete}.");
        return Construir(RegistroIdentidadPiezasVisuales.DesdeTexto(paquete.Identidad), paquete.Identidad, paquete.Piezas);
    }

    /// <summary>La pieza vigente de una referencia (uid, slug o asset, vigente o histórico).</summary>
    /// <exception cref="KeyNotFoundException">Retirada o desconocida.</exception>
    public PiezaVisualCatalogo Resolver(string referencia) => ResolverReferencia(referencia).Pieza;

    public ResolucionCatalogoPiezaVisual ResolverReferencia(string referencia) =>
        Catalogar(_registro.ResolverReferencia(referencia), referencia);

    public ResolucionCatalogoPiezaVisual ResolverAssetLegacy(string asset) =>
        Catalogar(_registro.ResolverAssetLegacy(asset), asset);

    public bool IntentarPorUid(string uid, [NotNullWhen(true)] out PiezaVisualCatalogo? pieza) =>
        _porUid.TryGetValue(uid, out pieza);

    /// <summary>¿Puede nombrar una pieza? Un uid <c>pz_</c> o un slug/asset bien formado.</summary>
    public static bool EsReferencia(string? valor) =>
        valor is not null && (PatronUid.IsMatch(valor) || EsToken(valor));

    /// <summary>¿Es un nombre de asset válido? Sin prefijo pz_, sin espacios externos ni rutas.</summary>
    public static bool EsAsset(string? valor) =>
        valor is not null && EsToken(valor) && valor.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) < 0;

    public static CapaVisual LeerCapa(string token) => Leer<CapaVisual>(token, "Capa visual");

    public static TransicionTerrenoVisual LeerTransicion(string token) => Leer<TransicionTerrenoVisual>(token, "Transicion de terreno");

    public static string CapaToken(CapaVisual capa) => Token(capa);

    public static string BancoToken(BancoPiezaVisual banco) => Token(banco);

    public static string TransicionToken(TransicionTerrenoVisual transicion) => Token(transicion);

    /// <summary>
    /// A reference that resolves to a uid with no piece in this catalog still fails. The exception
    /// carries the reference as the caller gave it.
    /// </summary>
    private ResolucionCatalogoPiezaVisual Catalogar(ResolucionReferenciaPiezaVisual resolucion, string referencia) =>
        _porUid.TryGetValue(resolucion.Identidad.Uid, out var pieza)
            ? new ResolucionCatalogoPiezaVisual(pieza, resolucion.Origen)
            : throw new ReferenciaPiezaVisualDesconocidaException(referencia);

    private static CatalogoPiezasVisuales Construir(
        RegistroIdentidadPiezasVisuales registro, string textoIdentidad, IReadOnlyList<PiezaJson> piezas)
    {
        var porUid = new Dictionary<string, PiezaVisualCatalogo>(StringComparer.Ordinal);
        foreach (var p in piezas)
        {
            // A piece needs a live identity. A uid that exists but is retired is rejected at load.
            if (!registro.PorUid.TryGetValue(p.Uid, out var identidad) || identidad.Retirada)
                throw new InvalidDataException($"La pieza '{p.Uid}' no tiene una identidad vigente.");
            // Each pair must have exactly two numbers. [1,2,3] is rejected rather than cut to
            // [1,2].
            if (p.HuellaBloqueada.Any(par => par.Length != 2))
                throw new InvalidDataException($"La huella de '{p.Uid}' debe ser una lista de pares [x,y].");
            var pieza = new PiezaVisualCatalogo(identidad.Uid, identidad.Slug, identidad.Asset, p.Banco,
                p.Ancho, p.Alto, p.AnclaPiesX, p.AnclaPiesY, p.AnclaCeldaReglaX, p.AnclaCeldaReglaY,
                p.Capas.ToFrozenSet(), p.Variantes,
                Array.AsReadOnly(p.HuellaBloqueada.Select(par => (par[0], par[1])).ToArray()), p.Luz!,
                p.Transicion, p.Categoria, p.Familia, p.Estado, p.FormaCanonica, p.RolTopologico, p.Conectores,
                p.RotacionesPermitidas?.ToFrozenSet(), p.Minimapa, p.Apoyo, p.Periodo, p.Base);
            // Two files with the same uid fail the load instead of one silently winning.
            if (!porUid.TryAdd(pieza.Uid, pieza))
                throw new InvalidDataException($"La pieza '{pieza.Uid}' esta duplicada en el catálogo.");
        }
        // Canonical form: the raw identity text plus the pieces sorted by uid, serialized with
        // Opciones. It hashes the fields as they were read, so a default written out and a field
        // left out serialize alike.
        var canonico = new PaqueteJson(VersionPaquete, textoIdentidad,
            piezas.OrderBy(p => p.Uid, StringComparer.Ordinal).ToArray());
        // The hash is 64 lowercase hex characters.
        var huella = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(canonico, Opciones)));
        return new CatalogoPiezasVisuales(registro, porUid.ToFrozenDictionary(StringComparer.Ordinal), huella);
    }

    private static PiezaJson LeerPieza(string json, string ruta)
    {
        // Both a null document and malformed JSON become InvalidDataException naming the file.
        try { return JsonSerializer.Deserialize<PiezaJson>(json, Opciones) ?? throw new InvalidDataException($"{ruta} está vacío."); }
        catch (JsonException ex) { throw new InvalidDataException($"{ruta} no es una pieza válida: {ex.Message}", ex); }
    }

    /// <summary>
    /// A token is non-empty, has no outer whitespace and no chars below 0x20, and does not start
    /// with "pz_". That prefix is kept for uids, so a slug can never be mistaken for one.
    /// </summary>
    private static bool EsToken(string valor) =>
        valor.Length > 0 && valor.Trim() == valor && !valor.StartsWith("pz_", StringComparison.Ordinal)
        && !valor.Any(caracter => caracter < 0x20);

    /// <summary>
    /// This uses the same snake_case policy as the JSON converter, so tokens match the file
    /// spelling. SueloLegacy becomes "suelo_legacy".
    /// </summary>
    private static string Token<T>(T valor) where T : struct, Enum =>
        JsonNamingPolicy.SnakeCaseLower.ConvertName(valor.ToString());

    /// <summary>
    /// The match is exact and ordinal: "decal" is read, "Decal" throws.
    /// </summary>
    private static T Leer<T>(string token, string que) where T : struct, Enum
    {
        foreach (var valor in Enum.GetValues<T>())
            if (StringComparer.Ordinal.Equals(Token(valor), token))
                return valor;
        throw new InvalidDataException($"{que} desconocida '{token}'.");
    }

    private sealed record PaqueteJson(int Version, string Identidad, IReadOnlyList<PiezaJson> Piezas);

    /// <summary>
    /// A missing field takes the default shown here. Parameters without a default must be present,
    /// because RespectRequiredConstructorParameters is on.
    /// </summary>
    private sealed record PiezaJson(
        string Uid, BancoPiezaVisual Banco, float Ancho, float Alto, float AnclaPiesX, float AnclaPiesY,
        float AnclaCeldaReglaX, float AnclaCeldaReglaY, CapaVisual[] Capas, int Variantes, int[][] HuellaBloqueada,
        LuzPiezaVisual? Luz = null, TransicionTerrenoVisual Transicion = TransicionTerrenoVisual.Ninguna,
        string Categoria = "legado", string? Familia = null, string Estado = "normal", string FormaCanonica = "objeto",
        RolTopologicoVisual RolTopologico = RolTopologicoVisual.Objeto, ConectoresVisuales? Conectores = null,
        int[]? RotacionesPermitidas = null, ColorMinimapaPiezaVisual? Minimapa = null, JsonElement? Apoyo = null,
        int Periodo = 1, string? Base = null);
}

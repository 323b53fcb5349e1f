/*
 * Holds the visual layer of one zone map (stamps, lights, props, terrain cells, roofs and an
 * optional ambient) and checks it against a MapaZona and a per-message byte limit. Both
 * constructors copy each input list into a read-only array and validate it before any of it is
 * stored. DesdeJson reads JSON strictly, builds the object through the public constructor, then
 * checks it against the map and the message size. AJson writes compact JSON in which props and
 * terrain become a palette plus horizontal runs, which the readers expand back. Per-chunk index
 * lists are built lazily under one shared lock and speed up RecortarA, the chunk-by-chunk size
 * checks and the comparison with an earlier plane.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Capa visual autoritativa paralela a <see cref="MapaZona"/>, sin celdas inventadas.
/// </summary>
public sealed class PlanoVisualZona
{
    /// <summary>
    /// Guards the lazy building of both chunk indices; AsegurarIndice and AsegurarIndiceTerreno
    /// lock the same object, so the two indices are never built at the same time on one instance.
    /// </summary>
    private readonly object _candadoIndice = new();
    /// <summary>
    /// Maps each chunk coordinate to the positions in Terreno that fall in it, in original order.
    /// It stays null until first needed, and a plane made by ConElementos takes the same dictionary
    /// from its source, because both share the same Terreno list.
    /// </summary>
    private Dictionary<(int X, int Y), List<int>>? _terrenoPorChunk;
    /// <summary>
    /// Same kind of index for Props; it is never inherited, because ConElementos replaces the
    /// props.
    /// </summary>
    private Dictionary<(int X, int Y), List<int>>? _propsPorChunk;
    /// <summary>
    /// Upper bound on the length of one terrain or prop run when reading; a run of 4096 is
    /// accepted, a run of 4097 is rejected.
    /// </summary>
    private const int MaximoLargoTramo = 4096;

    /// <summary>
    /// Empty plane with no terrain, so it needs no catalog hash; Unir returns it when it gets no
    /// non-null planes.
    /// </summary>
    public static PlanoVisualZona Vacio { get; } = new(
        version: 1,
        bioma: string.Empty,
        semilla: 0,
        stamps: Array.Empty<StampVisual>(),
        luces: Array.Empty<LuzVisual>());

    public int Version { get; }
    public string Bioma { get; }
    public int Semilla { get; }
    public IReadOnlyList<StampVisual> Stamps { get; }
    public IReadOnlyList<LuzVisual> Luces { get; }
    /// <summary>
    /// Never null: the public constructor turns a missing list into an empty one.
    /// </summary>
    public IReadOnlyList<PropVisual> Props { get; }
    /// <summary>
    /// Huella del catalogo bajo la que se comprimio el terreno runtime; vacia cuando
    /// el plano no tiene terreno.
    /// </summary>
    public string CatalogoSha256 { get; }
    /// <summary>
    /// Can be the very same list object as the source plane's when built by ConElementos;
    /// ValidarParaEntregaFrenteA relies on this with ReferenceEquals to skip the terrain
    /// comparison.
    /// </summary>
    public IReadOnlyList<CeldaTerrenoVisual> Terreno { get; }
    public IReadOnlyList<TejadoVisual> Tejados { get; }
    /// <summary>Identidad lumínica del mapa; puede ser <c>null</c>.</summary>
    public AmbienteVisual? Ambiente { get; }

    /// <summary>
    /// 512 * 1024 = 524288 bytes, measured on the UTF-8 form of the JSON.
    /// </summary>
    public const int MaximoBytesPorMensaje = 512 * 1024;
    /// <summary>
    /// Accepts exactly '#' plus six hex digits in either case; \A and \z anchor the whole string,
    /// so even a trailing newline is rejected, which '$' would allow.
    /// </summary>
    private static readonly Regex ColorValido = new(
        @"\A#[0-9a-fA-F]{6}\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Lowercase only: a hash with any uppercase hex digit fails even when it is 64 characters
    /// long.
    /// </summary>
    private static readonly Regex HashValido = new(
        @"\A[0-9a-f]{64}\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Public constructor: every list is copied and validated here, so any instance that exists has
    /// passed these checks whatever its source.
    /// </summary>
    public PlanoVisualZona(
        int version,
        string bioma,
        int semilla,
        IReadOnlyList<StampVisual> stamps,
        IReadOnlyList<LuzVisual> luces,
        IReadOnlyList<PropVisual>? props = null,
        string catalogoSha256 = "",
        IReadOnlyList<CeldaTerrenoVisual>? terreno = null,
        IReadOnlyList<TejadoVisual>? tejados = null,
        AmbienteVisual? ambiente = null)
    {
        // Only version 1 exists; any other value throws before anything else is checked.
        if (version != 1)
            throw new ArgumentOutOfRangeException(nameof(version), version,
                                                  "La version del plano visual debe ser 1.");
        Bioma = bioma ?? throw new ArgumentNullException(nameof(bioma));
        // ToArray takes a snapshot, so later changes to the caller's list do not reach this plane,
        // and AsReadOnly keeps the array from being written through the property.
        var stampsLocal = Array.AsReadOnly((stamps ?? throw new ArgumentNullException(nameof(stamps))).ToArray());
        var lucesLocal = Array.AsReadOnly((luces ?? throw new ArgumentNullException(nameof(luces))).ToArray());
        // Props, terrain and roofs are optional and become empty lists when null; stamps and
        // lights must be given.
        var propsLocal = Array.AsReadOnly((props ?? Array.Empty<PropVisual>()).ToArray());
        var terrenoLocal = Array.AsReadOnly((terreno ?? Array.Empty<CeldaTerrenoVisual>()).ToArray());
        var tejadosLocal = Array.AsReadOnly((tejados ?? Array.Empty<TejadoVisual>()).ToArray());
        // A null hash is treated like an empty one, meaning no catalog.
        catalogoSha256 ??= string.Empty;
        // Validation runs on the local copies before the properties are set, so a failing input
        // leaves no half-built instance behind.
        ValidarStamps(stampsLocal);
        ValidarLuces(lucesLocal);
        ValidarProps(propsLocal);
        ValidarTerreno(terrenoLocal);
        ValidarTejados(tejadosLocal);
        // An empty hash is allowed; a non-empty one must be 64 lowercase hex characters.
        if (catalogoSha256.Length > 0
            && (catalogoSha256.Length != 64 || !HashValido.IsMatch(catalogoSha256)))
            throw new ArgumentException(
                "La huella del catalogo debe ser SHA-256 lowercase de 64 caracteres.",
                nameof(catalogoSha256));
        // Terrain is stored compressed against a catalog, so non-empty terrain requires the hash,
        // while a hash without terrain is still accepted.
        if (terrenoLocal.Count > 0 && catalogoSha256.Length == 0)
            throw new ArgumentException(
                "El terreno runtime no vacio requiere la huella SHA-256 del catalogo.",
                nameof(catalogoSha256));
        Version = version;
        Semilla = semilla;
        Stamps = stampsLocal;
        Luces = lucesLocal;
        Props = propsLocal;
        CatalogoSha256 = catalogoSha256;
        Terreno = terrenoLocal;
        Tejados = tejadosLocal;
        Ambiente = ambiente;
    }

    /// <summary>
    /// Crea una capa con los mismos terreno, bioma y ambiente pero otros stamps, luces,
    /// props y tejados; el indice de terreno se hereda porque el terreno no cambia.
    /// </summary>
    public PlanoVisualZona ConElementos(
        IReadOnlyList<StampVisual> stamps,
        IReadOnlyList<LuzVisual> luces,
        IReadOnlyList<PropVisual> props,
        IReadOnlyList<TejadoVisual> tejados)
        => new(this,
               stamps ?? throw new ArgumentNullException(nameof(stamps)),
               luces ?? throw new ArgumentNullException(nameof(luces)),
               props ?? throw new ArgumentNullException(nameof(props)),
               tejados ?? throw new ArgumentNullException(nameof(tejados)));

    /// <summary>
    /// Private constructor behind ConElementos: only the four new lists are copied and validated;
    /// version, biome, seed, hash, terrain and ambient are taken from terrenoDe without checking
    /// them again, since terrenoDe already passed the public constructor.
    /// </summary>
    private PlanoVisualZona(
        PlanoVisualZona terrenoDe,
        IReadOnlyList<StampVisual> stamps,
        IReadOnlyList<LuzVisual> luces,
        IReadOnlyList<PropVisual> props,
        IReadOnlyList<TejadoVisual> tejados)
    {
        // The lists come in non-null from ConElementos, so ToArray is called on them directly.
        var stampsLocal = Array.AsReadOnly(stamps.ToArray());
        var lucesLocal = Array.AsReadOnly(luces.ToArray());
        var propsLocal = Array.AsReadOnly(props.ToArray());
        var tejadosLocal = Array.AsReadOnly(tejados.ToArray());
        ValidarStamps(stampsLocal);
        ValidarLuces(lucesLocal);
        ValidarProps(propsLocal);
        ValidarTejados(tejadosLocal);
        Version = terrenoDe.Version;
        Bioma = terrenoDe.Bioma;
        Semilla = terrenoDe.Semilla;
        Stamps = stampsLocal;
        Luces = lucesLocal;
        Props = propsLocal;
        CatalogoSha256 = terrenoDe.CatalogoSha256;
        Terreno = terrenoDe.Terreno;
        Tejados = tejadosLocal;
        Ambiente = terrenoDe.Ambiente;
        // The index is built on the source first so both planes hold one shared dictionary and the
        // terrain is indexed only once.
        terrenoDe.AsegurarIndiceTerreno();
        // The props index is left null on purpose, so it is rebuilt from the new Props on first
        // use.
        _terrenoPorChunk = terrenoDe._terrenoPorChunk;
    }

    /// <summary>
    /// Returns the positions in Terreno of the cells whose chunk is (chunkX, chunkY), or an empty
    /// list for a chunk with no terrain, including negative chunk coordinates.
    /// </summary>
    public IReadOnlyList<int> IndicesTerrenoDelChunk(int chunkX, int chunkY)
    {
        // Builds the terrain index on first call; later calls just read the dictionary.
        AsegurarIndiceTerreno();
        return _terrenoPorChunk!.TryGetValue((chunkX, chunkY), out var indices)
            ? indices
            : Array.Empty<int>();
    }

    /// <summary>
    /// Same lookup for Props; AsegurarIndice also makes sure the terrain index exists.
    /// </summary>
    public IReadOnlyList<int> IndicesPropsDelChunk(int chunkX, int chunkY)
    {
        AsegurarIndice();
        return _propsPorChunk!.TryGetValue((chunkX, chunkY), out var indices)
            ? indices
            : Array.Empty<int>();
    }

    /// <summary>
    /// Math.Floor makes negative coordinates fall in negative chunks: x = -0.5 gives chunk -1,
    /// whereas a plain cast would round toward zero and give chunk 0.
    /// </summary>
    public static (int X, int Y) ChunkDe(double x, double y)
        => ((int)Math.Floor(x / ChunkMapa.Lado), (int)Math.Floor(y / ChunkMapa.Lado));

    /// <summary>
    /// Deserializa un plano y lo valida contra el mapa y el tamaño de mensaje.
    /// </summary>
    public static PlanoVisualZona DesdeJson(JsonElement visual, MapaZona mapa)
        => DesdeJsonInterno(visual, mapa, permitirCapasAutor: false);

    /// <summary>Carga el JSON de autor: admite el campo 'capas' y no exige el tamaño de mensaje.</summary>
    internal static PlanoVisualZona DesdeJsonAutor(JsonElement visual, MapaZona mapa)
        => DesdeJsonInterno(visual, mapa, permitirCapasAutor: true);

    /// <summary>
    /// Shared body of both readers: parse the fields, build through the public constructor, check
    /// against the map, then for the non-author path check the size. permitirCapasAutor only widens
    /// the set of allowed fields and skips the size check.
    /// </summary>
    private static PlanoVisualZona DesdeJsonInterno(JsonElement visual, MapaZona mapa, bool permitirCapasAutor)
    {
        // The map is checked outside the try, so a null map stays an ArgumentNullException and is
        // not turned into InvalidDataException.
        ArgumentNullException.ThrowIfNull(mapa);
        try
        {
            // The author list also permits "capas"; this method reads nothing from it, it only
            // stops that field from being rejected as unknown.
            var campos = permitirCapasAutor
                ? new[] { "version", "bioma", "semilla", "stamps", "luces", "ambiente", "catalogoSha256",
                          "props", "paletaProps", "tramosProps", "terreno", "paleta", "tramos", "tejados", "capas" }
                : new[] { "version", "bioma", "semilla", "stamps", "luces", "ambiente", "catalogoSha256",
                          "props", "paletaProps", "tramosProps", "terreno", "paleta", "tramos", "tejados" };
            // Only version, bioma and semilla are required; any field outside the list, or any
            // repeated field, throws InvalidDataException.
            var objeto = ExigirObjeto(visual, "plano visual", campos, "version", "bioma", "semilla");
            // GetInt32 throws InvalidOperationException for a non-number and FormatException for a
            // number that does not fit an int; the catch below turns both into
            // InvalidDataException.
            var version = objeto["version"].GetInt32();
            // GetString returns null for a JSON null, which is rejected here; for other non-string
            // kinds it throws InvalidOperationException, which is wrapped below.
            var bioma = objeto["bioma"].GetString()
                ?? throw new InvalidDataException("El plano visual necesita un bioma.");
            var semilla = objeto["semilla"].GetInt32();
            // Stamps are optional; when present they must form an array, and each element is read
            // by LeerStamp.
            var stamps = new List<StampVisual>();
            if (objeto.TryGetValue("stamps", out var lista))
            {
                if (lista.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("Los stamps del plano visual deben ser una lista.");
                foreach (var stamp in lista.EnumerateArray())
                    stamps.Add(LeerStamp(stamp));
            }
            var luces = new List<LuzVisual>();
            if (objeto.TryGetValue("luces", out lista))
            {
                if (lista.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("Las luces del plano visual deben ser una lista.");
                foreach (var luz in lista.EnumerateArray())
                    luces.Add(LeerLuz(luz));
            }
            // Props given one by one are added first and props from runs are appended after them,
            // so Props positions list explicit props before expanded ones.
            var props = new List<PropVisual>();
            if (objeto.TryGetValue("props", out lista))
            {
                if (lista.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("Los props del plano visual deben ser una lista.");
                foreach (var prop in lista.EnumerateArray())
                    props.Add(LeerProp(prop));
            }
            // paletaProps and tramosProps must come together: runs without a palette fail, and so
            // does a palette with no runs.
            if (objeto.TryGetValue("tramosProps", out lista))
            {
                if (!objeto.TryGetValue("paletaProps", out var paletaProps))
                    throw new InvalidDataException(
                        "Los tramos de props del plano visual necesitan su paleta.");
                props.AddRange(ExpandirTramosProps(paletaProps, lista));
            }
            else if (objeto.ContainsKey("paletaProps"))
                throw new InvalidDataException(
                    "El plano visual declara paletaProps sin tramos que la usen.");
            // Terrain follows the same pattern as props: explicit cells first, then the cells
            // expanded from "paleta" plus "tramos", with the same both-or-neither rule.
            var terreno = new List<CeldaTerrenoVisual>();
            if (objeto.TryGetValue("terreno", out lista))
            {
                if (lista.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("El terreno del plano visual debe ser una lista.");
                foreach (var celda in lista.EnumerateArray())
                    terreno.Add(LeerTerreno(celda));
            }
            if (objeto.TryGetValue("tramos", out lista))
            {
                if (!objeto.TryGetValue("paleta", out var paleta))
                    throw new InvalidDataException(
                        "Los tramos del plano visual necesitan su paleta.");
                terreno.AddRange(ExpandirTramos(paleta, lista));
            }
            else if (objeto.ContainsKey("paleta"))
                throw new InvalidDataException(
                    "El plano visual declara paleta sin tramos que la usen.");
            // A missing hash means empty; a present one must be a JSON string, so a JSON null or a
            // number is rejected.
            var catalogoHash = objeto.TryGetValue("catalogoSha256", out var hashJson)
                ? hashJson.ValueKind == JsonValueKind.String
                    ? hashJson.GetString() ?? string.Empty
                    : throw new InvalidDataException("'catalogoSha256' debe ser texto.")
                : string.Empty;
            var tejados = new List<TejadoVisual>();
            if (objeto.TryGetValue("tejados", out lista))
            {
                if (lista.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("Los tejados del plano visual deben ser una lista.");
                foreach (var tejado in lista.EnumerateArray())
                    tejados.Add(LeerTejado(tejado));
            }
            // Any value under "ambiente" is passed to AmbienteVisual.Parsear; a missing key leaves
            // the ambient null.
            var ambiente = objeto.TryGetValue("ambiente", out lista)
                ? AmbienteVisual.Parsear(lista)
                : null;
            // The constructor performs the semantic checks (ranges, colors, duplicate terrain
            // cells, hash rules); its ArgumentExceptions are wrapped as InvalidDataException
            // below.
            var plano = new PlanoVisualZona(
                version,
                bioma,
                semilla,
                stamps,
                luces,
                props,
                catalogoHash,
                terreno,
                tejados,
                ambiente);
            // Checks stamp, roof and terrain bounds and solid stamps against the map's tiles; it
            // runs before the size check, so placement errors are reported first.
            plano.ValidarEnMapa(mapa);
            // Author loads skip the size check. On a progressive map the whole plane must fit one
            // message, because AJsonParaMensaje throws when it does not; on other maps
            // ValidarParaEntrega checks the whole plane or each chunk, depending on the map size.
            if (!permitirCapasAutor)
            {
                if (mapa.EsProgresivo)
                    plano.AJsonParaMensaje();
                else
                    plano.ValidarParaEntrega(mapa);
            }
            return plano;
        }
        catch (InvalidDataException)
        {
            // Errors that already have their final type pass through unchanged.
            throw;
        }
        catch (Exception error) when (error is ArgumentException
                                              or InvalidOperationException
                                              or KeyNotFoundException
                                              or FormatException
                                              or OverflowException)
        {
            // Turns the library and argument exceptions above into InvalidDataException, keeping
            // the message and the original as inner exception; any other exception type propagates
            // unchanged.
            throw new InvalidDataException(error.Message, error);
        }
    }

    /// <summary>
    /// Text overload: a syntax error from JsonDocument.Parse happens before the wrapping try, so it
    /// comes out as a JsonException rather than an InvalidDataException.
    /// </summary>
    public static PlanoVisualZona DesdeJson(string texto, MapaZona mapa)
    {
        using var document = JsonDocument.Parse(texto);
        return DesdeJson(document.RootElement, mapa);
    }

    /// <summary>
    /// Serializes into a MemoryStream and decodes only the written bytes: GetBuffer can return an
    /// array longer than the data, so Length bounds the slice, and the checked cast throws
    /// OverflowException past int.MaxValue bytes.
    /// </summary>
    public string AJson()
    {
        using var memoria = new MemoryStream();
        EscribirJson(memoria);
        return Encoding.UTF8.GetString(memoria.GetBuffer(), 0, checked((int)memoria.Length));
    }

    /// <summary>
    /// Writes the single JSON object that AJson, ExigirCabeEnMensaje and the size checks measure;
    /// the field names and default omissions here must stay in step with DesdeJsonInterno and the
    /// two Expandir methods.
    /// </summary>
    private void EscribirJson(Stream memoria)
    {
        // The writer is disposed, and so flushed to the stream, when this method returns, which is
        // why callers can read the stream's Length right after the call. The relaxed encoder
        // leaves non-ASCII and HTML-sensitive characters unescaped, so the measured size is the
        // plain UTF-8 size.
        using var escritor = new Utf8JsonWriter(memoria, new JsonWriterOptions
        {
            Indented = false,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        escritor.WriteStartObject();
        escritor.WriteNumber("version", Version);
        escritor.WriteString("bioma", Bioma);
        escritor.WriteNumber("semilla", Semilla);
        // Stamps and lights are always written, even as empty arrays, and always in full object
        // form.
        escritor.WritePropertyName("stamps");
        escritor.WriteStartArray();
        foreach (var s in Stamps)
        {
            escritor.WriteStartObject();
            escritor.WriteString("asset", s.Asset);
            escritor.WriteString("capa", CatalogoPiezasVisuales.CapaToken(s.Capa));
            escritor.WriteNumber("x", s.X);
            escritor.WriteNumber("y", s.Y);
            escritor.WriteNumber("ancho", s.Ancho);
            escritor.WriteNumber("alto", s.Alto);
            escritor.WriteBoolean("solido", s.Solido);
            escritor.WriteNumber("variante", s.Variante);
            escritor.WriteEndObject();
        }
        escritor.WriteEndArray();
        escritor.WritePropertyName("luces");
        escritor.WriteStartArray();
        foreach (var luz in Luces)
        {
            escritor.WriteStartObject();
            escritor.WriteNumber("x", luz.X);
            escritor.WriteNumber("y", luz.Y);
            escritor.WriteNumber("radio", luz.Radio);
            escritor.WriteString("color", luz.Color);
            escritor.WriteNumber("energia", luz.Energia);
            escritor.WriteEndObject();
        }
        escritor.WriteEndArray();
        // Only the ambient's tint is written, as an object with the single field "tinte".
        if (Ambiente is not null)
        {
            escritor.WritePropertyName("ambiente");
            escritor.WriteStartObject();
            escritor.WriteString("tinte", Ambiente.Tinte);
            escritor.WriteEndObject();
        }
        // The hash is written only when non-empty; the reader treats a missing hash as empty, so
        // the round trip keeps it.
        if (CatalogoSha256.Length > 0)
            escritor.WriteString("catalogoSha256", CatalogoSha256);
        // Props are always written in compressed form, as paletaProps plus tramosProps and never
        // as a plain "props" list; the reader expands them back into the same sequence.
        if (Props.Count > 0)
        {
            var (paleta, tramos) = ComprimirProps(Props);
            escritor.WritePropertyName("paletaProps");
            escritor.WriteStartArray();
            foreach (var tipo in paleta)
            {
                escritor.WriteStartObject();
                escritor.WriteString("pieza", tipo.Pieza);
                escritor.WriteString("asset", tipo.Asset);
                // Each field equal to the default that ExpandirTramosProps applies is left out:
                // bank Stamp, width and height 1, anchors 0, variant 0, rotation 0, roof false;
                // capa, pieza and asset are always written because that reader requires them.
                if (tipo.Banco != BancoPiezaVisual.Stamp)
                    escritor.WriteString("banco", CatalogoPiezasVisuales.BancoToken(tipo.Banco));
                escritor.WriteString("capa", CatalogoPiezasVisuales.CapaToken(tipo.Capa));
                if (tipo.Ancho != 1f) escritor.WriteNumber("ancho", tipo.Ancho);
                if (tipo.Alto != 1f) escritor.WriteNumber("alto", tipo.Alto);
                if (tipo.AnclaPiesX != 0f) escritor.WriteNumber("anclaPiesX", tipo.AnclaPiesX);
                if (tipo.AnclaPiesY != 0f) escritor.WriteNumber("anclaPiesY", tipo.AnclaPiesY);
                if (tipo.Variante != 0) escritor.WriteNumber("variante", tipo.Variante);
                if (tipo.RotacionCuartos != 0) escritor.WriteNumber("rotacionCuartos", tipo.RotacionCuartos);
                if (tipo.Tejado) escritor.WriteBoolean("tejado", true);
                escritor.WriteEndObject();
            }
            escritor.WriteEndArray();
            escritor.WritePropertyName("tramosProps");
            escritor.WriteStartArray();
            foreach (var tramo in tramos)
            {
                escritor.WriteStartArray();
                escritor.WriteNumberValue(tramo.Tipo);
                escritor.WriteNumberValue(tramo.X);
                escritor.WriteNumberValue(tramo.Y);
                // A run of length 1 is written as three numbers, [tipo, x, y]; the reader takes a
                // missing fourth value as 1.
                if (tramo.Largo != 1) escritor.WriteNumberValue(tramo.Largo);
                escritor.WriteEndArray();
            }
            escritor.WriteEndArray();
        }
        if (Terreno.Count > 0)
        {
            // Unlike the prop palette, every terrain palette field is always written, because
            // ExpandirTramos requires all of them except rotacionCuartos.
            var (paleta, tramos) = ComprimirTerreno(Terreno);
            escritor.WritePropertyName("paleta");
            escritor.WriteStartArray();
            foreach (var tipo in paleta)
            {
                escritor.WriteStartObject();
                escritor.WriteString("pieza", tipo.Pieza);
                escritor.WriteString("asset", tipo.Asset);
                escritor.WriteString("banco",
                    CatalogoPiezasVisuales.BancoToken(tipo.Banco));
                escritor.WriteNumber("variante", tipo.Variante);
                escritor.WriteNumber("rotacionCuartos", tipo.RotacionCuartos);
                escritor.WriteString("transicion",
                    CatalogoPiezasVisuales.TransicionToken(tipo.Transicion));
                escritor.WriteEndObject();
            }
            escritor.WriteEndArray();
            escritor.WritePropertyName("tramos");
            escritor.WriteStartArray();
            foreach (var tramo in tramos)
            {
                escritor.WriteStartArray();
                escritor.WriteNumberValue(tramo.Tipo);
                escritor.WriteNumberValue(tramo.X);
                escritor.WriteNumberValue(tramo.Y);
                if (tramo.Largo != 1) escritor.WriteNumberValue(tramo.Largo);
                escritor.WriteEndArray();
            }
            escritor.WriteEndArray();
        }
        // Roofs are written as [x, y, ancho, alto] arrays, the exact four-integer shape LeerTejado
        // requires.
        if (Tejados.Count > 0)
        {
            escritor.WritePropertyName("tejados");
            escritor.WriteStartArray();
            foreach (var tejado in Tejados)
            {
                escritor.WriteStartArray();
                escritor.WriteNumberValue(tejado.X);
                escritor.WriteNumberValue(tejado.Y);
                escritor.WriteNumberValue(tejado.Ancho);
                escritor.WriteNumberValue(tejado.Alto);
                escritor.WriteEndArray();
            }
            escritor.WriteEndArray();
        }
        escritor.WriteEndObject();
    }

    /// <summary>
    /// Serializa el plano completo y exige que quepa en un mensaje.
    /// </summary>
    public string AJsonParaMensaje()
    {
        // Measures the UTF-8 byte count of the finished text, the same unit as
        // MaximoBytesPorMensaje, and throws InvalidOperationException when it is over the limit.
        var texto = AJson();
        ExigirCabeEnMensaje(Encoding.UTF8.GetByteCount(texto));
        return texto;
    }

    /// <summary>
    /// Reuses one stream across many chunks: SetLength(0) discards the previous chunk's output, so
    /// Length measures only this serialization.
    /// </summary>
    private void ExigirCabeEnMensaje(MemoryStream memoria)
    {
        memoria.SetLength(0);
        EscribirJson(memoria);
        ExigirCabeEnMensaje(memoria.Length);
    }

    /// <summary>
    /// The limit is inclusive: exactly 524288 bytes passes, 524289 throws.
    /// </summary>
    private static void ExigirCabeEnMensaje(long bytes)
    {
        if (bytes > MaximoBytesPorMensaje)
            throw new InvalidOperationException(
                $"El plano visual ocupa {bytes} bytes UTF-8; el maximo es {MaximoBytesPorMensaje}.");
    }

    /// <summary>
    /// Falla si el plano no cabe en un mensaje; en mapas grandes se exige chunk a chunk.
    /// </summary>
    public void ValidarParaEntrega(MapaZona mapa)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        // One stream serves every chunk check below and is disposed when the method ends.
        using var memoria = new MemoryStream();
        if (MapaZona.CabeEnUnMensaje(mapa.Ancho, mapa.Alto))
        {
            ExigirCabeEnMensaje(memoria);
            return;
        }
        // Chunk origins go row by row, 0, Lado, 2·Lado and so on, while they stay below the map
        // size; ValidarChunk trims the last row and column to the map edge.
        for (int minimoY = 0; minimoY < mapa.Alto; minimoY += ChunkMapa.Lado)
        {
            for (int minimoX = 0; minimoX < mapa.Ancho; minimoX += ChunkMapa.Lado)
                ValidarChunk(mapa, minimoX, minimoY, memoria);
        }
    }

    /// <summary>
    /// Falla si el plano no esta listo para publicarse sobre un estado previo.
    /// </summary>
    public void ValidarParaEntregaFrenteA(MapaZona mapa, PlanoVisualZona anterior)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        ArgumentNullException.ThrowIfNull(anterior);
        if (MapaZona.CabeEnUnMensaje(mapa.Ancho, mapa.Alto))
        {
            ValidarParaEntrega(mapa);
            return;
        }

        // Solo se revisan los chunks cuyo contenido difiere del plano anterior.
        var candidatos = new HashSet<(int X, int Y)>();
        // Planes from ConElementos share the terrain list itself, so the per-chunk terrain
        // comparison can be skipped entirely.
        if (!ReferenceEquals(Terreno, anterior.Terreno))
            AgregarChunksDeTerrenoDistintos(candidatos, anterior);
        // Each element is placed in a chunk by its anchor point; a chunk is marked when its
        // elements differ in content or in order.
        AgregarChunksDistintos(candidatos, Props, anterior.Props,
                               p => ChunkDe(p.X, p.Y));
        AgregarChunksDistintos(candidatos, Luces, anterior.Luces,
                               l => ChunkDe(l.X, l.Y));
        AgregarChunksDistintos(candidatos, Stamps, anterior.Stamps,
                               s => ChunkDe(s.X, s.Y));
        AgregarChunksDistintos(candidatos, Tejados, anterior.Tejados,
                               t => ChunkDe(t.X, t.Y));

        using var memoria = new MemoryStream();
        // Sorting by row, then column, makes the first failing chunk, and so the error reported,
        // the same on every run; HashSet order gives no such promise.
        foreach (var candidato in candidatos
                     .OrderBy(c => c.Y)
                     .ThenBy(c => c.X))
        {
            int minimoX = candidato.X * ChunkMapa.Lado;
            int minimoY = candidato.Y * ChunkMapa.Lado;
            // A changed element anchored outside the map yields a chunk origin outside it; such
            // chunks have nothing to crop, so they are skipped.
            if (minimoX < 0 || minimoY < 0 || minimoX >= mapa.Ancho || minimoY >= mapa.Alto)
                continue;
            ValidarChunk(mapa, minimoX, minimoY, memoria);
        }
    }

    /// <summary>
    /// Adds the chunks whose terrain differs between the two planes, using both chunk indices: a
    /// chunk is marked when it exists in only one plane, when its cell counts differ, or when any
    /// pair of cells in index order differs by the != operator of CeldaTerrenoVisual.
    /// </summary>
    private void AgregarChunksDeTerrenoDistintos(
        HashSet<(int X, int Y)> destino,
        PlanoVisualZona anterior)
    {
        // Both indices must exist before their keys are read; either may be built here.
        AsegurarIndiceTerreno();
        anterior.AsegurarIndiceTerreno();
        // The union of keys covers chunks that have terrain in only one of the two planes.
        foreach (var clave in _terrenoPorChunk!.Keys.Union(anterior._terrenoPorChunk!.Keys))
        {
            var actuales = _terrenoPorChunk.GetValueOrDefault(clave);
            var previos = anterior._terrenoPorChunk.GetValueOrDefault(clave);
            if (actuales is null || previos is null || actuales.Count != previos.Count)
            {
                destino.Add(clave);
                continue;
            }
            for (int i = 0; i < actuales.Count; i++)
            {
                // Cells are compared in their original list order, so the same cells listed in a
                // different order still mark the chunk.
                if (Terreno[actuales[i]] != anterior.Terreno[previos[i]])
                {
                    destino.Add(clave);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Groups the current and the previous items by chunk, then marks every chunk whose two
    /// sequences differ by T's default equality. An item that moves between chunks marks both the
    /// chunk it left and the chunk it entered, because one side changes in each.
    /// </summary>
    private static void AgregarChunksDistintos<T>(
        HashSet<(int X, int Y)> destino,
        IReadOnlyList<T> actuales,
        IReadOnlyList<T> previos,
        Func<T, (int X, int Y)> chunkDe)
    {
        var grupos = new Dictionary<(int X, int Y), (List<T> Actual, List<T> Previo)>();
        foreach (var item in actuales)
        {
            var chunk = chunkDe(item);
            if (!grupos.TryGetValue(chunk, out var grupo))
                grupos[chunk] = grupo = ([], []);
            grupo.Actual.Add(item);
        }
        foreach (var item in previos)
        {
            var chunk = chunkDe(item);
            if (!grupos.TryGetValue(chunk, out var grupo))
                grupos[chunk] = grupo = ([], []);
            grupo.Previo.Add(item);
        }
        foreach (var (chunk, grupo) in grupos)
        {
            if (!grupo.Actual.SequenceEqual(grupo.Previo))
                destino.Add(chunk);
        }
    }

    /// <summary>
    /// Crops the plane to the chunk at (x, y), trimmed to the map, and requires the crop to fit in
    /// one message. For a side L and a map width of 1.5L, the chunk at x = L is only 0.5L wide.
    /// </summary>
    private void ValidarChunk(MapaZona mapa, int x, int y, MemoryStream memoria)
    {
        try
        {
            RecortarA(
                    x,
                    y,
                    Math.Min(ChunkMapa.Lado, mapa.Ancho - x),
                    Math.Min(ChunkMapa.Lado, mapa.Alto - y))
                .ExigirCabeEnMensaje(memoria);
        }
        catch (InvalidOperationException error)
        {
            // Rethrows with the map id, chunk origin and floor added to the message, keeping the
            // original error as inner exception.
            throw new InvalidOperationException(
                $"El chunk de '{mapa.Id}' en ({x},{y}), piso {mapa.Piso}, " +
                $"no cabe: {error.Message}", error);
        }
    }

    /// <summary>
    /// Reads a stamp object: asset, capa, x, y, ancho and alto are required through GetProperty (a
    /// missing field throws KeyNotFoundException, which the caller wraps), and solido and variante
    /// default to false and 0. Unknown fields are ignored here, unlike the ExigirObjeto checks for
    /// props and terrain.
    /// </summary>
    private static StampVisual LeerStamp(JsonElement stamp)
    {
        if (stamp.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Cada stamp del plano visual debe ser un objeto.");
        return new StampVisual(
            stamp.GetProperty("asset").GetString()
                ?? throw new InvalidDataException("Un stamp necesita asset."),
            CatalogoPiezasVisuales.LeerCapa(stamp.GetProperty("capa").GetString() ?? ""),
            stamp.GetProperty("x").GetInt32(),
            stamp.GetProperty("y").GetInt32(),
            stamp.GetProperty("ancho").GetInt32(),
            stamp.GetProperty("alto").GetInt32(),
            stamp.TryGetProperty("solido", out var solido) && solido.GetBoolean(),
            stamp.TryGetProperty("variante", out var variante) ? variante.GetInt32() : 0);
    }

    /// <summary>
    /// Reads a light: all five fields are required, and the coordinates, radius and energy are read
    /// as float.
    /// </summary>
    private static LuzVisual LeerLuz(JsonElement luz)
    {
        if (luz.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Cada luz del plano visual debe ser un objeto.");
        return new LuzVisual(
            luz.GetProperty("x").GetSingle(),
            luz.GetProperty("y").GetSingle(),
            luz.GetProperty("radio").GetSingle(),
            luz.GetProperty("color").GetString()
                ?? throw new InvalidDataException("Una luz necesita color."),
            luz.GetProperty("energia").GetSingle());
    }

    /// <summary>
    /// A roof must be an array of exactly four integers in the order x, y, ancho, alto.
    /// </summary>
    private static TejadoVisual LeerTejado(JsonElement tejado)
    {
        if (tejado.ValueKind != JsonValueKind.Array || tejado.GetArrayLength() != 4)
            throw new InvalidDataException("Cada tejado debe ser [x, y, ancho, alto].");
        var valores = tejado.EnumerateArray().Select(p => Entero(p, "tejado")).ToArray();
        return new TejadoVisual(valores[0], valores[1], valores[2], valores[3]);
    }

    /// <summary>
    /// Reads one prop written out in full: every field except rotacionCuartos and tejado is
    /// required, even the ones that have defaults in the palette form read by ExpandirTramosProps.
    /// </summary>
    private static PropVisual LeerProp(JsonElement prop)
    {
        var o = ExigirObjeto(prop, "prop", new[]
        {
            "pieza", "asset", "banco", "capa", "x", "y", "ancho", "alto",
            "anclaPiesX", "anclaPiesY", "variante", "rotacionCuartos", "tejado"
        }, "pieza", "asset", "banco", "capa", "x", "y", "ancho", "alto",
           "anclaPiesX", "anclaPiesY", "variante");
        // Only the two bank tokens "stamp" and "suelo_legacy" are accepted; any other text throws
        // and names the bad value.
        var banco = Texto(o["banco"], "banco") switch
        {
            "stamp" => BancoPiezaVisual.Stamp,
            "suelo_legacy" => BancoPiezaVisual.SueloLegacy,
            var otro => throw new InvalidDataException(
                $"Banco visual desconocido '{otro}'.")
        };
        // The two text arguments after the rotation are passed as empty strings, just as
        // ExpandirTramosProps does.
        return new PropVisual(
            Texto(o["pieza"], "pieza"),
            Texto(o["asset"], "asset"),
            banco,
            CatalogoPiezasVisuales.LeerCapa(Texto(o["capa"], "capa")),
            Numero(o["x"], "x"),
            Numero(o["y"], "y"),
            Numero(o["ancho"], "ancho"),
            Numero(o["alto"], "alto"),
            Numero(o["anclaPiesX"], "anclaPiesX"),
            Numero(o["anclaPiesY"], "anclaPiesY"),
            Entero(o["variante"], "variante"),
            o.TryGetValue("rotacionCuartos", out var rotacion)
                ? Entero(rotacion, "rotacionCuartos") : 0,
            "", "",
            o.TryGetValue("tejado", out var tejado) && Booleano(tejado, "tejado"));
    }

    /// <summary>
    /// Rebuilds terrain cells from a palette and runs. The whole palette is read first, so a run
    /// can refer to any entry by its position in the palette. Each run [tipo, x, y, largo] becomes
    /// largo cells on row y starting at x; [2, 10, 5, 3] gives cells (10,5), (11,5) and (12,5), all
    /// copied from palette entry 2.
    /// </summary>
    private static IReadOnlyList<CeldaTerrenoVisual> ExpandirTramos(
        JsonElement paletaJson, JsonElement tramosJson)
    {
        if (paletaJson.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("La paleta del plano visual debe ser una lista.");
        if (tramosJson.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Los tramos del plano visual deben ser una lista.");

        var paleta = new List<TipoTerreno>();
        foreach (var item in paletaJson.EnumerateArray())
        {
            // A palette entry requires every field but rotacionCuartos, which defaults to 0.
            var campos = ExigirObjeto(item, "tipo de paleta", new[]
            {
                "pieza", "asset", "banco", "variante", "transicion", "rotacionCuartos"
            }, "pieza", "asset", "banco", "variante", "transicion");
            paleta.Add(new TipoTerreno(
                Texto(campos["pieza"], "pieza"),
                Texto(campos["asset"], "asset"),
                Texto(campos["banco"], "banco") switch
                {
                    "stamp" => BancoPiezaVisual.Stamp,
                    "suelo_legacy" => BancoPiezaVisual.SueloLegacy,
                    var otro => throw new InvalidDataException(
                        $"Banco visual desconocido '{otro}'.")
                },
                Entero(campos["variante"], "variante"),
                CatalogoPiezasVisuales.LeerTransicion(
                    Texto(campos["transicion"], "transicion")),
                campos.TryGetValue("rotacionCuartos", out var rotacion)
                    ? Entero(rotacion, "rotacionCuartos") : 0));
        }

        var celdas = new List<CeldaTerrenoVisual>();
        foreach (var item in tramosJson.EnumerateArray())
        {
            // A run must have three or four elements; a missing fourth element means length 1.
            if (item.ValueKind != JsonValueKind.Array ||
                item.GetArrayLength() is not 3 and not 4)
                throw new InvalidDataException(
                    "Cada tramo de terreno debe ser [tipo, x, y] o [tipo, x, y, largo].");
            var valores = item.EnumerateArray().ToArray();
            var tipo = Entero(valores[0], "tipo de tramo");
            var x = Entero(valores[1], "x de tramo");
            var y = Entero(valores[2], "y de tramo");
            var largo = valores.Length == 4
                ? Entero(valores[3], "largo de tramo") : 1;
            // The type must be a valid palette position: with 3 entries only 0, 1 and 2 pass.
            if (tipo < 0 || tipo >= paleta.Count)
                throw new InvalidDataException(
                    $"El tramo apunta al tipo {tipo} y la paleta tiene {paleta.Count}.");
            // Each run is bounded, so one entry can add at most 4096 cells; runs that overlap are
            // not caught here, but the constructor's duplicate check rejects them.
            if (largo <= 0 || largo > MaximoLargoTramo)
                throw new InvalidDataException(
                    $"El largo de tramo {largo} esta fuera de 1..{MaximoLargoTramo}.");
            var plantilla = paleta[tipo];
            for (int offset = 0; offset < largo; offset++)
            {
                celdas.Add(new CeldaTerrenoVisual(
                    plantilla.Pieza, plantilla.Asset, plantilla.Banco,
                    x + offset, y, plantilla.Variante,
                    plantilla.Transicion, plantilla.RotacionCuartos));
            }
        }
        return celdas;
    }

    /// <summary>
    /// Rebuilds props from a palette and runs, like ExpandirTramos, except that coordinates are
    /// floats and most palette fields are optional with defaults. Run [0, 2.5, 4, 3] gives props at
    /// x = 2.5, 3.5 and 4.5 on y = 4.
    /// </summary>
    private static IReadOnlyList<PropVisual> ExpandirTramosProps(
        JsonElement paletaJson, JsonElement tramosJson)
    {
        if (paletaJson.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("La paleta de props debe ser una lista.");
        if (tramosJson.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Los tramos de props deben ser una lista.");

        var paleta = new List<TipoProp>();
        foreach (var item in paletaJson.EnumerateArray())
        {
            // Only pieza, asset and capa are required; the defaults below match the values that
            // EscribirJson leaves out.
            var campos = ExigirObjeto(item, "tipo de prop", new[]
            {
                "pieza", "asset", "banco", "capa", "ancho", "alto",
                "anclaPiesX", "anclaPiesY", "variante", "rotacionCuartos", "tejado"
            }, "pieza", "asset", "capa");
            paleta.Add(new TipoProp(
                Texto(campos["pieza"], "pieza"),
                Texto(campos["asset"], "asset"),
                campos.TryGetValue("banco", out var banco)
                    ? Texto(banco, "banco") switch
                    {
                        "stamp" => BancoPiezaVisual.Stamp,
                        "suelo_legacy" => BancoPiezaVisual.SueloLegacy,
                        var otro => throw new InvalidDataException(
                            $"Banco visual desconocido '{otro}'.")
                    }
                    : BancoPiezaVisual.Stamp,
                CatalogoPiezasVisuales.LeerCapa(Texto(campos["capa"], "capa")),
                campos.TryGetValue("ancho", out var ancho)
                    ? Numero(ancho, "ancho") : 1f,
                campos.TryGetValue("alto", out var alto)
                    ? Numero(alto, "alto") : 1f,
                campos.TryGetValue("anclaPiesX", out var ax)
                    ? Numero(ax, "anclaPiesX") : 0f,
                campos.TryGetValue("anclaPiesY", out var ay)
                    ? Numero(ay, "anclaPiesY") : 0f,
                campos.TryGetValue("variante", out var variante)
                    ? Entero(variante, "variante") : 0,
                campos.TryGetValue("rotacionCuartos", out var rotacion)
                    ? Entero(rotacion, "rotacionCuartos") : 0,
                campos.TryGetValue("tejado", out var tejado) && Booleano(tejado, "tejado")));
        }

        var instancias = new List<PropVisual>();
        foreach (var item in tramosJson.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Array ||
                item.GetArrayLength() is not 3 and not 4)
                throw new InvalidDataException(
                    "Cada tramo de props debe ser [tipo, x, y] o [tipo, x, y, largo].");
            var valores = item.EnumerateArray().ToArray();
            var tipo = Entero(valores[0], "tipo de tramo de props");
            var x = Numero(valores[1], "x de tramo de props");
            var y = Numero(valores[2], "y de tramo de props");
            var largo = valores.Length == 4
                ? Entero(valores[3], "largo de tramo de props") : 1;
            if (tipo < 0 || tipo >= paleta.Count)
                throw new InvalidDataException(
                    $"El tramo de props apunta al tipo {tipo} y la paleta tiene {paleta.Count}.");
            if (largo <= 0 || largo > MaximoLargoTramo)
                throw new InvalidDataException(
                    $"El largo de tramo de props {largo} esta fuera de 1..{MaximoLargoTramo}.");
            var plantilla = paleta[tipo];
            // Only pieces one tile wide may be chained, because each copy steps exactly 1 along x;
            // this is the same rule ComprimirProps follows when it builds runs.
            if (largo > 1 && plantilla.Ancho != 1f)
                throw new InvalidDataException(
                    $"El tramo de props encadena la pieza '{plantilla.Pieza}', que mide " +
                    $"{plantilla.Ancho} de ancho: solo se encadenan piezas de una casilla.");
            for (int offset = 0; offset < largo; offset++)
            {
                instancias.Add(new PropVisual(
                    plantilla.Pieza, plantilla.Asset, plantilla.Banco, plantilla.Capa,
                    x + offset, y, plantilla.Ancho, plantilla.Alto,
                    plantilla.AnclaPiesX, plantilla.AnclaPiesY, plantilla.Variante,
                    plantilla.RotacionCuartos, "", "",
                    plantilla.Tejado));
            }
        }
        return instancias;
    }

    /// <summary>
    /// La pieza, la unidad visual y la rotacion son identidad: dos props que las
    /// compartan usan la misma entrada de paleta.
    /// </summary>
    private readonly record struct TipoProp(
        string Pieza,
        string Asset,
        BancoPiezaVisual Banco,
        CapaVisual Capa,
        float Ancho,
        float Alto,
        float AnclaPiesX,
        float AnclaPiesY,
        int Variante,
        int RotacionCuartos,
        bool Tejado);

    /// <summary>
    /// Un tramo de props hereda la unidad visual y la rotacion de su pieza de paleta y
    /// solo guarda el origen y el largo.
    /// </summary>
    private readonly record struct TramoProp(int Tipo, float X, float Y, int Largo);

    /// <summary>
    /// Builds the palette key of a prop: every field except the position, so two props that differ
    /// only in where they stand share one palette entry.
    /// </summary>
    private static TipoProp TipoDe(PropVisual prop) => new(
        prop.Pieza,
        prop.Asset,
        prop.Banco,
        prop.Capa,
        prop.Ancho,
        prop.Alto,
        prop.AnclaPiesX,
        prop.AnclaPiesY,
        prop.Variante,
        prop.RotacionCuartos,
        prop.Tejado);

    /// <summary>
    /// Encadena hacia la derecha props consecutivos del mismo tipo. Las piezas de ancho
    /// no unitario quedan sueltas.
    /// </summary>
    private static (IReadOnlyList<TipoProp> Paleta, IReadOnlyList<TramoProp> Tramos)
        ComprimirProps(IReadOnlyList<PropVisual> props)
    {
        // Palette entries are numbered in order of first appearance, and the dictionary finds an
        // existing entry's number without scanning the palette.
        var indices = new Dictionary<TipoProp, int>();
        var paleta = new List<TipoProp>();
        var tramos = new List<TramoProp>();
        int indice = 0;
        // Greedy pass over the props in list order: a run grows only while the very next prop in
        // the list is on the same Y, exactly one further along X and of the same type. Props of
        // type A at (3,7), (4,7), (5,7) and (9,7) give runs [0,3,7,3] and [0,9,7]. Because the
        // order never changes, expanding the runs rebuilds the same sequence.
        while (indice < props.Count)
        {
            var prop = props[indice];
            var tipo = TipoDe(prop);
            if (!indices.TryGetValue(tipo, out int tipoIndice))
            {
                tipoIndice = paleta.Count;
                indices[tipo] = tipoIndice;
                paleta.Add(tipo);
            }
            int largo = 1;
            // Props wider than one tile always get a run of length 1, matching the reader's
            // refusal to chain them.
            if (tipo.Ancho == 1f)
            {
                while (indice + largo < props.Count &&
                       props[indice + largo].Y == prop.Y &&
                       props[indice + largo].X == prop.X + largo &&
                       TipoDe(props[indice + largo]) == tipo)
                {
                    largo++;
                }
            }
            // Compares X by exact float equality; steps of 1 from values like 3.5 stay exact, so
            // such runs still form.
            tramos.Add(new TramoProp(tipoIndice, prop.X, prop.Y, largo));
            indice += largo;
        }
        return (paleta, tramos);
    }

    /// <summary>
    /// Identidad de una entrada de la paleta de terreno.
    /// </summary>
    private readonly record struct TipoTerreno(
        string Pieza,
        string Asset,
        BancoPiezaVisual Banco,
        int Variante,
        TransicionTerrenoVisual Transicion,
        int RotacionCuartos);

    /// <summary>
    /// Hands each cell to CompresionTerreno.Comprimir as (type, x, y); the runs it returns expose
    /// Tipo, X, Y and Largo, which EscribirJson writes.
    /// </summary>
    private static (
        IReadOnlyList<TipoTerreno> Paleta,
        IReadOnlyList<TramoTerrenoAutor> Tramos) ComprimirTerreno(
        IReadOnlyList<CeldaTerrenoVisual> terreno)
        => CompresionTerreno.Comprimir(terreno.Select(c => (
            new TipoTerreno(c.Pieza, c.Asset, c.Banco, c.Variante, c.Transicion, c.RotacionCuartos),
            c.X,
            c.Y)));

    /// <summary>
    /// Reads one terrain cell written out in full; all fields but rotacionCuartos are required and
    /// unknown fields are rejected.
    /// </summary>
    private static CeldaTerrenoVisual LeerTerreno(JsonElement celda)
    {
        var o = ExigirObjeto(celda, "celda de terreno", new[]
        {
            "pieza", "asset", "banco", "x", "y", "variante", "transicion", "rotacionCuartos"
        }, "pieza", "asset", "banco", "x", "y", "variante", "transicion");
        var banco = Texto(o["banco"], "banco") switch
        {
            "stamp" => BancoPiezaVisual.Stamp,
            "suelo_legacy" => BancoPiezaVisual.SueloLegacy,
            var otro => throw new InvalidDataException(
                $"Banco visual desconocido '{otro}'.")
        };
        return new CeldaTerrenoVisual(
            Texto(o["pieza"], "pieza"),
            Texto(o["asset"], "asset"),
            banco,
            Entero(o["x"], "x"),
            Entero(o["y"], "y"),
            Entero(o["variante"], "variante"),
            CatalogoPiezasVisuales.LeerTransicion(Texto(o["transicion"], "transicion")),
            o.TryGetValue("rotacionCuartos", out var rotacion)
                ? Entero(rotacion, "rotacionCuartos") : 0);
    }

    /// <summary>
    /// Concatena planos en el orden recibido; los tejados repetidos se descartan y el
    /// resultado no lleva ambiente.
    /// </summary>
    public static PlanoVisualZona Unir(IEnumerable<PlanoVisualZona> planos)
    {
        // Concatenates planes in the order given; the combined lists go through the public
        // constructor, so terrain cells that repeat across planes throw there.
        ArgumentNullException.ThrowIfNull(planos);
        // Null planes are skipped; when nothing is left the shared empty plane is returned.
        var entrada = planos.Where(p => p is not null).ToArray();
        if (entrada.Length == 0)
            return PlanoVisualZona.Vacio;
        // Version, biome and seed come from the first plane with a non-empty biome, or from the
        // first plane when every biome is empty.
        var primero = entrada.FirstOrDefault(p => p.Bioma.Length > 0) ?? entrada[0];
        var terreno = entrada.SelectMany(p => p.Terreno).ToArray();
        // The first non-empty hash is used; the hashes of the other planes are not compared with
        // it.
        var huella = entrada.Select(p => p.CatalogoSha256).FirstOrDefault(h => h.Length > 0) ?? "";
        // Ambient is not passed, so the result's ambient is null; repeated roofs are dropped with
        // Distinct, which uses TejadoVisual's equality.
        return new PlanoVisualZona(
            primero.Version,
            primero.Bioma,
            primero.Semilla,
            entrada.SelectMany(p => p.Stamps).ToArray(),
            entrada.SelectMany(p => p.Luces).ToArray(),
            entrada.SelectMany(p => p.Props).ToArray(),
            terreno.Length == 0 ? "" : huella,
            terreno,
            entrada.SelectMany(p => p.Tejados).Distinct().ToArray());
    }

    /// <summary>
    /// Returns a new plane holding the elements whose anchor falls in the half-open box [minimoX,
    /// minimoX+ancho) × [minimoY, minimoY+alto). An element that starts inside but reaches past the
    /// edge is kept whole; one that starts outside is dropped even if it reaches in.
    /// </summary>
    public PlanoVisualZona RecortarA(int minimoX, int minimoY, int ancho, int alto)
    {
        if (ancho < 0) throw new ArgumentOutOfRangeException(nameof(ancho));
        if (alto < 0) throw new ArgumentOutOfRangeException(nameof(alto));
        // The upper bounds are computed as long so that a start near int.MaxValue plus a width
        // cannot overflow.
        long maximoX = (long)minimoX + ancho;
        long maximoY = (long)minimoY + alto;
        bool Within(double x, double y) => x >= minimoX && x < maximoX && y >= minimoY && y < maximoY;
        var stamps = Stamps.Where(s => Within(s.X, s.Y)).ToArray();
        var luces = Luces.Where(l => Within(l.X, l.Y)).ToArray();
        // When the box sits inside a single chunk and starts on its origin, the chunk indices give
        // the candidates, which avoids scanning every prop and cell; any other box falls back to
        // scanning the full lists.
        var dentro = minimoX % ChunkMapa.Lado == 0 &&
                     minimoY % ChunkMapa.Lado == 0 &&
                     ancho <= ChunkMapa.Lado &&
                     alto <= ChunkMapa.Lado;
        var candidatosProps = dentro
            ? IndicesPropsDelChunk(minimoX / ChunkMapa.Lado, minimoY / ChunkMapa.Lado)
                .Select(i => Props[i])
            : Props;
        // The Within filter still runs on indexed candidates, because a box narrower than the
        // chunk, such as one trimmed at the map edge, covers only part of it.
        var props = candidatosProps.Where(p => Within(p.X, p.Y)).ToArray();
        var candidatosTerreno = dentro
            ? IndicesTerrenoDelChunk(minimoX / ChunkMapa.Lado, minimoY / ChunkMapa.Lado)
                .Select(i => Terreno[i])
            : Terreno;
        var terreno = candidatosTerreno.Where(c => Within(c.X, c.Y)).ToArray();
        var tejados = Tejados.Where(t => Within(t.X, t.Y)).ToArray();
        // The hash is kept only when some terrain survives, following the rule that the hash is
        // empty for a plane with no terrain; the ambient is carried over unchanged.
        return new PlanoVisualZona(Version, Bioma, Semilla, stamps, luces, props,
                                   terreno.Length == 0 ? string.Empty : CatalogoSha256,
                                   terreno, tejados, Ambiente);
    }

    /// <summary>
    /// Exige que el ancla de cada elemento caiga dentro del chunk, recortado al mapa.
    /// </summary>
    internal void ValidarPropiedadDeChunk(CoordenadaChunk chunk, int anchoMapa, int altoMapa)
    {
        // The chunk's box is clipped to the map size, so an edge chunk rejects anchors past the
        // map edge even if they are still within a full chunk side.
        int minimoX = chunk.OrigenX;
        int minimoY = chunk.OrigenY;
        long maximoX = Math.Min(minimoX + (long)ChunkMapa.Lado, anchoMapa);
        long maximoY = Math.Min(minimoY + (long)ChunkMapa.Lado, altoMapa);
        // The box is half-open: an anchor exactly on maximoX or maximoY belongs to the next chunk
        // and throws here.
        bool Within(double x, double y) =>
            x >= minimoX && x < maximoX && y >= minimoY && y < maximoY;
        void ExigirAncla(double x, double y)
        {
            if (!Within(x, y))
                throw new ArgumentException(
                    $"El ancla ({x},{y}) del plano visual no pertenece al chunk {chunk}.",
                    nameof(chunk));
        }

        // Only anchors are checked, so a stamp or roof that starts inside may still extend past
        // the chunk.
        foreach (var celda in Terreno) ExigirAncla(celda.X, celda.Y);
        foreach (var prop in Props) ExigirAncla(prop.X, prop.Y);
        foreach (var stamp in Stamps) ExigirAncla(stamp.X, stamp.Y);
        foreach (var luz in Luces) ExigirAncla(luz.X, luz.Y);
        foreach (var tejado in Tejados) ExigirAncla(tejado.X, tejado.Y);
    }

    /// <summary>
    /// Builds the props index once using double-checked locking: a cheap null test without the
    /// lock, then the same test again under the lock in case another thread finished first. The
    /// terrain index is made sure of first, so afterwards both exist.
    /// </summary>
    private void AsegurarIndice()
    {
        AsegurarIndiceTerreno();
        if (_propsPorChunk is not null)
            return;
        lock (_candadoIndice)
        {
            if (_propsPorChunk is not null)
                return;
            // The dictionary is filled completely before it is assigned to the field, so other
            // threads never see a partial index.
            var indice = new Dictionary<(int X, int Y), List<int>>();
            for (int i = 0; i < Props.Count; i++)
            {
                var clave = ChunkDe(Props[i].X, Props[i].Y);
                if (!indice.TryGetValue(clave, out var bucket))
                    indice[clave] = bucket = [];
                bucket.Add(i);
            }
            _propsPorChunk = indice;
        }
    }

    /// <summary>
    /// Agrupa los indices del terreno por chunk, conservando el orden original.
    /// </summary>
    private static Dictionary<(int X, int Y), List<int>> IndexarTerreno(
        IReadOnlyList<CeldaTerrenoVisual> terreno)
    {
        // Plain integer division equals the floor used by ChunkDe here, because the constructor
        // already rejects negative terrain coordinates.
        static int Grueso(int valor) => checked(valor / ChunkMapa.Lado);
        // Dos pasadas: se cuentan las celdas de cada chunk y cada lista se reserva
        // con su tamaño exacto.
        int maximoX = 0, maximoY = 0;
        // Finds the largest X and Y to size a dense table of chunks; with no terrain both stay 0
        // and the table has a single slot.
        foreach (var celda in terreno)
        {
            if (celda.X > maximoX) maximoX = celda.X;
            if (celda.Y > maximoY) maximoY = celda.Y;
        }
        // Example: with largest X = 3L-1 and largest Y = L for chunk side L, there are 3 columns
        // and 2 rows, so 6 slots.
        int columnas = Grueso(maximoX) + 1;
        int filas = Grueso(maximoY) + 1;
        var conteos = new int[columnas * filas];
        foreach (var celda in terreno)
            conteos[Grueso(celda.Y) * columnas + Grueso(celda.X)]++;
        var grupos = new List<int>[conteos.Length];
        // Second pass: add each cell position to its slot's list; increasing i keeps the original
        // order inside every chunk.
        for (int i = 0; i < terreno.Count; i++)
        {
            var celda = terreno[i];
            int posicion = Grueso(celda.Y) * columnas + Grueso(celda.X);
            (grupos[posicion] ??= new List<int>(conteos[posicion])).Add(i);
        }
        var indice = new Dictionary<(int X, int Y), List<int>>();
        // Slot i maps back to chunk (i % columnas, i / columnas); with 3 columns, slot 4 is chunk
        // (1,1). Slots with no cells are left out of the dictionary.
        for (int i = 0; i < grupos.Length; i++)
        {
            if (grupos[i] is { } grupo)
                indice[(i % columnas, i / columnas)] = grupo;
        }
        return indice;
    }

    /// <summary>
    /// Same lazy pattern for terrain alone; the ??= under the lock keeps a second thread from
    /// rebuilding an index that was just made.
    /// </summary>
    private void AsegurarIndiceTerreno()
    {
        if (_terrenoPorChunk is not null)
            return;
        lock (_candadoIndice)
        {
            _terrenoPorChunk ??= IndexarTerreno(Terreno);
        }
    }

    /// <summary>
    /// Checks stamps for their own values only: non-null, a valid asset, a defined layer, positive
    /// size and variant 0..15. Position against the map is left to ValidarEnMapa.
    /// </summary>
    private static void ValidarStamps(IReadOnlyList<StampVisual> stamps)
    {
        foreach (var stamp in stamps)
        {
            if (stamp is null)
                throw new ArgumentException("Un plano visual no puede contener stamps nulos.",
                                            nameof(stamps));
            if (!CatalogoPiezasVisuales.EsAsset(stamp.Asset))
                throw new ArgumentException($"El stamp '{stamp.Asset}' tiene un asset invalido.",
                                            nameof(stamps));
            if (!Enum.IsDefined(stamp.Capa))
                throw new ArgumentException(
                    $"El stamp '{stamp.Asset}' declara una capa invalida.", nameof(stamps));
            if (stamp.Ancho <= 0 || stamp.Alto <= 0)
                throw new ArgumentException(
                    $"El stamp '{stamp.Asset}' debe tener ancho y alto positivos.", nameof(stamps));
            if (stamp.Variante is < 0 or > 15)
                throw new ArgumentException(
                    $"El stamp '{stamp.Asset}' declara una variante fuera de 0..15.",
                    nameof(stamps));
        }
    }

    /// <summary>
    /// Roofs need a non-negative corner and a positive size; the right and bottom edges are checked
    /// against the map in ValidarEnMapa.
    /// </summary>
    private static void ValidarTejados(IReadOnlyList<TejadoVisual> tejados)
    {
        foreach (var tejado in tejados)
        {
            if (tejado is null)
                throw new ArgumentException("Un plano visual no puede contener tejados nulos.",
                                            nameof(tejados));
            if (tejado.X < 0 || tejado.Y < 0 || tejado.Ancho <= 0 || tejado.Alto <= 0)
                throw new ArgumentException(
                    $"El tejado en ({tejado.X},{tejado.Y}) requiere esquina no negativa y tamano positivo.",
                    nameof(tejados));
        }
    }

    /// <summary>
    /// Checks placement against a concrete map: stamps and roofs must lie fully inside it, solid
    /// stamps may cover only blocked tiles, and every terrain cell must be inside. Props and lights
    /// are not checked here.
    /// </summary>
    internal void ValidarEnMapa(MapaZona mapa)
    {
        ArgumentNullException.ThrowIfNull(mapa);

        foreach (var s in Stamps)
        {
            // The sums are done as long so a large position plus size cannot wrap and slip past
            // the bound.
            if (s.X < 0 || s.Y < 0 || (long)s.X + s.Ancho > mapa.Ancho
                || (long)s.Y + s.Alto > mapa.Alto)
                throw new ArgumentException(
                    $"El stamp '{s.Asset}' en ({s.X},{s.Y}) queda fuera del mapa.", nameof(mapa));
            if (!s.Solido)
                continue;
            // The bounds check above has passed, so s.Y + s.Alto and s.X + s.Ancho are within the
            // map and these int loops cannot overflow.
            for (int y = s.Y; y < s.Y + s.Alto; y++)
                for (int x = s.X; x < s.X + s.Ancho; x++)
                {
                    var posicion = new Posicion(x, y, mapa.Piso);
                    var casilla = mapa.CasillaEn(posicion);
                    // A tile that is anything but MapaZona.Bloqueado under a solid stamp fails,
                    // reporting the first such tile in row order.
                    if (casilla != MapaZona.Bloqueado)
                        throw new ArgumentException(
                            $"El stamp '{s.Asset}' en ({x},{y}) es solido sobre suelo transitable.",
                            nameof(mapa));
                }
        }
        foreach (var tejado in Tejados)
        {
            if ((long)tejado.X + tejado.Ancho > mapa.Ancho
                || (long)tejado.Y + tejado.Alto > mapa.Alto)
                throw new ArgumentException(
                    $"El tejado en ({tejado.X},{tejado.Y}) de {tejado.Ancho}x{tejado.Alto} queda fuera del mapa.",
                    nameof(mapa));
        }
        foreach (var celda in Terreno)
        {
            if (celda.X < 0 || celda.Y < 0 || celda.X >= mapa.Ancho || celda.Y >= mapa.Alto)
                throw new ArgumentException(
                    $"La celda de terreno '{celda.Pieza}' en ({celda.X},{celda.Y}) queda fuera del mapa.",
                    nameof(mapa));
        }
    }

    /// <summary>
    /// Lights need finite coordinates, radius and energy, a radius above zero and a color of the
    /// form #RRGGBB.
    /// </summary>
    private static void ValidarLuces(IReadOnlyList<LuzVisual> luces)
    {
        foreach (var luz in luces)
        {
            if (luz is null)
                throw new ArgumentException("Un plano visual no puede contener luces nulas.",
                                            nameof(luces));
            if (!float.IsFinite(luz.X) || !float.IsFinite(luz.Y)
                || !float.IsFinite(luz.Radio) || !float.IsFinite(luz.Energia))
                throw new ArgumentException("Las coordenadas y propiedades de una luz deben ser finitas.",
                                            nameof(luces));
            if (luz.Radio <= 0f)
                throw new ArgumentException("El radio de una luz debe ser positivo.", nameof(luces));
            if (string.IsNullOrEmpty(luz.Color) || !ColorValido.IsMatch(luz.Color))
                throw new ArgumentException(
                    $"El color de luz '{luz.Color}' no es hexadecimal RGB.", nameof(luces));
        }
    }

    /// <summary>
    /// Props need a valid piece reference and asset, defined bank and layer, finite geometry,
    /// positive size, non-negative anchors, variant 0..15 and rotation 0..3. Their position against
    /// the map is not checked.
    /// </summary>
    private static void ValidarProps(IReadOnlyList<PropVisual> props)
    {
        foreach (var prop in props)
        {
            if (prop is null)
                throw new ArgumentException("Un plano visual no puede contener props nulos.",
                                            nameof(props));
            if (!CatalogoPiezasVisuales.EsReferencia(prop.Pieza))
                throw new ArgumentException(
                    $"El prop declara una pieza invalida '{prop.Pieza}'.", nameof(props));
            if (!CatalogoPiezasVisuales.EsAsset(prop.Asset))
                throw new ArgumentException(
                    $"El prop '{prop.Pieza}' declara un asset invalido '{prop.Asset}'.", nameof(props));
            if (!Enum.IsDefined(prop.Banco) || !Enum.IsDefined(prop.Capa))
                throw new ArgumentException(
                    $"El prop '{prop.Pieza}' declara banco o capa invalidos.", nameof(props));
            if (!float.IsFinite(prop.X) || !float.IsFinite(prop.Y) || !float.IsFinite(prop.Ancho)
                || !float.IsFinite(prop.Alto) || !float.IsFinite(prop.AnclaPiesX)
                || !float.IsFinite(prop.AnclaPiesY))
                throw new ArgumentException(
                    $"El prop '{prop.Pieza}' requiere coordenadas y geometria finitas.", nameof(props));
            if (prop.Ancho <= 0f || prop.Alto <= 0f)
                throw new ArgumentException(
                    $"El prop '{prop.Pieza}' requiere tamano positivo.", nameof(props));
            if (prop.AnclaPiesX < 0f || prop.AnclaPiesY < 0f)
                throw new ArgumentException(
                    $"El prop '{prop.Pieza}' requiere anclas no negativas.", nameof(props));
            if (prop.Variante is < 0 or > 15)
                throw new ArgumentException(
                    $"El prop '{prop.Pieza}' declara variante fuera de 0..15.", nameof(props));
            if (prop.RotacionCuartos is < 0 or > 3)
                throw new ArgumentException(
                    $"El prop '{prop.Pieza}' declara rotacion fuera de 0..3.", nameof(props));
        }
    }

    /// <summary>
    /// Checks terrain in one pass: rejects negative coordinates and cells repeated at the same
    /// spot, and checks each distinct piece type against the catalog only once.
    /// </summary>
    private static void ValidarTerreno(IReadOnlyList<CeldaTerrenoVisual> terreno)
    {
        // The coordinate set sizes itself from all cells up front, so it must be built before the
        // loop starts adding to it.
        var coordenadas = new ConjuntoCoordenadas(terreno);
        var piezas = new HashSet<(string, string, BancoPiezaVisual,
                                  TransicionTerrenoVisual, int, int)>();
        CeldaTerrenoVisual? anterior = null;
        foreach (var celda in terreno)
        {
            // The negative check must come before Add, because the coordinate set's bounding box
            // ignores negative cells and would index outside its grid.
            if (celda.X < 0 || celda.Y < 0)
                throw new ArgumentException(
                    $"La celda de terreno '{celda.Pieza}' requiere coordenadas no negativas.",
                    nameof(terreno));
            if (!coordenadas.Add(celda.X, celda.Y))
                throw new ArgumentException(
                    $"La celda de terreno ({celda.X},{celda.Y}) esta duplicada.", nameof(terreno));
            // Las celdas consecutivas suelen repetir tipo: compararlas con la anterior
            // evita consultar el conjunto de piezas ya validadas.
            if (anterior is { } a
                && a.Pieza == celda.Pieza && a.Asset == celda.Asset
                && a.Banco == celda.Banco && a.Transicion == celda.Transicion
                && a.Variante == celda.Variante && a.RotacionCuartos == celda.RotacionCuartos)
            {
                // The run-repeat path still updates anterior, so a long run of one type is
                // compared only against its neighbor.
                anterior = celda;
                continue;
            }
            anterior = celda;
            // A type seen earlier, though not just before, is already validated and skips the
            // catalog checks below.
            if (!piezas.Add((celda.Pieza, celda.Asset, celda.Banco, celda.Transicion,
                             celda.Variante, celda.RotacionCuartos)))
            {
                continue;
            }
            if (!CatalogoPiezasVisuales.EsReferencia(celda.Pieza))
                throw new ArgumentException(
                    $"La celda de terreno declara una pieza invalida '{celda.Pieza}'.",
                    nameof(terreno));
            if (!CatalogoPiezasVisuales.EsAsset(celda.Asset))
                throw new ArgumentException(
                    $"La celda de terreno '{celda.Pieza}' declara un asset invalido '{celda.Asset}'.",
                    nameof(terreno));
            if (!Enum.IsDefined(celda.Banco) || !Enum.IsDefined(celda.Transicion))
                throw new ArgumentException(
                    $"La celda de terreno '{celda.Pieza}' declara banco o transicion invalidos.",
                    nameof(terreno));
            if (celda.RotacionCuartos is < 0 or > 3)
                throw new ArgumentException(
                    "La celda de terreno declara rotacion fuera de 0..3.", nameof(terreno));
            if (celda.Variante is < 0 or > 15)
                throw new ArgumentException(
                    $"La celda de terreno '{celda.Pieza}' declara variante fuera de 0..15.",
                    nameof(terreno));
        }
    }

    /// <summary>
    /// Shorthand in which the permitted fields are exactly the required ones, so the object must
    /// have those fields and no others.
    /// </summary>
    private static Dictionary<string, JsonElement> ExigirCampos(
        JsonElement objeto, string contexto, string[] requeridos)
        => ExigirObjeto(objeto, contexto, requeridos, requeridos);

    /// <summary>
    /// Reads a JSON object into a dictionary, rejecting non-objects, fields not in permitidos and
    /// repeated names (JsonElement itself keeps duplicates), then any missing required field. Names
    /// are compared ordinally, so case must match exactly.
    /// </summary>
    private static Dictionary<string, JsonElement> ExigirObjeto(
        JsonElement objeto, string contexto, string[] permitidos, params string[] requeridos)
    {
        if (objeto.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"Cada {contexto} debe ser un objeto.");
        var campos = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var propiedad in objeto.EnumerateObject())
        {
            if (Array.IndexOf(permitidos, propiedad.Name) < 0)
                throw new InvalidDataException(
                    $"Campo desconocido '{propiedad.Name}' en {contexto}.");
            if (!campos.TryAdd(propiedad.Name, propiedad.Value))
                throw new InvalidDataException(
                    $"Campo duplicado '{propiedad.Name}' en {contexto}.");
        }
        foreach (var requerido in requeridos)
        {
            if (!campos.ContainsKey(requerido))
                throw new InvalidDataException($"Falta '{requerido}' en {contexto}.");
        }
        return campos;
    }

    /// <summary>
    /// Accepts only a JSON string; a JSON null or any other kind throws InvalidDataException with
    /// the field name.
    /// </summary>
    private static string Texto(JsonElement e, string campo)
    {
        if (e.ValueKind == JsonValueKind.String && e.GetString() is { } texto)
            return texto;
        throw new InvalidDataException($"'{campo}' debe ser texto.");
    }

    /// <summary>
    /// Accepts only a JSON number that TryGetSingle can read as a float.
    /// </summary>
    private static float Numero(JsonElement e, string campo)
    {
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetSingle(out var valor))
            throw new InvalidDataException($"'{campo}' debe ser numero finito representable.");
        return valor;
    }

    /// <summary>
    /// Accepts only a JSON number that fits an int exactly; a value such as 1.5 is rejected.
    /// </summary>
    private static int Entero(JsonElement e, string campo)
    {
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetInt32(out var valor))
            throw new InvalidDataException($"'{campo}' debe ser entero.");
        return valor;
    }

    /// <summary>
    /// Accepts only the literals true and false; 0, 1 and "true" are rejected.
    /// </summary>
    private static bool Booleano(JsonElement e, string campo)
    {
        if (e.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException($"'{campo}' debe ser booleano.");
        return e.GetBoolean();
    }

    /// <summary>
    /// Conjunto de coordenadas del terreno: una rejilla de booleanos sobre la caja
    /// envolvente cuando es pequeña, y un hash cuando no lo es.
    /// </summary>
    private sealed class ConjuntoCoordenadas
    {
        /// <summary>
        /// Largest bounding box kept as a grid: 16 × 1024 × 1024 = 16,777,216 one-byte cells.
        /// </summary>
        private const long MaximoRejilla = 16L * 1024 * 1024;
        /// <summary>
        /// Empty when the set uses the hash instead, or when no cell has non-negative coordinates.
        /// </summary>
        private readonly bool[] _rejilla;
        private readonly long _ancho;
        private readonly int _minimoX, _minimoY;
        /// <summary>
        /// Non-null only when the bounding box is too large for the grid; Add then uses it.
        /// </summary>
        private readonly HashSet<(int X, int Y)>? _conjunto;

        /// <summary>
        /// Computes the bounding box of the non-negative cells and chooses grid or hash. Negative
        /// cells are skipped, because ValidarTerreno rejects them before ever calling Add.
        /// </summary>
        public ConjuntoCoordenadas(IReadOnlyList<CeldaTerrenoVisual> terreno)
        {
            int minimoX = int.MaxValue, minimoY = int.MaxValue;
            int maximoX = -1, maximoY = -1;
            foreach (var celda in terreno)
            {
                if (celda.X < 0 || celda.Y < 0)
                    continue;
                minimoX = Math.Min(minimoX, celda.X);
                minimoY = Math.Min(minimoY, celda.Y);
                maximoX = Math.Max(maximoX, celda.X);
                maximoY = Math.Max(maximoY, celda.Y);
            }
            // No non-negative cells means an empty grid; Add is never reached in that case.
            if (maximoX < 0)
            {
                _rejilla = [];
                return;
            }
            // Width and height are computed as long so a box close to int.MaxValue wide does not
            // overflow.
            _ancho = (long)maximoX - minimoX + 1;
            long alto = (long)maximoY - minimoY + 1;
            // Example: a 5000 by 4000 box is 20,000,000 cells, above the limit, so a hash set
            // sized to the terrain count is used instead.
            if (_ancho * alto > MaximoRejilla)
            {
                _conjunto = new HashSet<(int X, int Y)>(terreno.Count);
                return;
            }
            (_minimoX, _minimoY, _rejilla) = (minimoX, minimoY, new bool[_ancho * alto]);
        }

        /// <summary>
        /// Returns false when the coordinate was already present, which ValidarTerreno reports as a
        /// duplicate cell.
        /// </summary>
        public bool Add(int x, int y)
        {
            if (_conjunto is not null)
                return _conjunto.Add((x, y));
            // Row-major offset inside the box: with a minimum of (10,20) and a width of 5, (12,22)
            // maps to 2 × 5 + 2 = 12.
            ref bool casilla = ref _rejilla[((long)y - _minimoY) * _ancho + (x - _minimoX)];
            if (casilla)
                return false;
            casilla = true;
            return true;
        }
    }
}

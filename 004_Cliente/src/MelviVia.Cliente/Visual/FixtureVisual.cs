/*
 * Loads a named visual test snapshot from JSON, checks every part of it before building an
 * immutable object, and turns a live connection state into a SHA-256 fingerprint of canonical
 * JSON. Loading goes from IdPedido or a caller's id through Cargar or DesdeTexto into DesdeJson,
 * which reads fields with small strict helpers; ValidarEstado then rejects any inconsistent map,
 * player, entity, inventory, equipment or skill data before the constructor runs. Two resource
 * checks follow the same references: ValidarRecursosVisuales uses the loaded Godot banks, and
 * ValidarTextoDerivado goes to disk with bounded reads and a PNG chunk walker written in C#.
 * HuellaEstadoPublico and EscribirAdicionesVisuales write fields in a fixed order, and entities
 * and equipment are sorted, so equal states give equal hashes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;
using GodotFileAccess = Godot.FileAccess;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Visual;

/// <summary>
/// Snapshot JSON unico del mapa. Solo se construye ya validado y sus filas no cambian.
/// </summary>
public sealed class FixtureVisual
{
    /// <summary>
    /// Anchored pattern for 1 to 64 lowercase ASCII letters, digits or underscores. It is reused
    /// for fixture ids, object ids and skill names, so "Roca", "a-b", "a.b" and the empty string
    /// all fail.
    /// </summary>
    private static readonly Regex IdSeguro = new("^[a-z0-9_]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Private, and only DesdeJson calls it, after ValidarEstado has passed, so an instance never
    /// exists in an unchecked state. The lists are stored as received and exposed only as read-only
    /// interfaces.
    /// </summary>
    private FixtureVisual(string id, MapaZona mapa, JugadorFixture jugador, Posicion centroCamara,
        IReadOnlyList<EntidadFixture> entidades, IReadOnlyList<LineaInventario> inventario,
        IReadOnlyList<PiezaEquipada> equipo, IReadOnlyList<string> habilidades)
    {
        Id = id;
        Mapa = mapa;
        Jugador = jugador;
        CentroCamara = centroCamara;
        Entidades = entidades;
        Inventario = inventario;
        Equipo = equipo;
        Habilidades = habilidades;
    }

    public string Id { get; }
    public MapaZona Mapa { get; }
    public JugadorFixture Jugador { get; }
    /// <summary>
    /// Always equal to Jugador.Posicion, because ValidarEstado rejects any other camera centre.
    /// </summary>
    public Posicion CentroCamara { get; }
    public IReadOnlyList<EntidadFixture> Entidades { get; }
    public IReadOnlyList<LineaInventario> Inventario { get; }
    public IReadOnlyList<PiezaEquipada> Equipo { get; }
    public IReadOnlyList<string> Habilidades { get; }

    /// <summary>Huella conservadora del snapshot y del mapa visual inyectados.</summary>
    internal static string HuellaEstadoPublico(ConexionServidor estado)
    {
        // A state without a map throws before any JSON is written. The result is the lowercase hex
        // SHA-256 of the compact UTF-8 JSON built below, 64 characters long.
        ArgumentNullException.ThrowIfNull(estado);
        var mapa = estado.Mapa ?? throw new InvalidOperationException("No se puede firmar un estado sin mapa.");
        // The writer must be disposed, which flushes its pending bytes, before WrittenSpan is
        // hashed; the using block closes before the return for that reason, and hashing inside it
        // could miss buffered output.
        var buffer = new ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            // Root layout version. A change to the field layout below should come with a new
            // number here, so old and new hashes are not compared as equals.
            json.WriteNumber("version", 1);
            json.WritePropertyName("mapa");
            json.WriteStartObject();
            json.WriteString("id", mapa.Id);
            json.WriteNumber("piso", mapa.Piso);
            json.WriteNumber("ancho", mapa.Ancho);
            json.WriteNumber("alto", mapa.Alto);
            json.WritePropertyName("filas");
            json.WriteStartArray();
            // Rows are rebuilt cell by cell from AdornoEn on the map's own floor, one character
            // per cell. For example, Ancho 3 and Alto 2 give two strings of length 3.
            for (int y = 0; y < mapa.Alto; y++)
            {
                char[] fila = new char[mapa.Ancho];
                for (int x = 0; x < mapa.Ancho; x++)
                    fila[x] = mapa.AdornoEn(new Posicion(x, y, mapa.Piso));
                json.WriteStringValue(new string(fila));
            }
            json.WriteEndArray();
            json.WritePropertyName("visual");
            json.WriteStartObject();
            json.WriteNumber("version", mapa.Visual.Version);
            json.WriteString("bioma", mapa.Visual.Bioma);
            json.WriteNumber("semilla", mapa.Visual.Semilla);
            json.WritePropertyName("stamps");
            json.WriteStartArray();
            // Stamps and lights keep list order, so reordering the plan changes the hash even when
            // the content is the same.
            foreach (var stamp in mapa.Visual.Stamps)
            {
                json.WriteStartObject();
                json.WriteString("asset", stamp.Asset);
                // Enums are written as their integer values, so renumbering CapaVisual, Direccion,
                // FormaCriatura or RanuraEquipo changes every fingerprint.
                json.WriteNumber("capa", (int)stamp.Capa);
                json.WriteNumber("x", stamp.X);
                json.WriteNumber("y", stamp.Y);
                json.WriteNumber("ancho", stamp.Ancho);
                json.WriteNumber("alto", stamp.Alto);
                json.WriteBoolean("solido", stamp.Solido);
                json.WriteNumber("variante", stamp.Variante);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WritePropertyName("luces");
            json.WriteStartArray();
            foreach (var luz in mapa.Visual.Luces)
            {
                json.WriteStartObject();
                json.WriteNumber("x", luz.X);
                json.WriteNumber("y", luz.Y);
                json.WriteNumber("radio", luz.Radio);
                json.WriteString("color", luz.Color);
                json.WriteNumber("energia", luz.Energia);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            // Appends the optional semantic fields into the still-open visual object. They must be
            // written before the two closing calls that follow.
            EscribirAdicionesVisuales(json, mapa.Visual);
            json.WriteEndObject();
            json.WriteEndObject();
            json.WriteBoolean("enMundo", estado.EnMundo);
            json.WritePropertyName("jugador");
            json.WriteStartObject();
            json.WriteNumber("id", estado.MiId);
            // The player name goes through the same internal helper that other code can call, so
            // the key name stays in one place.
            EscribirNombreJugador(json, estado.MiNombre);
            EscribirPosicion(json, "posicion", estado.MiPosicion);
            EscribirPosicion(json, "posicionAnterior", estado.MiPosicionAnterior);
            json.WriteNumber("orientacion", (int)estado.MiOrientacion);
            json.WriteNumber("ultimoPasoMs", estado.MiUltimoPasoMs);
            json.WriteNumber("ultimoAtaqueMs", estado.MiUltimoAtaqueMs);
            json.WriteNumber("vida", estado.Vida);
            json.WriteNumber("vidaMaxima", estado.VidaMaxima);
            json.WriteNumber("vigor", estado.Vigor);
            json.WriteNumber("vigorMaximo", estado.VigorMaximo);
            json.WriteNumber("experiencia", estado.Experiencia);
            json.WriteNumber("nivel", estado.Nivel);
            EscribirAtributos(json, estado.AtributosDelEquipo);
            json.WriteNumber("peso", estado.Peso);
            json.WriteNumber("capacidad", estado.Capacidad);
            // A missing target is written as an explicit null rather than left out, so every
            // fingerprint has the same key set.
            if (estado.ObjetivoId is long objetivo)
                json.WriteNumber("objetivoId", objetivo);
            else
                json.WriteNull("objetivoId");
            json.WriteEndObject();
            json.WritePropertyName("entidades");
            json.WriteStartArray();
            // Sorted by id so that dictionary enumeration order cannot change the hash.
            foreach (var otra in estado.Otras.Values.OrderBy(e => e.Id))
            {
                json.WriteStartObject();
                json.WriteNumber("id", otra.Id);
                json.WriteString("nombre", otra.Nombre);
                EscribirPosicion(json, "posicion", otra.Posicion);
                EscribirPosicion(json, "posicionAnterior", otra.PosicionAnterior);
                json.WriteNumber("ultimoPasoMs", otra.UltimoPasoMs);
                json.WriteNumber("orientacion", (int)otra.Orientacion);
                json.WriteNumber("vida", otra.Vida);
                json.WriteNumber("vidaMaxima", otra.VidaMaxima);
                json.WriteBoolean("esCriatura", otra.EsCriatura);
                json.WriteNumber("forma", (int)otra.Forma);
                json.WriteNumber("ultimoGolpeMs", otra.UltimoGolpeMs);
                EscribirPosicion(json, "golpeHacia", otra.GolpeHacia);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WritePropertyName("inventario");
            json.WriteStartArray();
            // The bag is written in its own order, unlike entities and equipment, so its order is
            // part of the fingerprint.
            foreach (var linea in estado.Bolsa)
            {
                json.WriteStartObject();
                json.WriteString("objetoId", linea.ObjetoId);
                json.WriteNumber("piezaId", linea.PiezaId);
                json.WriteNumber("cantidad", linea.Cantidad);
                json.WriteNumber("equipados", linea.Equipados);
                json.WriteNumber("pesoUnitario", linea.PesoUnitario);
                EscribirAtributos(json, linea.Estadisticas);
                json.WriteNumber("durabilidad", linea.Durabilidad);
                json.WriteNumber("durabilidadMaxima", linea.DurabilidadMaxima);
                json.WriteNumber("mejora", linea.Mejora);
                json.WriteString("vinculacion", linea.Vinculacion);
                if (linea.Ranura is RanuraEquipo ranura)
                    json.WriteNumber("ranura", (int)ranura);
                else
                    json.WriteNull("ranura");
                json.WriteNumber("nivelObjeto", linea.NivelObjeto);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WritePropertyName("equipo");
            json.WriteStartArray();
            // Sorted by the integer value of the slot, which gives the equipment dictionary a
            // deterministic order.
            foreach (var pieza in estado.Equipado.Values.OrderBy(p => (int)p.Ranura))
            {
                json.WriteStartObject();
                json.WriteNumber("ranura", (int)pieza.Ranura);
                json.WriteString("objetoId", pieza.ObjetoId);
                json.WriteNumber("piezaId", pieza.PiezaId);
                EscribirAtributos(json, pieza.Estadisticas);
                json.WriteNumber("durabilidad", pieza.Durabilidad);
                json.WriteNumber("durabilidadMaxima", pieza.DurabilidadMaxima);
                json.WriteNumber("mejora", pieza.Mejora);
                json.WriteString("vinculacion", pieza.Vinculacion);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WritePropertyName("habilidades");
            json.WriteStartArray();
            foreach (string habilidad in estado.Habilidades)
                json.WriteStringValue(habilidad);
            json.WriteEndArray();
            json.WriteEndObject();
        }
        // Convert.ToHexString produces uppercase, so the result is lowered to keep one spelling
        // for comparisons.
        return Convert.ToHexString(SHA256.HashData(buffer.WrittenSpan)).ToLowerInvariant();
    }

    /// <summary>Escribe adiciones visuales semanticas sin tocar v1 ni el layout legacy.</summary>
    internal static void EscribirAdicionesVisuales(Utf8JsonWriter json, PlanoVisualZona plano)
    {
        // Writes into an object that the caller has already opened. catalogoSha256, props and
        // terreno appear only when non-empty, so a plan without additions produces exactly the
        // bytes of the base fields. An enum with no token throws ArgumentOutOfRangeException and
        // stops the whole write.
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(plano);
        if (plano.CatalogoSha256.Length > 0)
            json.WriteString("catalogoSha256", plano.CatalogoSha256);
        if (plano.Props.Count > 0)
        {
            json.WritePropertyName("props");
            json.WriteStartArray();
            foreach (var prop in plano.Props)
            {
                json.WriteStartObject();
                json.WriteString("pieza", prop.Pieza);
                json.WriteString("asset", prop.Asset);
                // Banks and layers are written as fixed string tokens rather than integers, unlike
                // the stamp layer above.
                json.WriteString("banco", BancoToken(prop.Banco));
                json.WriteString("capa", CapaToken(prop.Capa));
                json.WriteNumber("x", prop.X);
                json.WriteNumber("y", prop.Y);
                json.WriteNumber("ancho", prop.Ancho);
                json.WriteNumber("alto", prop.Alto);
                json.WriteNumber("anclaPiesX", prop.AnclaPiesX);
                json.WriteNumber("anclaPiesY", prop.AnclaPiesY);
                json.WriteNumber("variante", prop.Variante);
                json.WriteNumber("rotacionCuartos", prop.RotacionCuartos);
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }
        if (plano.Terreno.Count == 0)
            return;

        json.WritePropertyName("terreno");
        json.WriteStartArray();
        foreach (var celda in plano.Terreno)
        {
            json.WriteStartObject();
            json.WriteString("pieza", celda.Pieza);
            json.WriteString("asset", celda.Asset);
            json.WriteString("banco", BancoToken(celda.Banco));
            json.WriteNumber("x", celda.X);
            json.WriteNumber("y", celda.Y);
            json.WriteNumber("variante", celda.Variante);
            // Terrain leaves out a zero quarter-rotation, while props always write theirs, so a
            // terrain cell with rotation 0 and one with no rotation hash the same.
            if (celda.RotacionCuartos != default)
                json.WriteNumber("rotacionCuartos", celda.RotacionCuartos);
            json.WriteString("transicion", TransicionToken(celda.Transicion));
            json.WriteEndObject();
        }
        json.WriteEndArray();
    }

    /// <summary>
    /// Resolves every stamp, prop and terrain cell of the map through the loaded Godot banks and
    /// checks its region with ValidarRegion. The first missing asset, variant out of range or bad
    /// region throws InvalidDataException. The summary line is printed only after every check has
    /// passed.
    /// </summary>
    public void ValidarRecursosVisuales(BancoDeStamps stamps, BancoDeSuelo suelo)
    {
        ArgumentNullException.ThrowIfNull(stamps);
        ArgumentNullException.ThrowIfNull(suelo);
        foreach (var stamp in Mapa.Visual.Stamps)
        {
            // Plain stamps always come from the stamp bank; a null from De means that no resource
            // exists for that asset and variant.
            if (stamps.De(stamp.Asset, stamp.Variante) is not { } recurso)
                throw new InvalidDataException($"Falta el recurso stamp '{stamp.Asset}' variante {stamp.Variante}.");
            ValidarRegion(recurso.Textura, recurso.Region, "stamp", stamp.Asset, stamp.Variante);
        }
        foreach (var prop in Mapa.Visual.Props)
        {
            // A prop either uses the stamp bank or falls through to the legacy floor lookup; any
            // bank value other than Stamp is treated as suelo_legacy here.
            if (prop.Banco == BancoPiezaVisual.Stamp)
            {
                if (stamps.De(prop.Asset, prop.Variante) is not { } recurso)
                    throw new InvalidDataException($"Falta el recurso prop stamp '{prop.Asset}' variante {prop.Variante}.");
                ValidarRegion(recurso.Textura, recurso.Region, "prop stamp", prop.Asset, prop.Variante);
                continue;
            }

            var hoja = suelo.DePiezaLegacy(prop.Asset)
                ?? throw new InvalidDataException(
                    $"Falta el recurso prop suelo_legacy '{prop.Asset}' variante {prop.Variante}.");
            // The variant must lie in [0, Variantes). For example, a sheet with 4 variants accepts
            // 0 to 3. The region checked is Recorte's frame 0 of that variant.
            if (prop.Variante < 0 || prop.Variante >= hoja.Variantes)
                throw new InvalidDataException(
                    $"El recurso prop suelo_legacy '{prop.Asset}' no admite " +
                    $"la variante {prop.Variante}; tiene {hoja.Variantes}.");
            ValidarRegion(hoja.Textura,
                BancoDeSuelo.Recorte(hoja, prop.Variante, 0),
                "prop suelo_legacy", prop.Asset, prop.Variante);
        }
        foreach (var celda in Mapa.Visual.Terreno)
        {
            if (celda.Banco == BancoPiezaVisual.Stamp)
            {
                if (stamps.De(celda.Asset, celda.Variante) is not { } recurso)
                    throw new InvalidDataException(
                        $"Falta el recurso terreno stamp '{celda.Asset}' variante {celda.Variante}.");
                ValidarRegion(recurso.Textura, recurso.Region,
                    "terreno stamp", celda.Asset, celda.Variante);
                continue;
            }
            // Terrain repeats the prop logic: a stamp-bank cell checks the stamp region, and any
            // other cell must name a legacy sheet with enough variants.
            var hoja = suelo.DePiezaLegacy(celda.Asset)
                ?? throw new InvalidDataException(
                    $"Falta el recurso terreno suelo_legacy '{celda.Asset}' variante {celda.Variante}.");
            if (celda.Variante < 0 || celda.Variante >= hoja.Variantes)
                throw new InvalidDataException(
                    $"El recurso terreno suelo_legacy '{celda.Asset}' no admite " +
                    $"la variante {celda.Variante}; tiene {hoja.Variantes}.");
            ValidarRegion(hoja.Textura,
                BancoDeSuelo.Recorte(hoja, celda.Variante, 0), "terreno suelo_legacy",
                celda.Asset, celda.Variante);
        }
        GD.Print($"fixture_visual_recursos=ok fixture={Id} props={Mapa.Visual.Props.Count}");
    }

    /// <summary>
    /// The region must be finite, start at or after the origin, have a positive size and end inside
    /// the texture. On a 64x32 texture, the region (32,0,32,32) ends at (64,32) and passes, while
    /// (48,0,32,32) ends at x 80 and fails. The IsFinite checks come first because every comparison
    /// with NaN is false, so a NaN coordinate would otherwise slip past the range tests.
    /// </summary>
    internal static void ValidarRegion(Texture2D textura, Rect2 region,
        string banco, string asset, int variante)
    {
        if (textura is null)
            throw new InvalidDataException($"La textura de {banco} '{asset}' variante {variante} es nula.");
        int ancho = textura.GetWidth();
        int alto = textura.GetHeight();
        if (ancho <= 0 || alto <= 0 || !float.IsFinite(region.Position.X) ||
            !float.IsFinite(region.Position.Y) || !float.IsFinite(region.Size.X) ||
            !float.IsFinite(region.Size.Y) || region.Position.X < 0f ||
            region.Position.Y < 0f || region.Size.X <= 0f || region.Size.Y <= 0f ||
            region.End.X > ancho || region.End.Y > alto)
        {
            throw new InvalidDataException(
                $"La region de {banco} '{asset}' variante {variante} " +
                $"queda fuera de una textura {ancho}x{alto}: {region}.");
        }
    }

    /// <summary>
    /// Token writers used only for the fingerprint JSON. An undefined enum value throws instead of
    /// writing an unknown string.
    /// </summary>
    private static string BancoToken(BancoPiezaVisual banco) => banco switch
    {
        BancoPiezaVisual.Stamp => "stamp",
        BancoPiezaVisual.SueloLegacy => "suelo_legacy",
        _ => throw new ArgumentOutOfRangeException(nameof(banco)),
    };

    private static string CapaToken(CapaVisual capa) => capa switch
    {
        CapaVisual.Decal => "decal",
        CapaVisual.Volumen => "volumen",
        CapaVisual.Frente => "frente",
        _ => throw new ArgumentOutOfRangeException(nameof(capa)),
    };

    private static string TransicionToken(TransicionTerrenoVisual transicion) => transicion switch
    {
        TransicionTerrenoVisual.Ninguna => "ninguna",
        TransicionTerrenoVisual.CaminoLegacy => "camino_legacy",
        _ => throw new ArgumentOutOfRangeException(nameof(transicion)),
    };

    /// <summary>
    /// Writes a named object holding x, y and floor, the same shape for every position in the
    /// fingerprint.
    /// </summary>
    private static void EscribirPosicion(Utf8JsonWriter json, string nombre, Posicion posicion)
    {
        json.WritePropertyName(nombre);
        json.WriteStartObject();
        json.WriteNumber("x", posicion.X);
        json.WriteNumber("y", posicion.Y);
        json.WriteNumber("piso", posicion.Piso);
        json.WriteEndObject();
    }

    internal static void EscribirNombreJugador(Utf8JsonWriter json, string nombre)
    {
        json.WriteString("nombre", nombre);
    }

    /// <summary>
    /// Always writes all four attributes under "atributos", zeros included, so equal attributes
    /// give equal bytes.
    /// </summary>
    private static void EscribirAtributos(Utf8JsonWriter json, AtributosEquipo atributos)
    {
        json.WritePropertyName("atributos");
        json.WriteStartObject();
        json.WriteNumber("dano", atributos.Dano);
        json.WriteNumber("armadura", atributos.Armadura);
        json.WriteNumber("vida", atributos.Vida);
        json.WriteNumber("recurso", atributos.Recurso);
        json.WriteEndObject();
    }

    /// <summary>
    /// Scans the user arguments that Godot passes and returns null when none asks for a fixture.
    /// Only the exact, case-sensitive form "--fixture-visual=&lt;id&gt;" is accepted. A second
    /// occurrence throws, and any other argument starting with that text in any case, such as
    /// "--Fixture-Visual=a", "--fixture-visual" or "--fixture-visualx", throws instead of being
    /// ignored.
    /// </summary>
    public static string? IdPedido()
    {
        string? id = null;
        foreach (string argumento in OS.GetCmdlineUserArgs())
        {
            if (argumento.StartsWith("--fixture-visual=", StringComparison.Ordinal))
            {
                if (id is not null) throw new InvalidDataException("Solo se puede pedir un fixture visual.");
                // The text after '=' must match IdSeguro, so "--fixture-visual=" with nothing
                // after it fails.
                id = ValidarId(argumento["--fixture-visual=".Length..]);
            }
            else if (argumento.StartsWith("--fixture-visual", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("El fixture visual debe pedirse como --fixture-visual=<id>.");
            }
        }
        return id;
    }

    public static FixtureVisual Cargar(string id)
    {
        id = ValidarId(id);
        string ruta = "res://Fixtures/" + id + ".json";
        // A missing file raises FileNotFoundException and a blank file raises
        // InvalidDataException. DesdeTexto checks the id and the text again, so both entry points
        // keep the same rules.
        if (!GodotFileAccess.FileExists(ruta))
            throw new FileNotFoundException("No existe el fixture visual '" + id + "'.", ruta);
        string texto = GodotFileAccess.GetFileAsString(ruta);
        if (string.IsNullOrWhiteSpace(texto))
            throw new InvalidDataException("El fixture visual '" + id + "' esta vacio.");
        return DesdeTexto(id, texto);
    }

    /// <summary>Parsea el mismo JSON que consume el juego, sin tocar Godot ni el autoload.</summary>
    internal static FixtureVisual DesdeTexto(string id, string texto)
    {
        // Needs only the text, not Godot file access. JSON syntax errors are wrapped into
        // InvalidDataException, but exceptions thrown inside DesdeJson, such as
        // InvalidOperationException from reading a value of the wrong kind or FormatException from
        // an out-of-range number, pass through unwrapped.
        id = ValidarId(id);
        if (string.IsNullOrWhiteSpace(texto))
            throw new InvalidDataException("El fixture visual '" + id + "' esta vacio.");
        try
        {
            // The document is disposed when this method returns, so nothing built from it may keep
            // a JsonElement. The readers below copy values into strings, arrays and records for
            // that reason.
            using var documento = JsonDocument.Parse(texto, default(JsonDocumentOptions));
            return DesdeJson(id, documento.RootElement);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("El fixture visual '" + id + "' no contiene JSON valido.", ex);
        }
    }

    private static FixtureVisual DesdeJson(string idPedido, JsonElement raiz)
    {
        // The root must be an object, and its declared id must equal the requested one exactly: a
        // file reached as "a" that declares "b" is rejected.
        Objeto(raiz, "fixture");
        string id = Cadena(raiz, "id");
        if (!string.Equals(id, idPedido, StringComparison.Ordinal))
            throw new InvalidDataException($"El fixture pedido '{idPedido}' declara el id distinto '{id}'.");

        var jsonMapa = Propiedad(raiz, "mapa");
        Objeto(jsonMapa, "mapa");
        string mapaId = Cadena(jsonMapa, "id");
        // The floor must fit in sbyte. It is read once and given to every position (player, camera
        // and entities), because the JSON positions carry only x and y.
        sbyte piso = SByte(jsonMapa, "piso");
        var filasJson = Propiedad(jsonMapa, "filas");
        if (filasJson.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("mapa.filas debe ser una lista.");
        string[] filas = filasJson.EnumerateArray()
            .Select(f => f.GetString() ?? throw new InvalidDataException("Una fila del mapa es nula."))
            .ToArray();
        // PlanoVisualZona.DesdeJson receives a map built from the same rows without a visual plan.
        // The final MapaZona is then rebuilt from the same id, floor and rows with the plan
        // attached.
        var mapaSinVisual = new MapaZona(mapaId, piso, filas, null);
        var plano = PlanoVisualZona.DesdeJson(Propiedad(jsonMapa, "visual"), mapaSinVisual);
        var mapa = new MapaZona(mapaId, piso, filas, plano);

        var jsonJugador = Propiedad(raiz, "jugador");
        // Player statistics are nested under "estadisticas". The "mana" and "manaMaximo" keys fill
        // the Mana fields, and the equipment attributes come from estadisticas.equipo.
        var estadisticas = Propiedad(jsonJugador, "estadisticas");
        var jugador = new JugadorFixture(
            Entero64(jsonJugador, "id"),
            Cadena(jsonJugador, "nombre"),
            LeerPosicion(Propiedad(jsonJugador, "posicion"), piso),
            LeerEnum<Direccion>(jsonJugador, "orientacion"),
            Entero(estadisticas, "vida"),
            Entero(estadisticas, "vidaMaxima"),
            Entero(estadisticas, "mana"),
            Entero(estadisticas, "manaMaximo"),
            Entero64(estadisticas, "experiencia"),
            Entero(estadisticas, "nivel"),
            LeerAtributos(Propiedad(estadisticas, "equipo")),
            Entero(estadisticas, "peso"),
            Entero(estadisticas, "capacidad"),
        jsonJugador.TryGetProperty("forma", out var formaJugador)
                ? LeerEnum<FormaCriatura>(formaJugador)
                : default);

        var camara = LeerPosicion(Propiedad(raiz, "camara"), piso);
        // ToArray forces the lazy Select to run now, while the JSON document is still alive. Read
        // errors surface here, and the stored list no longer depends on the document.
        var entidades = Lista(raiz, "entidades")
            .Select(e => new EntidadFixture(
                Entero64(e, "id"),
                Cadena(e, "nombre"),
                LeerPosicion(Propiedad(e, "posicion"), piso),
                LeerEnum<Direccion>(e, "orientacion"),
                Entero(e, "vida"),
                Entero(e, "vidaMaxima"),
                Booleano(e, "esCriatura"),
                LeerEnum<FormaCriatura>(e, "forma")))
            .ToArray();
        // Inventory, equipment and skills are materialised the same way. A JSON null skill throws,
        // and an empty string is left for ValidarEstado to reject.
        var inventario = Lista(raiz, "inventario").Select(LeerLineaInventario).ToArray();
        var equipo = Lista(raiz, "equipo").Select(LeerPiezaEquipada).ToArray();
        var habilidades = Lista(raiz, "habilidades")
            .Select(h => h.GetString() ?? throw new InvalidDataException("Una habilidad es nula."))
            .ToArray();

        // Fail-closed antes de crear el autoload: un fixture parcial no debe llegar a pintarse.
        ValidarEstado(mapa, jugador, camara, entidades, inventario, equipo, habilidades);
        // Reached only after ValidarEstado has returned without throwing.
        return new FixtureVisual(id, mapa, jugador, camara, entidades, inventario, equipo, habilidades);
    }

    /// <summary>La ruta de reemplazo valida tambien los recursos referenciados.</summary>
    public static void ValidarTextoDerivado(string id, string texto, string raizRepositorio)
    {
        // Parses and validates the state exactly as the game would, then checks the referenced art
        // files under the given repository root. It returns nothing and throws on the first
        // failure.
        DesdeTexto(id, texto).ValidarRecursosVisualesEnDisco(raizRepositorio);
    }

    /// <summary>
    /// Valida archivos y metadatos reales sin descompresores nativos ni Godot. Cada
    /// archivo y cada descriptor pasa por literales acotados y busqueda exacta.
    /// </summary>
    private void ValidarRecursosVisualesEnDisco(string raizRepositorio)
    {
        // The art folder is <root>/client/Arte, and both directories must pass
        // RutasContenidoVisualSeguro.ExigirDirectorio. The stamp region result is discarded,
        // because only its checks matter here.
        string raiz = RutasContenidoVisualSeguro.ExigirDirectorio(raizRepositorio);
        string arte = RutasContenidoVisualSeguro.ExigirDirectorio(Path.Combine(raiz, "client", "Arte"));
        foreach (var stamp in Mapa.Visual.Stamps)
            _ = RegionStampEnDisco(arte, stamp.Asset, stamp.Variante);
        foreach (var prop in Mapa.Visual.Props)
            ValidarPiezaEnDisco(arte, prop.Asset, prop.Banco, prop.Variante, "prop");
        foreach (var celda in Mapa.Visual.Terreno)
            ValidarPiezaEnDisco(arte, celda.Asset, celda.Banco, celda.Variante, "terreno");
    }

    /// <summary>
    /// Stamp pieces reuse the atlas check. SueloLegacy pieces need a PNG sheet under Arte/suelo,
    /// with 32x32 cells unless an optional &lt;asset&gt;.json object of at most 64 KiB sets ancho
    /// or alto. The sheet must split evenly into cells, and the variant count is the sheet height
    /// divided by the cell height. For example, a 32x128 sheet with default cells has 4 variants,
    /// while a sheet 100 pixels tall fails because 100 % 32 is not 0. Any other bank value throws.
    /// </summary>
    private static void ValidarPiezaEnDisco(string arte, string asset,
        BancoPiezaVisual banco, int variante, string clase)
    {
        if (banco == BancoPiezaVisual.Stamp)
        {
            _ = RegionStampEnDisco(arte, asset, variante);
            return;
        }
        if (banco != BancoPiezaVisual.SueloLegacy)
            throw new InvalidDataException($"El {clase} '{asset}' declara un banco indefinido.");

        string suelo = RutasContenidoVisualSeguro.ExigirDirectorio(Path.Combine(arte, "suelo"));
        var (anchoHoja, altoHoja) = LeerDimensionesPng(RutasContenidoVisualSeguro.ExigirArchivoDentro(suelo, asset + ".png"));
        int anchoCelda = 32;
        int altoCelda = 32;
        // The descriptor is optional, and an exact-name lookup decides whether it exists, so a
        // differently cased file does not count.
        if (ExisteEntradaDirecta(suelo, asset + ".json"))
        {
            using var doc = JsonDocument.Parse(LeerUtf8Acotado(
                RutasContenidoVisualSeguro.ExigirArchivoDentro(suelo, asset + ".json"),
                65536));
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"El descriptor suelo de '{asset}' debe ser un objeto.");
            // Each key is optional. A present key must be an integer that fits in int, or GetInt32
            // throws.
            if (doc.RootElement.TryGetProperty("ancho", out var ancho))
                anchoCelda = ancho.GetInt32();
            if (doc.RootElement.TryGetProperty("alto", out var alto))
                altoCelda = alto.GetInt32();
        }
        if (anchoCelda <= 0 || altoCelda <= 0 || anchoHoja % anchoCelda != 0 || altoHoja % altoCelda != 0)
            throw new InvalidDataException($"El recurso suelo_legacy '{asset}' no divide su imagen en celdas validas.");
        int variantes = altoHoja / altoCelda;
        if (variante < 0 || variante >= variantes)
            throw new InvalidDataException(
                $"El recurso {clase} suelo_legacy '{asset}' no admite la variante {variante}; tiene {variantes}.");
    }

    /// <summary>
    /// Under Arte/mapa. Without &lt;asset&gt;.atlas.json, the whole PNG is the stamp and its
    /// dimensions are returned. With one, the descriptor (at most 64 KiB) names the image file;
    /// that PNG's structural dimensions and the SHA-256 of its bytes (at most 64 MiB, 67108864 = 64
    /// x 1024 x 1024) go to ValidarAtlas before the variant's region is looked up. The PNG is read
    /// twice, once by LeerDimensionesPng and once for the hash.
    /// </summary>
    private static (int Ancho, int Alto) RegionStampEnDisco(string arte, string asset, int variante)
    {
        string mapa = RutasContenidoVisualSeguro.ExigirDirectorio(Path.Combine(arte, "mapa"));
        string nombreAtlas = asset + ".atlas.json";
        bool tieneAtlas = ExisteEntradaDirecta(mapa, nombreAtlas);
        if (!tieneAtlas)
        {
            return LeerDimensionesPng(RutasContenidoVisualSeguro.ExigirArchivoDentro(mapa, asset + ".png"));
        }
        // Descriptor y atlas forman una unidad opt-in; su hash/tamano evitan mezclar bytes antiguos.
        var descriptor = DescriptorAtlasStamp.DesdeJson(LeerUtf8Acotado(
            RutasContenidoVisualSeguro.ExigirArchivoDentro(mapa, nombreAtlas),
            65536), asset);
        string rutaAtlas = RutasContenidoVisualSeguro.ExigirArchivoDentro(mapa, descriptor.Image);
        var dimensiones = LeerDimensionesPng(rutaAtlas);
        byte[] bytesAtlas = LeerBytesAcotados(rutaAtlas, 67108864);
        descriptor.ValidarAtlas(dimensiones.Ancho, dimensiones.Alto, Convert.ToHexString(SHA256.HashData(bytesAtlas)).ToLowerInvariant());
        var region = descriptor.RegionDe(variante);
        // The region must lie inside the atlas. In a 256x128 atlas, X 192 with Ancho 64 ends at
        // 256 and passes, while X 200 ends at 264 and is rejected.
        if (region.X < 0 || region.Y < 0 || region.Ancho <= 0 || region.Alto <= 0 ||
            region.X + region.Ancho > dimensiones.Ancho ||
            region.Y + region.Alto > dimensiones.Alto)
        {
            throw new InvalidDataException(
                $"La region del stamp '{asset}' variante {variante} queda fuera del atlas.");
        }
        return (region.Ancho, region.Alto);
    }

    /// <summary>
    /// The search pattern can match more than the literal name, for example through case folding or
    /// wildcard characters. The ordinal comparison keeps only an entry whose name is exactly the
    /// requested one. Directories count as entries too.
    /// </summary>
    private static bool ExisteEntradaDirecta(string directorio, string nombre)
    {
        return Directory.EnumerateFileSystemEntries(directorio, nombre, SearchOption.TopDirectoryOnly)
            .Any(ruta => string.Equals(Path.GetFileName(ruta), nombre, StringComparison.Ordinal));
    }

    private static string LeerUtf8Acotado(string ruta, int maximo)
    {
        byte[] bytes = LeerBytesAcotados(ruta, maximo);
        // The decoder is created with throwOnInvalidBytes set, so malformed UTF-8 throws instead
        // of being replaced with U+FFFD.
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    /// <summary>
    /// The length is checked against the limit before anything is allocated. ReadExactly throws if
    /// the file delivers fewer bytes than announced, and the final ReadByte must report end of
    /// stream, so a file that grew during the read is rejected. FileShare.Read lets other readers
    /// open the file but not writers while the stream is open.
    /// </summary>
    private static byte[] LeerBytesAcotados(string ruta, int maximo)
    {
        using var stream = new FileStream(ruta, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
        if (stream.Length < 0 || stream.Length > maximo)
            throw new InvalidDataException($"El recurso '{ruta}' excede {maximo} bytes.");
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1)
            throw new InvalidDataException($"El recurso '{ruta}' cambio durante la lectura.");
        return bytes;
    }

    /// <summary>
    /// Walks PNG chunks without decompressing anything. Each chunk is a 4-byte big-endian length, a
    /// 4-byte type, the data and a 4-byte CRC, 12 + length bytes in all. IHDR must come first,
    /// exactly once, with 13 bytes and positive width and height. IDAT may appear only between IHDR
    /// and IEND. IEND must be empty, follow at least one IDAT and end the file. Every CRC is
    /// verified, and the dimensions returned are those from IHDR.
    /// </summary>
    private static (int Ancho, int Alto) LeerDimensionesPng(string ruta)
    {
        byte[] png = LeerBytesAcotados(ruta, 67108864);
        ReadOnlySpan<byte> firma = [137, 80, 78, 71, 13, 10, 26, 10];
        // The bound 45 is 8 signature bytes, plus 25 for an IHDR chunk (12 + 13), plus 12 for an
        // empty IEND: the smallest prefix worth walking.
        if (png.Length < 45 || !png.AsSpan(0, 8).SequenceEqual(firma))
            throw new InvalidDataException($"El recurso '{ruta}' no es un PNG estructural.");
        int offset = 8;
        int ancho = 0;
        int alto = 0;
        bool ihdr = false;
        bool idat = false;
        bool iend = false;
        while (offset < png.Length)
        {
            if (png.Length - offset < 12)
                throw new InvalidDataException($"El PNG '{ruta}' termina dentro de un chunk.");
            uint longitudSinSigno = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset, 4));
            // Lengths above int.MaxValue are rejected before the cast. The checked sum on the next
            // line throws OverflowException, not InvalidDataException, if offset + 12 + length
            // passes int.MaxValue.
            if (longitudSinSigno > int.MaxValue)
                throw new InvalidDataException($"El PNG '{ruta}' declara un chunk demasiado grande.");
            int longitud = (int)longitudSinSigno;
            int siguiente = checked(offset + 12 + longitud);
            if (siguiente > png.Length)
                throw new InvalidDataException($"El PNG '{ruta}' contiene un chunk truncado.");
            var tipo = png.AsSpan(offset + 4, 4);
            var datos = png.AsSpan(offset + 8, longitud);
            uint crc = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 8 + longitud, 4));
            // The CRC covers the type and data bytes but not the length field, as the PNG format
            // defines.
            if (Crc32Png(tipo, datos) != crc)
                throw new InvalidDataException($"El PNG '{ruta}' contiene un CRC invalido.");
            // Until IHDR has been seen, any other chunk type fails, which forces IHDR to be the
            // first chunk.
            if (!ihdr && !tipo.SequenceEqual("IHDR"u8))
                throw new InvalidDataException($"El primer chunk de '{ruta}' no es IHDR.");
            if (tipo.SequenceEqual("IHDR"u8))
            {
                if (ihdr || longitud != 13) throw new InvalidDataException($"El PNG '{ruta}' duplica o invalida IHDR.");
                ihdr = true;
                ancho = BinaryPrimitives.ReadInt32BigEndian(datos[..4]);
                alto = BinaryPrimitives.ReadInt32BigEndian(datos.Slice(4, 4));
                if (ancho <= 0 || alto <= 0)
                    throw new InvalidDataException($"El recurso '{ruta}' tiene dimensiones invalidas.");
            }
            else if (tipo.SequenceEqual("IDAT"u8))
            {
                if (!ihdr || iend) throw new InvalidDataException($"El PNG '{ruta}' ordena IDAT fuera de lugar.");
                idat = true;
            }
            else if (tipo.SequenceEqual("IEND"u8))
            {
                // siguiente != png.Length rejects any trailing bytes after IEND. After a valid
                // IEND, the offset equals the length and the loop ends.
                if (!ihdr || !idat || iend || longitud != 0 || siguiente != png.Length)
                    throw new InvalidDataException($"El PNG '{ruta}' contiene IEND invalido.");
                iend = true;
            }
            offset = siguiente;
        }
        if (!ihdr || !idat || !iend) throw new InvalidDataException($"El PNG '{ruta}' esta incompleto.");
        return (ancho, alto);
    }

    /// <summary>CRC-32 de PNG calculado en C#; no ejecuta codigo nativo de Godot.</summary>
    private static uint Crc32Png(ReadOnlySpan<byte> tipo, ReadOnlySpan<byte> datos)
    {
        // Standard CRC-32: start with all bits set, feed the type and then the data, and invert
        // the result at the end.
        uint crc = uint.MaxValue;
        foreach (byte valor in tipo) crc = ActualizarCrc32(crc, valor);
        foreach (byte valor in datos) crc = ActualizarCrc32(crc, valor);
        return ~crc;
    }

    private static uint ActualizarCrc32(uint crc, byte valor)
    {
        // Bitwise update with no lookup table: eight shift steps per byte, XOR-ing the reflected
        // CRC-32 polynomial whenever the low bit is set.
        crc ^= valor;
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        return crc;
    }

    /// <summary>
    /// Valida todo lo que un snapshot del servidor debe garantizar. Encadenar jugador,
    /// entidades, objetos y habilidades en un unico integrador evita que un fixture medio
    /// cableado llegue a la escena y produzca imagenes confiables pero rotas.
    /// </summary>
    private static void ValidarEstado(
        MapaZona mapa,
        JugadorFixture jugador,
        Posicion centroCamara,
        IReadOnlyList<EntidadFixture> entidades,
        IReadOnlyList<LineaInventario> inventario,
        IReadOnlyList<PiezaEquipada> equipo,
        IReadOnlyList<string> habilidades)
    {
        if (jugador.Id <= 0)
            throw new InvalidDataException("El jugador necesita un id positivo.");
        if (string.IsNullOrWhiteSpace(jugador.Nombre))
            throw new InvalidDataException("El jugador necesita un nombre no vacio.");
        // The camera must equal the player position exactly, including the floor, which both take
        // from the map.
        if (jugador.Posicion != centroCamara)
            throw new InvalidDataException("La camara del fixture debe estar centrada en el jugador.");
        if (!mapa.EsTransitable(jugador.Posicion))
            throw new InvalidDataException("El jugador del fixture no esta sobre suelo transitable.");
        if (jugador.VidaMaxima <= 0 || jugador.Vida < 0 || jugador.Vida > jugador.VidaMaxima)
            throw new InvalidDataException("La vida del jugador queda fuera de su rango.");
        if (jugador.ManaMaximo <= 0 || jugador.Mana < 0 || jugador.Mana > jugador.ManaMaximo)
            throw new InvalidDataException("El mana del jugador queda fuera de su rango.");
        // Weight must be positive and later must equal the inventory total, so an inventory
        // holding only zero-weight coins cannot pass.
        if (jugador.Nivel <= 0 || jugador.Experiencia < 0 || jugador.Peso <= 0 || jugador.Capacidad <= 0)
            throw new InvalidDataException("Las estadisticas del jugador no son validas.");
        ValidarAtributos(jugador.Atributos, "jugador");

        // The set starts with the player id, so no entity may reuse it. Player 1 with entities 2
        // and 3 passes; an entity with id 1 fails.
        var ids = new HashSet<long> { jugador.Id };
        foreach (var entidad in entidades)
        {
            if (entidad.Id <= 0 || !ids.Add(entidad.Id))
                throw new InvalidDataException($"El id de entidad '{entidad.Id}' no es unico y positivo.");
            if (string.IsNullOrWhiteSpace(entidad.Nombre))
                throw new InvalidDataException($"La entidad '{entidad.Id}' necesita un nombre no vacio.");
            if (!mapa.EsTransitable(entidad.Posicion))
                throw new InvalidDataException($"La entidad '{entidad.Id}' no esta sobre suelo transitable.");
            if (entidad.VidaMaxima <= 0 || entidad.Vida < 0 || entidad.Vida > entidad.VidaMaxima)
                throw new InvalidDataException($"La vida de la entidad '{entidad.Id}' queda fuera de su rango.");
        }

        // Two uniqueness rules. Each (object, piece) pair appears once, so two "moneda/0" lines
        // fail while "moneda/0" and "pocion/0" pass. Every piece id above zero is unique across
        // all objects.
        var filasConIdentidad = new HashSet<(string Objeto, long Pieza)>();
        var piezas = new HashSet<long>();
        long peso = 0;
        foreach (var linea in inventario)
        {
            ValidarObjetoId(linea.ObjetoId);
            if (!filasConIdentidad.Add((linea.ObjetoId, linea.PiezaId)))
                throw new InvalidDataException($"La linea de inventario '{linea.ObjetoId}/{linea.PiezaId}' no es unica.");
            if (linea.PiezaId < 0)
                throw new InvalidDataException($"La pieza de '{linea.ObjetoId}' necesita un id no negativo.");
            if (linea.PiezaId > 0 && !piezas.Add(linea.PiezaId))
                throw new InvalidDataException($"El id de pieza '{linea.PiezaId}' no es unico.");
            if (linea.Cantidad <= 0)
                throw new InvalidDataException($"La cantidad de '{linea.ObjetoId}' debe ser positiva.");
            if (linea.Equipados < 0 || linea.Equipados > linea.Cantidad)
                throw new InvalidDataException($"Los equipados de '{linea.ObjetoId}' deben quedar entre cero y cantidad.");
            if (linea.PesoUnitario < 0)
                throw new InvalidDataException($"El peso de '{linea.ObjetoId}' no puede ser negativo.");
            // Only "moneda" may weigh zero, and no line may weigh less than zero.
            if (linea.PesoUnitario == 0 && linea.ObjetoId != "moneda")
                throw new InvalidDataException(
                    $"El peso de '{linea.ObjetoId}' debe ser positivo; solo moneda puede pesar cero.");
            if (linea.NivelObjeto < 0)
                throw new InvalidDataException($"El nivel de objeto de '{linea.ObjetoId}' no puede ser negativo.");
            ValidarAtributos(linea.Estadisticas, $"inventario '{linea.ObjetoId}'");
            ValidarVinculacion(linea.Vinculacion, linea.ObjetoId);
            // Piece id 0 marks a stackable line, which carries no equip count, slot, durability,
            // upgrade, item level or stats. Any other id is a single unit with Cantidad 1 and
            // Equipados 0 or 1.
            if (linea.PiezaId == 0)
            {
                if (linea.Equipados != 0 || linea.Ranura is not null || linea.Durabilidad != 0 ||
                    linea.DurabilidadMaxima != 0 || linea.Mejora != 0 ||
                    linea.NivelObjeto != 0 || linea.Estadisticas != default)
                    throw new InvalidDataException(
                        $"El objeto apilable '{linea.ObjetoId}' no puede declarar atributos o campos de una instancia equipada.");
            }
            else
            {
                if (linea.Cantidad != 1 || linea.Equipados < 0 || linea.Equipados > 1)
                    throw new InvalidDataException(
                        $"La pieza '{linea.ObjetoId}' representa una unidad y solo admite equipados 0 o 1.");
            }
            // A piece needs valid durability and upgrade, and it has a slot exactly when it is
            // equipped.
            if (linea.PiezaId > 0)
            {
                ValidarPieza(linea.ObjetoId, linea.Durabilidad, linea.DurabilidadMaxima, linea.Mejora);
                if (linea.Equipados > 0 && linea.Ranura is null)
                    throw new InvalidDataException($"La pieza equipada '{linea.ObjetoId}' necesita una ranura.");
                if (linea.Equipados == 0 && linea.Ranura is not null)
                    throw new InvalidDataException($"La pieza no equipada '{linea.ObjetoId}' no puede declarar ranura.");
            }
            // Cantidad (long) times PesoUnitario (int) is summed as a long, and overflow becomes
            // InvalidDataException. For example, 3 potions weighing 2 and one sword weighing 15
            // give 21, which must equal jugador.Peso.
            try { peso = checked(peso + linea.Cantidad * linea.PesoUnitario); }
            catch (OverflowException ex) { throw new InvalidDataException("El peso del inventario queda fuera de rango.", ex); }
        }
        if (peso != jugador.Peso)
            throw new InvalidDataException($"El peso del jugador ({jugador.Peso}) no coincide con el inventario ({peso}).");

        // Distinct over the slots must keep every entry; a repeated slot shrinks the count and
        // fails.
        if (equipo.Select(p => p.Ranura).Distinct().Count() != equipo.Count)
            throw new InvalidDataException("Dos piezas del fixture ocupan la misma ranura.");
        foreach (var pieza in equipo)
        {
            ValidarObjetoId(pieza.ObjetoId);
            if (pieza.PiezaId <= 0)
                throw new InvalidDataException($"La pieza equipada '{pieza.ObjetoId}' necesita un id positivo.");
            ValidarAtributos(pieza.Estadisticas, $"equipo '{pieza.ObjetoId}'");
            ValidarPieza(pieza.ObjetoId, pieza.Durabilidad, pieza.DurabilidadMaxima, pieza.Mejora);
            ValidarVinculacion(pieza.Vinculacion, pieza.ObjetoId);
            // The match is checked both ways: each equipped piece needs an identical inventory
            // row, and each inventory row with Equipados above 0 needs an identical piece.
            // Combined with unique piece ids, this pairs them one to one.
            if (!inventario.Any(linea => CoincideExactamente(linea, pieza)))
                throw new InvalidDataException($"La pieza equipada '{pieza.ObjetoId}' debe coincidir exactamente con su fila de inventario.");
        }
        foreach (var linea in inventario.Where(l => l.Equipados > 0))
        {
            if (!equipo.Any(pieza => CoincideExactamente(linea, pieza)))
                throw new InvalidDataException($"La fila equipada '{linea.ObjetoId}' debe coincidir exactamente con el equipo.");
        }
        // The player attributes must equal the field-by-field sum over the equipment, with
        // overflow rejected. A sword with dano 5 and a shield with armadura 3 require (5, 3, 0,
        // 0).
        AtributosEquipo suma = default;
        try
        {
            foreach (var pieza in equipo)
                suma = new AtributosEquipo(
                    checked(suma.Dano + pieza.Estadisticas.Dano),
                    checked(suma.Armadura + pieza.Estadisticas.Armadura),
                    checked(suma.Vida + pieza.Estadisticas.Vida),
                    checked(suma.Recurso + pieza.Estadisticas.Recurso));
        }
        catch (OverflowException ex) { throw new InvalidDataException("La suma de atributos del equipo queda fuera de rango.", ex); }
        if (jugador.Atributos != suma)
            throw new InvalidDataException("Los atributos del jugador deben ser la suma exacta del equipo efectivo inyectado.");

        // Exactly four skills, each matching IdSeguro, with no duplicates. The same message covers
        // every one of these failures.
        if (habilidades.Count != 4 || habilidades.Any(string.IsNullOrWhiteSpace) ||
            habilidades.Any(h => !IdSeguro.IsMatch(h)) || habilidades.Distinct().Count() != habilidades.Count)
            throw new InvalidDataException("El fixture visual necesita exactamente cuatro habilidades.");
    }

    /// <summary>
    /// Requires Cantidad 1 and Equipados 1 and compares slot, stats, durability, upgrade and
    /// binding. PesoUnitario and NivelObjeto are not compared.
    /// </summary>
    private static bool CoincideExactamente(LineaInventario linea, PiezaEquipada pieza)
    {
        return linea.ObjetoId == pieza.ObjetoId && linea.PiezaId == pieza.PiezaId &&
            linea.Cantidad == 1 && linea.Equipados == 1 && linea.Ranura == pieza.Ranura &&
            linea.Estadisticas == pieza.Estadisticas && linea.Durabilidad == pieza.Durabilidad &&
            linea.DurabilidadMaxima == pieza.DurabilidadMaxima && linea.Mejora == pieza.Mejora &&
            linea.Vinculacion == pieza.Vinculacion;
    }

    private static void ValidarObjetoId(string id)
    {
        if (!IdSeguro.IsMatch(id)) throw new InvalidDataException($"El objeto '{id}' necesita un id ASCII no vacio y seguro.");
    }

    private static void ValidarAtributos(AtributosEquipo atributos, string contexto)
    {
        if (atributos.Dano < 0 || atributos.Armadura < 0 || atributos.Vida < 0 || atributos.Recurso < 0)
            throw new InvalidDataException($"Un atributo de {contexto} no puede ser negativo.");
    }

    private static void ValidarPieza(string id, int durabilidad, int maxima, int mejora)
    {
        if (maxima <= 0 || durabilidad < 0 || durabilidad > maxima)
            throw new InvalidDataException($"La durabilidad de '{id}' queda fuera de su rango valido.");
        // The upgrade level must lie in [0, ReglasMejora.NivelMaximo].
        if (mejora is < 0 or > ReglasMejora.NivelMaximo)
            throw new InvalidDataException($"La mejora de '{id}' queda fuera de su rango valido.");
    }

    private static void ValidarVinculacion(string vinculacion, string id)
    {
        // Only these three exact lowercase binding tokens are accepted.
        if (vinculacion is not ("libre" or "al_personaje" or "a_la_cuenta"))
            throw new InvalidDataException($"La vinculacion de '{id}' no es valida.");
    }

    /// <summary>
    /// The arguments are positional and must follow the record's parameter order. A slot that is
    /// missing or JSON null becomes null; any other value must name a defined RanuraEquipo.
    /// </summary>
    private static LineaInventario LeerLineaInventario(JsonElement linea) => new(
        Cadena(linea, "objetoId"), Entero64(linea, "piezaId"), Entero64(linea, "cantidad"),
        Entero64(linea, "equipados"), Entero(linea, "pesoUnitario"),
        LeerAtributos(Propiedad(linea, "estadisticas")), Entero(linea, "durabilidad"),
        Entero(linea, "durabilidadMaxima"), Entero(linea, "mejora"), Cadena(linea, "vinculacion"),
        linea.TryGetProperty("ranura", out var ranura) && ranura.ValueKind != JsonValueKind.Null
            ? LeerEnum<RanuraEquipo>(ranura) : null,
        Entero(linea, "nivelObjeto"));

    private static PiezaEquipada LeerPiezaEquipada(JsonElement pieza) => new(
        LeerEnum<RanuraEquipo>(pieza, "ranura"), Cadena(pieza, "objetoId"), Entero64(pieza, "piezaId"),
        LeerAtributos(Propiedad(pieza, "estadisticas")), Entero(pieza, "durabilidad"),
        Entero(pieza, "durabilidadMaxima"), Entero(pieza, "mejora"), Cadena(pieza, "vinculacion"));

    /// <summary>
    /// Each attribute key is optional and reads as 0 when missing. A present key must be an int.
    /// </summary>
    private static AtributosEquipo LeerAtributos(JsonElement json)
        => new(EnteroOpcional(json, "dano"), EnteroOpcional(json, "armadura"),
            EnteroOpcional(json, "vida"), EnteroOpcional(json, "recurso"));

    /// <summary>
    /// Only x and y come from the JSON; the floor is the one given by the caller.
    /// </summary>
    private static Posicion LeerPosicion(JsonElement json, sbyte piso)
        => new(Entero(json, "x"), Entero(json, "y"), piso);

    private static string ValidarId(string id)
    {
        if (!IdSeguro.IsMatch(id))
            throw new InvalidDataException("El id del fixture visual solo admite minusculas ASCII, digitos y guion bajo.");
        return id;
    }

    /// <summary>
    /// Checks the container kind first, because TryGetProperty throws InvalidOperationException on
    /// a non-object; the message here names the property being looked up. A missing key becomes
    /// InvalidDataException.
    /// </summary>
    private static JsonElement Propiedad(JsonElement json, string nombre)
    {
        Objeto(json, nombre);
        if (!json.TryGetProperty(nombre, out var valor))
            throw new InvalidDataException("Falta '" + nombre + "' en el fixture visual.");
        return valor;
    }

    /// <summary>
    /// The enumeration is lazy and tied to the document's lifetime, so callers materialise it
    /// before the document is disposed.
    /// </summary>
    private static IEnumerable<JsonElement> Lista(JsonElement json, string nombre)
    {
        var valor = Propiedad(json, nombre);
        if (valor.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("'" + nombre + "' debe ser una lista.");
        return valor.EnumerateArray();
    }

    /// <summary>
    /// A JSON null throws InvalidDataException. A non-string value throws InvalidOperationException
    /// from GetString.
    /// </summary>
    private static string Cadena(JsonElement json, string nombre)
        => Propiedad(json, nombre).GetString()
            ?? throw new InvalidDataException("'" + nombre + "' no puede ser nulo.");

    /// <summary>
    /// These getters throw InvalidOperationException on the wrong JSON kind and FormatException on
    /// numbers that do not fit the target type. Neither is wrapped into InvalidDataException.
    /// </summary>
    private static int Entero(JsonElement json, string nombre) => Propiedad(json, nombre).GetInt32();
    private static long Entero64(JsonElement json, string nombre) => Propiedad(json, nombre).GetInt64();
    private static bool Booleano(JsonElement json, string nombre) => Propiedad(json, nombre).GetBoolean();
    /// <summary>
    /// A missing key yields 0, but a present null or string still throws from GetInt32.
    /// </summary>
    private static int EnteroOpcional(JsonElement json, string nombre)
        => json.TryGetProperty(nombre, out var valor) ? valor.GetInt32() : 0;

    /// <summary>
    /// The value is read as int first and then range-checked: 7 passes, while 200 or -129 is
    /// rejected before the cast could wrap.
    /// </summary>
    private static sbyte SByte(JsonElement json, string nombre)
    {
        int valor = Entero(json, nombre);
        if (valor is < sbyte.MinValue or > sbyte.MaxValue)
            throw new InvalidDataException("'" + nombre + "' queda fuera del rango de piso.");
        return (sbyte)valor;
    }

    private static T LeerEnum<T>(JsonElement json, string nombre) where T : struct, Enum
        => LeerEnum<T>(Propiedad(json, nombre));

    private static T LeerEnum<T>(JsonElement json) where T : struct, Enum
    {
        // Names are parsed case-insensitively. Enum.TryParse also accepts numeric strings, so "99"
        // parses, and IsDefined then rejects it if no member has that value. A JSON number instead
        // of a string makes GetString throw InvalidOperationException.
        string? texto = json.GetString();
        if (texto is null || !Enum.TryParse(texto, true, out T valor) || !Enum.IsDefined(valor))
            throw new InvalidDataException($"'{texto}' no es un valor valido de {typeof(T).Name}.");
        return valor;
    }

    private static void Objeto(JsonElement json, string nombre)
    {
        // Shared kind check; the name appears only in the error message.
        if (json.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("'" + nombre + "' debe ser un objeto.");
    }

    /// <summary>
    /// Player snapshot read from the fixture. Forma defaults when the JSON leaves it out, and every
    /// other field is required.
    /// </summary>
    public sealed record JugadorFixture(
        long Id,
        string Nombre,
        Posicion Posicion,
        Direccion Orientacion,
        int Vida,
        int VidaMaxima,
        int Mana,
        int ManaMaximo,
        long Experiencia,
        int Nivel,
        AtributosEquipo Atributos,
        int Peso,
        int Capacidad,
        FormaCriatura Forma = default);

    /// <summary>
    /// Another visible entity. Its floor is always the map floor, and all fields are required.
    /// </summary>
    public sealed record EntidadFixture(
        long Id,
        string Nombre,
        Posicion Posicion,
        Direccion Orientacion,
        int Vida,
        int VidaMaxima,
        bool EsCriatura,
        FormaCriatura Forma);
}

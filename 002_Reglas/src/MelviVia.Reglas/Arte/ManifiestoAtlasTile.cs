/*
 * Parses an atlas manifest in one pass, then serves exact-key lookups. DesdeJson parses the text
 * and checks the root's field set and scalar fields. It then hands the entries array down through
 * LeerEntradas, LeerEntrada and LeerFotogramas, each rejecting its own malformed input. The
 * finished entries are indexed by key and checked for cells described inconsistently. They are
 * then frozen into an instance whose properties never change. A broken rule in the text surfaces
 * as InvalidDataException naming the field or piece.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Arte;

/// <summary>
/// Manifiesto completo del atlas de piezas del mapa.
/// Valida la versión, el tamaño de casilla, los hashes SHA-256, el orden
/// canónico de las entradas y que cada animación ocupe una región contigua
/// de una misma fila.
/// </summary>
public sealed class ManifiestoAtlasTile
{
    /// <summary>
    /// Manifests must state exactly this version; older and newer numbers are both rejected.
    /// </summary>
    public const int VersionActual = 1;
    /// <summary>
    /// Cell size is fixed: any other tilePx is refused, so AnchoPx and AltoPx are always multiples
    /// of 64.
    /// </summary>
    public const int TilePxExigido = 64;
    /// <summary>
    /// Ceiling on columns times rows, e.g. 128x128 = 16,384. It also bounds AnchoPx: with at least
    /// one row, columns top out at 16,384, giving 1,048,576 px, which still fits an int.
    /// </summary>
    public const int MaximoCeldas = 16_384;

    /// <summary>
    /// \A and \z anchor the whole string, so unlike ^ and $ a trailing newline cannot slip through;
    /// only lowercase hex is accepted.
    /// </summary>
    private static readonly Regex UidValido =
        new("\\Apz_[0-9a-f]{16}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex HashValido =
        new("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only lowercase letters, digits and underscores may precede .png, so slashes, extra dots and
    /// drive letters cannot form a path.
    /// </summary>
    private static readonly Regex ImagenValida =
        new("\\A[a-z0-9_]+\\.png\\z", RegexOptions.CultureInvariant);

    private static readonly string[] CamposRaiz =
        ["version", "tilePx", "imagen", "imagenSha256", "catalogoSha256",
         "columnas", "filas", "entradas"];
    private static readonly string[] CamposEntrada =
        ["pieza", "variante", "rotacionCuartos", "fotogramas", "ms"];

    private readonly Dictionary<ClaveAtlasTile, EntradaAtlasTile> _porClave;

    private ManifiestoAtlasTile(
        int tilePx,
        string imagen,
        string imagenSha256,
        string catalogoSha256,
        int columnas,
        int filas,
        IReadOnlyList<EntradaAtlasTile> entradas,
        Dictionary<ClaveAtlasTile, EntradaAtlasTile> porClave)
    {
        TilePx = tilePx;
        Imagen = imagen;
        ImagenSha256 = imagenSha256;
        CatalogoSha256 = catalogoSha256;
        Columnas = columnas;
        Filas = filas;
        Entradas = entradas;
        _porClave = porClave;
    }

    public int TilePx { get; }
    public string Imagen { get; }
    public string ImagenSha256 { get; }
    public string CatalogoSha256 { get; }
    public int Columnas { get; }
    public int Filas { get; }
    public IReadOnlyList<EntradaAtlasTile> Entradas { get; }
    /// <summary>
    /// Image size in pixels; e.g. 10 columns by 4 rows gives 640x256.
    /// </summary>
    public int AnchoPx => Columnas * TilePx;
    public int AltoPx => Filas * TilePx;

    public bool Contiene(ClaveAtlasTile clave) => _porClave.ContainsKey(clave);

    /// <summary>Resuelve la entrada de una clave exacta; nunca primer-por-pieza.</summary>
    public EntradaAtlasTile Resolver(ClaveAtlasTile clave) =>
        _porClave.TryGetValue(clave, out EntradaAtlasTile? entrada)
            ? entrada
            : throw new KeyNotFoundException($"El atlas no contiene {clave.Pieza}/{clave.Variante}/{clave.RotacionCuartos}.");

    /// <summary>
    /// The only way to obtain an instance, since the constructor is private. It throws
    /// ArgumentNullException on null and InvalidDataException for malformed or rule-breaking
    /// content.
    /// </summary>
    public static ManifiestoAtlasTile DesdeJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        JsonDocument documento;
        try
        {
            // Syntax errors are rewrapped so callers see the same exception type as for rule
            // violations, with the parser's error kept as InnerException.
            documento = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("El manifiesto de atlas no es JSON válido: " + ex.Message, ex);
        }

        // The document holds pooled memory. Every value taken from it is copied into strings and
        // ints before the block ends, so the instance keeps no JsonElement.
        using (documento)
        {
            JsonElement raiz = documento.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("El manifiesto de atlas debe ser un objeto JSON.");
            }

            // The field set is checked first, so the GetProperty calls below cannot miss a field.
            ExigirCampos(raiz, CamposRaiz, "el manifiesto");
            int version = Entero(raiz, "version");
            if (version != VersionActual)
            {
                throw new InvalidDataException($"La versión del manifiesto de atlas debe ser {VersionActual}; llegó {version}.");
            }

            int tilePx = Entero(raiz, "tilePx");
            if (tilePx != TilePxExigido)
            {
                throw new InvalidDataException($"La casilla del atlas debe medir {TilePxExigido} px; llegó {tilePx}.");
            }

            string imagen = Texto(raiz, "imagen");
            if (!ImagenValida.IsMatch(imagen))
            {
                throw new InvalidDataException("El nombre de imagen del atlas debe ser un PNG simple sin rutas: «" + imagen + "».");
            }

            string imagenSha256 = Hash(raiz, "imagenSha256");
            string catalogoSha256 = Hash(raiz, "catalogoSha256");
            int columnas = Entero(raiz, "columnas");
            int filas = Entero(raiz, "filas");
            if (columnas <= 0 || filas <= 0)
            {
                throw new InvalidDataException($"El atlas debe declarar dimensiones positivas; llegó {columnas}x{filas}.");
            }

            // Multiplying as long keeps a huge declaration such as 100000x100000 from overflowing
            // int and wrapping below the ceiling.
            long celdas = (long)columnas * filas;
            if (celdas > MaximoCeldas)
            {
                throw new InvalidDataException($"El atlas declara {celdas} celdas y el techo es {MaximoCeldas}.");
            }

            IReadOnlyList<EntradaAtlasTile> entradas = LeerEntradas(raiz, columnas, filas);
            Dictionary<ClaveAtlasTile, EntradaAtlasTile> porClave = new(entradas.Count);
            foreach (EntradaAtlasTile entrada in entradas)
            {
                // Equal keys compare as 0, so they pass the order check and are caught here
                // instead.
                if (!porClave.TryAdd(entrada.Clave, entrada))
                {
                    throw new InvalidDataException($"El manifiesto de atlas repite la clave {entrada.Clave.Pieza}/{entrada.Clave.Variante}/{entrada.Clave.RotacionCuartos}.");
                }
            }

            // Runs on the complete list because it compares every later entry against the first
            // one seen for each cell.
            ExigirRegionesBaseCoherentes(entradas);
            return new ManifiestoAtlasTile(
                tilePx, imagen, imagenSha256, catalogoSha256, columnas, filas, entradas, porClave);
        }
    }

    /// <summary>
    /// Reads entries in document order, then requires them to be sorted. An empty array is refused
    /// outright.
    /// </summary>
    private static IReadOnlyList<EntradaAtlasTile> LeerEntradas(JsonElement raiz, int columnas, int filas)
    {
        JsonElement array = raiz.GetProperty("entradas");
        if (array.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("«entradas» debe ser un arreglo JSON.");
        }
        if (array.GetArrayLength() == 0)
        {
            throw new InvalidDataException("El manifiesto de atlas no puede quedarse sin entradas.");
        }

        List<EntradaAtlasTile> entradas = new(array.GetArrayLength());
        foreach (JsonElement elemento in array.EnumerateArray())
        {
            entradas.Add(LeerEntrada(elemento, columnas, filas));
        }

        ExigirOrdenCanonico(entradas);
        return entradas.AsReadOnly();
    }

    /// <summary>
    /// Validates one entry on its own. Frame coordinates are bounds-checked against the declared
    /// grid, so every region lies inside the image.
    /// </summary>
    private static EntradaAtlasTile LeerEntrada(JsonElement elemento, int columnas, int filas)
    {
        if (elemento.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Cada entrada del atlas debe ser un objeto JSON.");
        }

        ExigirCampos(elemento, CamposEntrada, "una entrada del atlas");
        string pieza = Texto(elemento, "pieza");
        if (!UidValido.IsMatch(pieza))
        {
            throw new InvalidDataException("«" + pieza + "» no es un UID de pieza: se espera pz_ y dieciséis hex.");
        }

        int variante = Entero(elemento, "variante");
        if (variante < 0)
        {
            throw new InvalidDataException($"La variante de {pieza} no puede ser negativa; llegó {variante}.");
        }

        int rotacion = Entero(elemento, "rotacionCuartos");
        // Only 0 to 3 are accepted; 4 is rejected, not wrapped to 0.
        if (rotacion is < 0 or > 3)
        {
            throw new InvalidDataException($"La rotación de {pieza} debe estar en 0..3; llegó {rotacion}.");
        }

        IReadOnlyList<RegionAtlasTile> fotogramas = LeerFotogramas(elemento, pieza, columnas, filas);
        int ms = Entero(elemento, "ms");
        if (ms < 0)
        {
            throw new InvalidDataException($"La temporización de {pieza} no puede ser negativa; llegó {ms}.");
        }

        // Timing must match frame count: a still carries ms 0 and an animation a positive ms. So 3
        // frames with ms 0 fail, as does 1 frame with ms 120.
        if (fotogramas.Count == 1 && ms != 0)
        {
            throw new InvalidDataException($"{pieza} tiene un solo fotograma, así que su ms debe ser 0; llegó {ms}.");
        }
        if (fotogramas.Count > 1 && ms <= 0)
        {
            throw new InvalidDataException($"{pieza} está animada, así que su ms debe ser positivo; llegó {ms}.");
        }

        return new EntradaAtlasTile(new ClaveAtlasTile(pieza, variante, rotacion), fotogramas, ms);
    }

    private static IReadOnlyList<RegionAtlasTile> LeerFotogramas(
        JsonElement elemento,
        string pieza,
        int columnas,
        int filas)
    {
        JsonElement arreglo = elemento.GetProperty("fotogramas");
        if (arreglo.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Los fotogramas de " + pieza + " deben ser un arreglo JSON.");
        }
        if (arreglo.GetArrayLength() == 0)
        {
            throw new InvalidDataException(pieza + " se quedó sin fotogramas.");
        }

        List<RegionAtlasTile> regiones = new(arreglo.GetArrayLength());
        foreach (JsonElement par in arreglo.EnumerateArray())
        {
            // Each frame must be a two-element [x,y] array of 32-bit ints; checking x < columnas
            // per frame also keeps a run from wrapping onto the next row.
            if (par.ValueKind != JsonValueKind.Array || par.GetArrayLength() != 2)
            {
                throw new InvalidDataException("Cada fotograma de " + pieza + " debe ser un par [x,y].");
            }

            int x = EnteroDe(par[0], "la x de un fotograma de " + pieza);
            int y = EnteroDe(par[1], "la y de un fotograma de " + pieza);
            if (x < 0 || y < 0 || x >= columnas || y >= filas)
            {
                throw new InvalidDataException($"El fotograma ({x},{y}) de {pieza} cae fuera del atlas {columnas}x{filas}.");
            }

            regiones.Add(new RegionAtlasTile(x, y));
        }

        // Frame i must sit at (start.X + i, start.Y). Frames (3,2),(4,2),(5,2) pass, while
        // (3,2),(5,2) fails at i = 1 because x should be 4. A single frame skips the loop.
        RegionAtlasTile inicio = regiones[0];
        for (int i = 1; i < regiones.Count; i++)
        {
            if (regiones[i].Y != inicio.Y || regiones[i].X != inicio.X + i)
            {
                throw new InvalidDataException(
                    $"La animación de {pieza} debe ser contigua en la fila {inicio.Y} " +
                    $"desde x={inicio.X}; el fotograma {i} está en " +
                    $"({regiones[i].X},{regiones[i].Y}).");
            }
        }

        return regiones.AsReadOnly();
    }

    /// <summary>
    /// Several keys may share cells only if they describe them identically. The first entry seen
    /// for each cell is kept, and each later one must match its start cell, ms and frame count.
    /// Since runs are contiguous in one row, equal start and count mean the same run. E.g. A at
    /// (0,0),(1,0) and B starting at (1,0) share (1,0) but start differently, so the manifest is
    /// rejected.
    /// </summary>
    private static void ExigirRegionesBaseCoherentes(IReadOnlyList<EntradaAtlasTile> entradas)
    {
        Dictionary<RegionAtlasTile, EntradaAtlasTile> primeraPorRegion = new();
        foreach (EntradaAtlasTile entrada in entradas)
        {
            foreach (RegionAtlasTile region in entrada.Fotogramas)
            {
                if (!primeraPorRegion.TryGetValue(region, out EntradaAtlasTile? previa))
                {
                    primeraPorRegion.Add(region, entrada);
                    continue;
                }

                bool coherente =
                    previa.Fotogramas[0] == entrada.Fotogramas[0] &&
                    previa.Ms == entrada.Ms &&
                    previa.Fotogramas.Count == entrada.Fotogramas.Count;
                if (!coherente)
                {
                    throw new InvalidDataException(
                        $"Las claves {previa.Clave.Pieza} y {entrada.Clave.Pieza} se pisan en la " +
                        $"celda ({region.X},{region.Y}) describiéndola de forma distinta.");
                }
            }
        }
    }

    /// <summary>
    /// Comparing each neighbour pair suffices for a total order. Equal neighbours pass here and are
    /// left to the duplicate check.
    /// </summary>
    private static void ExigirOrdenCanonico(IReadOnlyList<EntradaAtlasTile> entradas)
    {
        for (int i = 1; i < entradas.Count; i++)
        {
            if (Comparar(entradas[i - 1].Clave, entradas[i].Clave) > 0)
            {
                throw new InvalidDataException(
                    "Las entradas del atlas deben ir en orden ascendente por " +
                    "(pieza, variante, rotación); rompe en el índice " + i +
                    ".");
            }
        }
    }

    /// <summary>
    /// Ordinal comparison keeps the order independent of culture. Ties on the piece fall back to
    /// variante, then rotation.
    /// </summary>
    private static int Comparar(ClaveAtlasTile izquierda, ClaveAtlasTile derecha)
    {
        int porPieza = string.CompareOrdinal(izquierda.Pieza, derecha.Pieza);
        if (porPieza != 0)
        {
            return porPieza;
        }
        int porVariante = izquierda.Variante.CompareTo(derecha.Variante);
        return porVariante != 0 ? porVariante : izquierda.RotacionCuartos.CompareTo(derecha.RotacionCuartos);
    }

    /// <summary>
    /// Rejects unknown or repeated names in one pass over the object, then reports the first
    /// missing name in the order of permitidos. Matching is case-sensitive, so "Version" counts as
    /// unknown.
    /// </summary>
    private static void ExigirCampos(JsonElement objeto, string[] permitidos, string donde)
    {
        HashSet<string> vistos = new(StringComparer.Ordinal);
        foreach (JsonProperty propiedad in objeto.EnumerateObject())
        {
            if (!permitidos.Contains(propiedad.Name, StringComparer.Ordinal))
            {
                throw new InvalidDataException(donde + " trae el campo desconocido «" + propiedad.Name + "».");
            }
            if (!vistos.Add(propiedad.Name))
            {
                throw new InvalidDataException(donde + " repite el campo «" + propiedad.Name + "».");
            }
        }

        foreach (string esperado in permitidos)
        {
            if (!vistos.Contains(esperado))
            {
                throw new InvalidDataException(donde + " no trae el campo «" + esperado + "».");
            }
        }
    }

    private static string Texto(JsonElement objeto, string campo)
    {
        JsonElement valor = objeto.GetProperty(campo);
        return valor.ValueKind == JsonValueKind.String
            ? valor.GetString()!
            : throw new InvalidDataException("«" + campo + "» debe ser una cadena.");
    }

    private static string Hash(JsonElement objeto, string campo)
    {
        string valor = Texto(objeto, campo);
        // Only the shape is checked, 64 lowercase hex digits; nothing here compares the hash with
        // any file contents.
        return HashValido.IsMatch(valor)
            ? valor
            : throw new InvalidDataException("«" + campo + "» debe ser un SHA-256 de 64 hex en minúsculas.");
    }

    private static int Entero(JsonElement objeto, string campo) =>
        EnteroDe(objeto.GetProperty(campo), "«" + campo + "»");

    /// <summary>
    /// Requires a JSON number that fits Int32 exactly: a quoted "3", 1.5 or 3000000000 are all
    /// rejected.
    /// </summary>
    private static int EnteroDe(JsonElement valor, string donde) =>
        valor.ValueKind == JsonValueKind.Number && valor.TryGetInt32(out int resultado)
            ? resultado
            : throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture, "{0} debe ser un entero de 32 bits.", donde));
}

/*
 * Parses and checks the JSON descriptor of a patch atlas, then says where each variant's cell sits
 * and whether a loaded image matches it. DesdeJson is the only way to build an instance. It
 * rejects duplicate, unknown or missing fields, and checks the version, file names, tile size,
 * grid shape per variant order and hash format. Parse failures are turned into
 * InvalidDataException. Afterwards RegionDe maps a variant index to a rectangle, and ValidarAtlas
 * compares a decoded image's size and SHA-256 hex against what the descriptor declared.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Arte;

// Contrato físico de un atlas de parches (`*.atlas.json` junto a `*.atlas.png`):
// qué celda es cada variante, el tamaño esperado y el enlace con la imagen de
// fallback.
public sealed class DescriptorAtlasStamp
{
    public int Version { get; }
    public string Image { get; }
    public string Fallback { get; }
    public int TileWidth { get; }
    public int TileHeight { get; }
    public int Columns { get; }
    public int Rows { get; }
    public int VariantCount { get; }
    public string VariantOrder { get; }
    public string AtlasSha256 { get; }

    /// <summary>
    /// The only descriptor version accepted; any other value is rejected rather than interpreted.
    /// </summary>
    public const int VersionActual = 1;
    public const string OrdenBitmask = "NW_NE_SW_SE_bitmask";
    public const string OrdenIntercambiable = "intercambiables";
    /// <summary>
    /// The bitmask order fixes the grid at 4 columns by 4 rows holding exactly 16 variants, one per
    /// cell.
    /// </summary>
    private const int ColumnasBitmask = 4;
    private const int FilasBitmask = 4;
    private const int VariantesBitmask = 16;

    // Exactamente estos campos camelCase y sin sinónimos.
    private static readonly HashSet<string> CamposCanonicos =
    [
        "version", "image", "fallback", "tileWidth", "tileHeight",
        "columns", "rows", "variantCount", "variantOrder", "atlasSha256"
    ];

    /// <summary>
    /// Exactly 64 lowercase hex digits; an uppercase digest fails here even though it names the
    /// same hash.
    /// </summary>
    private static readonly Regex Sha256Minusculo =
        new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    private DescriptorAtlasStamp(
        int version, string image, string fallback, int tileWidth, int tileHeight,
        int columns, int rows, int variantCount, string variantOrder, string atlasSha256)
    {
        Version = version;
        Image = image;
        Fallback = fallback;
        TileWidth = tileWidth;
        TileHeight = tileHeight;
        Columns = columns;
        Rows = rows;
        VariantCount = variantCount;
        VariantOrder = variantOrder;
        AtlasSha256 = atlasSha256;
    }

    public static DescriptorAtlasStamp DesdeJson(string texto, string asset)
    {
        ArgumentNullException.ThrowIfNull(texto);
        ArgumentException.ThrowIfNullOrEmpty(asset);
        try
        {
            using var doc = JsonDocument.Parse(texto);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"El descriptor atlas de '{asset}' debe ser un objeto.");

            // Duplicate names are checked by hand before any GetProperty call, so a repeated field
            // cannot leave it ambiguous which value is read.
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            foreach (var prop in raiz.EnumerateObject())
                if (!vistos.Add(prop.Name))
                    throw new InvalidDataException($"El descriptor atlas de '{asset}' duplica '{prop.Name}'.");

            // The ordinal comparison makes a differently cased name such as "Version" count as
            // unknown. Unknown fields are reported before missing ones.
            var desconocidos = vistos.Except(CamposCanonicos, StringComparer.Ordinal).ToArray();
            var ausentes = CamposCanonicos.Except(vistos, StringComparer.Ordinal).ToArray();
            if (desconocidos.Length > 0)
                throw new InvalidDataException(
                    $"El descriptor atlas de '{asset}' contiene campos desconocidos: {string.Join(", ", desconocidos)}.");
            if (ausentes.Length > 0)
                throw new InvalidDataException(
                    $"El descriptor atlas de '{asset}' omite campos: {string.Join(", ", ausentes)}.");

            // GetInt32 throws InvalidOperationException for a non-number and FormatException for a
            // non-Int32 value. GetString returns null for a JSON null and throws for other kinds.
            // The catch below wraps all of these.
            int version = raiz.GetProperty("version").GetInt32();
            string image = raiz.GetProperty("image").GetString()
                ?? throw new InvalidDataException($"El image del atlas de '{asset}' es nulo.");
            string fallback = raiz.GetProperty("fallback").GetString()
                ?? throw new InvalidDataException($"El fallback del atlas de '{asset}' es nulo.");
            int tileWidth = raiz.GetProperty("tileWidth").GetInt32();
            int tileHeight = raiz.GetProperty("tileHeight").GetInt32();
            int columns = raiz.GetProperty("columns").GetInt32();
            int rows = raiz.GetProperty("rows").GetInt32();
            int variantCount = raiz.GetProperty("variantCount").GetInt32();
            string variantOrder = raiz.GetProperty("variantOrder").GetString()
                ?? throw new InvalidDataException($"El variantOrder del atlas de '{asset}' es nulo.");
            string atlasSha256 = raiz.GetProperty("atlasSha256").GetString()
                ?? throw new InvalidDataException($"El atlasSha256 de '{asset}' es nulo.");

            if (version != VersionActual)
                throw new InvalidDataException($"El descriptor atlas de '{asset}' requiere version {VersionActual}.");
            // The names must match the asset exactly: for asset "hierba" only "hierba.atlas.png"
            // and "hierba.png" pass. Any directory part or change of case is rejected.
            if (!string.Equals(image, asset + ".atlas.png", StringComparison.Ordinal) ||
                !string.Equals(fallback, asset + ".png", StringComparison.Ordinal))
                throw new InvalidDataException($"El descriptor atlas de '{asset}' declara image o fallback inseguro/inexacto.");
            if (tileWidth <= 0 || tileHeight <= 0)
                throw new InvalidDataException($"El descriptor atlas de '{asset}' requiere dimensiones de tile positivas.");

            if (string.Equals(variantOrder, OrdenBitmask, StringComparison.Ordinal))
            {
                // For the bitmask order, columns, rows and variantCount are checked together, so
                // their signs need no separate test.
                if (columns != ColumnasBitmask || rows != FilasBitmask || variantCount != VariantesBitmask)
                    throw new InvalidDataException(
                        $"El descriptor atlas de '{asset}' requiere columns={ColumnasBitmask}, " +
                        $"rows={FilasBitmask} y variantCount={VariantesBitmask}.");
            }
            else if (string.Equals(variantOrder, OrdenIntercambiable, StringComparison.Ordinal))
            {
                // Intercambiables: cualquier rejilla rectangular con al menos dos variantes.
                if (columns <= 0 || rows <= 0)
                    throw new InvalidDataException($"El descriptor atlas de '{asset}' requiere rejilla positiva.");
                if (variantCount < 2)
                    throw new InvalidDataException($"El descriptor atlas de '{asset}' requiere al menos dos variantes.");
                // Spare cells are allowed, but a variant cannot lie past the grid. For example, a
                // 3x2 grid has 6 cells, so 5 variants pass and 7 fail. An overflowing product
                // becomes OverflowException, which is wrapped below.
                if (variantCount > checked(columns * rows))
                    throw new InvalidDataException(
                        $"El descriptor atlas de '{asset}' declara {variantCount} variantes " +
                        $"y su rejilla de {columns}x{rows} solo tiene {columns * rows} celdas.");
            }
            else
            {
                throw new InvalidDataException($"El descriptor atlas de '{asset}' declara variantOrder invalido.");
            }

            if (!Sha256Minusculo.IsMatch(atlasSha256))
                throw new InvalidDataException($"El descriptor atlas de '{asset}' requiere atlasSha256 hexadecimal minusculo.");

            // Proves that the full pixel size fits in an int before the instance exists. Later
            // RegionDe and ValidarDimensiones then work within bounds that are already known to
            // fit.
            checked { _ = tileWidth * columns; _ = tileHeight * rows; }

            return new DescriptorAtlasStamp(version, image, fallback, tileWidth, tileHeight,
                columns, rows, variantCount, variantOrder, atlasSha256);
        }
        catch (InvalidDataException)
        {
            // Rethrowing unchanged keeps the specific messages above instead of replacing them
            // with the generic one.
            throw;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            // The original exception is kept as the inner exception, so the JSON or number error
            // can still be inspected.
            throw new InvalidDataException($"El descriptor atlas de '{asset}' es invalido.", e);
        }
    }

    // Región de la variante (0..VariantCount-1) y comprobaciones de tamaño/SHA.
    public RegionAtlasStamp RegionDe(int variante)
    {
        // Valid indices run from 0 to VariantCount-1. With 16 variants, 16 throws.
        if (variante < 0 || variante >= VariantCount)
            throw new ArgumentOutOfRangeException(nameof(variante), variante,
                $"La variante del atlas debe estar entre 0 y {VariantCount - 1}.");
        // Cells are numbered row by row. With Columns 4 and 32x32 tiles, variant 6 lands in column
        // 2 of row 1, giving X 64, Y 32, size 32x32.
        return checked(new RegionAtlasStamp(
            (variante % Columns) * TileWidth, (variante / Columns) * TileHeight, TileWidth, TileHeight));
    }

    public void ValidarDimensiones(int ancho, int alto)
    {
        int anchoEsperado, altoEsperado;
        try
        {
            // An overflow here is reported as InvalidDataException, so callers handle a single
            // error type for any size mismatch.
            anchoEsperado = checked(Columns * TileWidth);
            altoEsperado = checked(Rows * TileHeight);
        }
        catch (OverflowException e)
        {
            throw new InvalidDataException("Las dimensiones declaradas del atlas desbordan.", e);
        }

        // Both sides must match exactly. A 4x4 grid of 32-pixel tiles expects a 128x128 image.
        if (ancho != anchoEsperado || alto != altoEsperado)
            throw new InvalidDataException($"El atlas mide {ancho}x{alto}, pero declara {anchoEsperado}x{altoEsperado}.");
    }

    public void ValidarAtlas(int ancho, int alto, string sha256Hex)
    {
        // The size is checked first, so a wrongly sized image is reported as such even when its
        // hash also differs.
        ValidarDimensiones(ancho, alto);
        // The comparison is ordinal and case-sensitive. Since atlasSha256 is always lowercase, the
        // caller must pass lowercase hex.
        if (!string.Equals(AtlasSha256, sha256Hex, StringComparison.Ordinal))
            throw new InvalidDataException("El SHA-256 del atlas no coincide con atlasSha256.");
    }
}

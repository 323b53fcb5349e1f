/*
 * Validates a rectangular grid of 1 to 32 rows and columns, copies it into one flat row-major
 * character array, and fingerprints it with SHA-256. All the work happens in the constructor, and
 * the object cannot change afterwards. After construction, callers can check whether a position
 * falls inside the chunk, read one cell, or get copies of the rows. The descriptor carries
 * identity, versions, hash and size without the cells.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Segmento canónico de 32x32 casillas dentro de una capa propia de una zona.
/// Una capa nunca comparte espacio coordenado con otra capa de la misma zona.
/// </summary>
public sealed class ChunkMapa
{
    public const int Lado = 32;
    public const int VersionInicial = 1;
    public const int VersionEsquemaActual = 1;

    private readonly char[] _casillas;

    public ChunkMapa(
        string zonaId,
        CoordenadaChunk coordenada,
        IReadOnlyList<string> filas,
        int version = VersionInicial,
        int versionEsquema = VersionEsquemaActual,
        IEnumerable<string>? contenidoAdicionalCanonico = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zonaId);
        ArgumentNullException.ThrowIfNull(filas);
        if (version <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        if (versionEsquema <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(versionEsquema));
        }

        // The row count is checked before `filas[0]` is read below, so an empty list throws here
        // instead of indexing out of range.
        if (filas.Count is < 1 or > Lado)
        {
            throw new ArgumentException($"Un chunk debe medir entre 1 y {Lado} filas.", nameof(filas));
        }

        ZonaId = zonaId;
        Coordenada = coordenada;
        Id = coordenada.Identificador(zonaId);
        Version = version;
        VersionEsquema = versionEsquema;
        Alto = filas.Count;
        // The first row fixes the width, and the loop rejects any later row of a different length,
        // so the grid is always a full rectangle.
        Ancho = filas[0].Length;

        if (Ancho is < 1 or > Lado)
        {
            throw new ArgumentException($"Un chunk debe medir entre 1 y {Lado} columnas.", nameof(filas));
        }

        _casillas = new char[Ancho * Alto];
        for (var y = 0; y < Alto; y++)
        {
            if (filas[y].Length != Ancho)
            {
                throw new ArgumentException($"La fila {y} del chunk no mide {Ancho}.", nameof(filas));
            }

            // Row y starts at offset y*Ancho; with a width of 32, row 2 occupies indices 64 to 95.
            filas[y].CopyTo(0, _casillas, y * Ancho, Ancho);
        }

        Hash = CalcularHash(
            zonaId,
            coordenada,
            filas,
            version,
            versionEsquema,
            contenidoAdicionalCanonico ?? Array.Empty<string>());

        Descriptor = new DescriptorChunkMapa(Id, Coordenada, Version, VersionEsquema, Hash, Ancho, Alto);
    }

    public string ZonaId { get; }
    public CoordenadaChunk Coordenada { get; }
    public string Id { get; }
    public int Version { get; }
    public int VersionEsquema { get; }
    public string Hash { get; }
    public int Ancho { get; }
    public int Alto { get; }
    public int OrigenX => Coordenada.OrigenX;
    public int OrigenY => Coordenada.OrigenY;
    public DescriptorChunkMapa Descriptor { get; }

    /// <summary>
    /// The floor must match, and X and Y must fall in the half-open ranges from the origin up to
    /// origin plus width or height.
    /// </summary>
    public bool Contiene(Posicion posicion) =>
        posicion.Piso == Coordenada.Piso &&
        posicion.X >= OrigenX &&
        posicion.Y >= OrigenY &&
        posicion.X < OrigenX + Ancho &&
        posicion.Y < OrigenY + Alto;

    public char CasillaEn(Posicion posicion)
    {
        if (!Contiene(posicion))
        {
            throw new ArgumentOutOfRangeException(
                nameof(posicion),
                posicion,
                $"La posicion no pertenece al chunk '{Id}'.");
        }

        // Converts to local coordinates, then to a row-major index: origin (64,32), width 32 and
        // position (70,33) give 1*32+6 = 38.
        return _casillas[(posicion.Y - OrigenY) * Ancho + posicion.X - OrigenX];
    }

    public IReadOnlyList<string> Filas()
    {
        var filas = new string[Alto];
        for (var y = 0; y < Alto; y++)
        {
            // Each call builds new strings, so callers never hold a reference into `_casillas`.
            filas[y] = new string(_casillas, y * Ancho, Ancho);
        }

        return Array.AsReadOnly(filas);
    }

    private static string CalcularHash(
        string zonaId,
        CoordenadaChunk coordenada,
        IReadOnlyList<string> filas,
        int version,
        int versionEsquema,
        IEnumerable<string> contenidoAdicionalCanonico)
    {
        var builder = new StringBuilder();
        Agregar(builder, "chunk-mapa");
        Agregar(builder, versionEsquema.ToString(CultureInfo.InvariantCulture));
        Agregar(builder, version.ToString(CultureInfo.InvariantCulture));
        Agregar(builder, zonaId);
        Agregar(builder, coordenada.Piso.ToString(CultureInfo.InvariantCulture));
        Agregar(builder, coordenada.X.ToString(CultureInfo.InvariantCulture));
        Agregar(builder, coordenada.Y.ToString(CultureInfo.InvariantCulture));
        foreach (var fila in filas)
        {
            Agregar(builder, fila);
        }

        // The extra strings are sorted ordinally, so the order they are supplied in does not
        // change the hash; duplicates are kept and each one is hashed.
        foreach (var contenido in contenidoAdicionalCanonico.Order(StringComparer.Ordinal))
        {
            Agregar(builder, contenido);
        }

        return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())))
            .ToLowerInvariant();
    }

    private static void Agregar(StringBuilder destino, string valor)
    {
        // Each value becomes its length, a colon, the value and a newline, so "ab" yields
        // "2:ab\n". The prefix keeps values that contain ':' or '\n' from running into their
        // neighbours. The length counts UTF-16 chars, not UTF-8 bytes.
        destino.Append(valor.Length).Append(':').Append(valor).Append('\n');
    }
}

public sealed record ReferenciaChunkMapa(
    string IdEstable,
    CoordenadaChunk Propietario,
    CoordenadaChunk Destino,
    string Tipo);

/// <summary>Lo que se publica de un chunk sin sus casillas: identidad, versión, huella y medida.</summary>
public sealed record DescriptorChunkMapa(
    string Id,
    CoordenadaChunk Coordenada,
    int Version,
    int VersionEsquema,
    string Hash,
    int Ancho,
    int Alto);

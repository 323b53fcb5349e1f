using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Uno de los dos acuerdos del carril híbrido de tile: la LÍNEA CANÓNICA.
///
/// En C# la forma canónica ES un <see cref="CeldaTileProyectada"/> — un registro con igualdad
/// estructural — así que este fichero no se limita a rotular el orden: lo PRODUCE desde la
/// proyección. La paridad se consigue en un solo ida y vuelta: se proyecta, se serializa con
/// <see cref="Linea"/>, y se compara la huella.
///
/// Orden fijado (estrato ascendente, luego fila <c>y</c> y columna <c>x</c>) — incluida la clave
/// de baldosa autorada y, figurando, lo que ya resolvió la UV. Debajo del manifiesto viaja el
/// <see cref="ArbolEscena"/>; el Godot nativo hace su proyección con la MISMA
/// clave autorada, y la acusación hunde la compilación enlazada si difieren.
/// </summary>
public static class ParidadTileHibrido
{
    /// <summary>Serializa una celda: la coordenada del chunk y la forma canónica de la celda.</summary>
    public static string Linea(CoordenadaChunk chunk, CeldaTileProyectada celda)
    {
        ArgumentNullException.ThrowIfNull(celda);
        // Fields are joined with '|', and pairs inside a field with ','. Example: chunk (-1,2),
        // Terreno, cell (5,7), variant 0, quarter turns 1 gives "-1,2|terreno|5,7|<pieza>|0|1".
        // Any change here changes every signature.
        return $"{Numero(chunk.X)},{Numero(chunk.Y)}|{Token(celda.Estrato)}|{Numero(celda.X)},{Numero(celda.Y)}|{celda.Clave.Pieza}|{Numero(celda.Clave.Variante)}|{Numero(celda.Clave.RotacionCuartos)}";
    }

    /// <summary>La línea canónica de cada celda, en el orden de la proyección.</summary>
    public static IReadOnlyList<string> Lineas(ProyeccionTileChunk proyeccion)
    {
        ArgumentNullException.ThrowIfNull(proyeccion);
        var lineas = new string[proyeccion.Celdas.Count];
        for (int i = 0; i < lineas.Length; i++)
            lineas[i] = Linea(proyeccion.Chunk, proyeccion.Celdas[i]);
        return lineas;
    }

    /// <summary>
    /// La firma del acuerdo A, en la MISMA relación con el carril híbrido que el
    /// <c>firma_sha256</c> de la escena Godot con su manifiesto (la COMPUERTA
    /// FINA falla si no coinciden). Carril verde declarado: sin Godot gemela.
    /// </summary>
    public static string FirmaDe(ProyeccionTileChunk proyeccion)
    {
        ArgumentNullException.ThrowIfNull(proyeccion);
        // ConditionalWeakTable matches by reference, not record equality, so two equal projections
        // each compute once. Its keys are weak, so the cache does not keep projections alive. A
        // projection changed after its first signature keeps the stale value.
        return Firmas.GetValue(proyeccion, p => new Firma(Huella(Lineas(p)))).Valor;
    }

    /// <summary>Huella del conjunto proyectado de un mundo entero.</summary>
    public static ResumenParidadTile Resumir(IEnumerable<ProyeccionTileChunk> proyecciones)
    {
        ArgumentNullException.ThrowIfNull(proyecciones);
        var lineas = new List<string>();
        int chunks = 0;
        foreach (var proyeccion in proyecciones)
        {
            ArgumentNullException.ThrowIfNull(proyeccion);
            chunks++;
            lineas.AddRange(Lineas(proyeccion));
        }
        // Every projection counts as a chunk, even one with no cells, so an empty chunk still
        // changes the count but not the hash.
        return new ResumenParidadTile(Huella(lineas), lineas.Count, chunks);
    }

    /// <summary>Atajo de extremo a extremo sobre todos los chunks cargados de un mapa.</summary>
    public static ResumenParidadTile Resumir(MapaZona mapa, CatalogoPiezasVisuales catalogo, ManifiestoAtlasTile atlas)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        ArgumentNullException.ThrowIfNull(catalogo);
        ArgumentNullException.ThrowIfNull(atlas);
        return Resumir(mapa.CoordenadasChunksCargados.Select(chunk => ProyectorTileHibrido.Proyectar(mapa.Visual, catalogo, atlas, chunk)));
    }

    /// <summary>
    /// These tokens enter the hash, so renaming the enum member is harmless but editing a token
    /// changes every signature. A new stratum with no token throws instead of hashing silently.
    /// </summary>
    private static string Token(EstratoTile estrato) => estrato switch
    {
        EstratoTile.Terreno => "terreno",
        EstratoTile.Detalle => "detalle",
        EstratoTile.Frente => "frente",
        EstratoTile.Base => "base",
        _ => throw new ArgumentOutOfRangeException(nameof(estrato), estrato, "estrato de tile sin token de paridad"),
    };

    /// <summary>
    /// Invariant culture keeps negative and large numbers identical on every machine locale.
    /// </summary>
    private static string Numero(int valor) => valor.ToString(CultureInfo.InvariantCulture);

    /// <summary>SHA-256 de las líneas ordenadas por ordinal — al margen del orden de emisión.</summary>
    private static string Huella(IEnumerable<string> lineas)
    {
        var acumulador = new StringBuilder();
        // Ordinal sorting makes the hash independent of projection or chunk order. Duplicate lines
        // are kept, so a repeated cell still changes the hash.
        foreach (var linea in lineas.Order(StringComparer.Ordinal))
            acumulador.Append(linea).Append('\n');
        // Every line, including the last, ends in '\n'. Output is lowercase hex so it compares
        // equal to other lowercase SHA-256 digests.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(acumulador.ToString()))).ToLowerInvariant();
    }

    // caché por instancia: cada proyección calcula su firma una sola vez
    private static readonly ConditionalWeakTable<ProyeccionTileChunk, Firma> Firmas = new();

    private sealed record Firma(string Valor);
}

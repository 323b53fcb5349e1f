/*
 * Reads a zone's floor, size and placement from JSON, and finds pairs of zones on the same floor
 * whose rectangles overlap within the same placement group. Leer takes the size from the map,
 * Intersecta tests two rectangles, and Solapamientos reports each overlapping pair once.
 */
using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

public sealed record RegionEspacialZona(
    string ZonaId,
    int Piso,
    int Ancho,
    int Alto,
    UbicacionZona? Ubicacion)
{
    public static RegionEspacialZona Leer(JsonElement zona)
    {
        var mapa = zona.GetProperty("mapa");
        // A map given as an array of rows takes its width from the first row's length and its
        // height from the row count; any other map must carry explicit ancho and alto.
        int ancho = mapa.ValueKind == JsonValueKind.Array ? mapa[0].GetString()!.Length : mapa.GetProperty("ancho").GetInt32();
        int alto = mapa.ValueKind == JsonValueKind.Array ? mapa.GetArrayLength() : mapa.GetProperty("alto").GetInt32();
        return new RegionEspacialZona(zona.GetProperty("id").GetString()!, zona.GetProperty("piso").GetInt32(), ancho, alto, UbicacionZona.Leer(zona));
    }

    /// <summary>
    /// This is a half-open rectangle test, widened to long so that origin plus size cannot overflow
    /// int. Zones that only touch, such as origin 0 with width 10 next to origin 10, do not
    /// intersect. A zone without Ubicacion, or a zone in a different group, never intersects.
    /// </summary>
    public bool Intersecta(RegionEspacialZona otra)
        => Ubicacion is { } a && otra.Ubicacion is { } b && a.Grupo == b.Grupo
           && a.OrigenX < (long)b.OrigenX + otra.Ancho && b.OrigenX < (long)a.OrigenX + Ancho
           && a.OrigenY < (long)b.OrigenY + otra.Alto && b.OrigenY < (long)a.OrigenY + Alto;

    public bool Contiene(long x, long y) => Ubicacion is { } a && x >= a.OrigenX && x < (long)a.OrigenX + Ancho
                                            && y >= a.OrigenY && y < (long)a.OrigenY + Alto;

    /// <summary>
    /// Each unordered pair is compared once because j starts after i. Ubicacion is non-null in the
    /// message because Intersecta is true only when both zones have one.
    /// </summary>
    public static IEnumerable<string> Solapamientos(IReadOnlyList<RegionEspacialZona> zonas)
    {
        for (int i = 0; i < zonas.Count; i++)
            for (int j = i + 1; j < zonas.Count; j++)
                if (zonas[i].Piso == zonas[j].Piso && zonas[i].Intersecta(zonas[j]))
                    yield return $"Las zonas '{zonas[i].ZonaId}' y '{zonas[j].ZonaId}' " +
                                 $"se solapan en el grupo '{zonas[i].Ubicacion!.Grupo}', piso {zonas[i].Piso}.";
    }
}

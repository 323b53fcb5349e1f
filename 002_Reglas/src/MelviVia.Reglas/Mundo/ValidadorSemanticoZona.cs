/*
 * Checks the authored JSON of one zone for semantic errors, then checks the set of zones for link
 * destinations. Preparar expands the map rows and composes collision from the visual layer when
 * one is present. It then builds a MapaZona and hands it to Validar, which either throws with
 * every error joined by newlines or returns the map with its link destinations. ComprobarDestinos
 * must run after all zones are prepared, since a destination can only be resolved against the
 * whole set.
 */
using System.Linq;
using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// The arrival point of a link. Its Posicion is read with floor 0 and given the destination's floor
/// when it is checked.
/// </summary>
public sealed record DestinoEnlaceZona(string ZonaId, Posicion Posicion);
public sealed record ZonaSemantica(MapaZona Mapa, IReadOnlyList<DestinoEnlaceZona> Destinos);

public static class ValidadorSemanticoZona
{
    public static ZonaSemantica Preparar(JsonElement raiz, CatalogoPiezasVisuales? catalogo)
    {
        int piso = raiz.GetProperty("piso").GetInt32();
        // The check runs before the floor is narrowed to sbyte, so a value such as 200 never wraps
        // into a valid-looking floor.
        if (piso is < -15 or > 15) throw new InvalidDataException("El piso debe estar entre -15 y 15.");
        string[] filas = MapaAutor.Expandir(raiz.GetProperty("mapa"));
        if (raiz.TryGetProperty("visual", out var visual))
            filas = ComposicionColisionZona.Componer(filas, visual, catalogo);
        return Validar(raiz, new MapaZona(
            raiz.GetProperty("id").GetString()!,
            (sbyte)piso,
            filas,
            null));
    }

    public static void ValidarConjunto(IEnumerable<ZonaSemantica> zonas)
    {
        var errores = ComprobarDestinos(zonas);
        if (errores.Count > 0) throw new InvalidDataException(string.Join("\n", errores));
    }

    public static IReadOnlyList<string> ComprobarDestinos(IEnumerable<ZonaSemantica> zonas)
    {
        var todas = zonas.ToArray();
        // Ids are grouped ordinally, so ids that differ only in case count as separate zones. An
        // id that appears more than once is reported as a duplicate and is left out of the lookup.
        // Links to that id then also get the "no existe o es ambiguo" error.
        var grupos = todas.GroupBy(z => z.Mapa.Id, StringComparer.Ordinal).ToArray();
        var errores = grupos.Where(g => g.Count() != 1).Select(g => $"Zona duplicada '{g.Key}'.").ToList();
        var unicos = grupos.Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single().Mapa);
        foreach (var zona in todas)
            foreach (var enlace in zona.Destinos)
                if (!unicos.TryGetValue(enlace.ZonaId, out var mapaDestino))
                    errores.Add($"Zona '{zona.Mapa.Id}': el destino '{enlace.ZonaId}' no existe o es ambiguo.");
                else if (!mapaDestino.EsTransitable(enlace.Posicion with { Piso = mapaDestino.Piso }))
                    errores.Add($"Zona '{zona.Mapa.Id}': la llegada a '{enlace.ZonaId}' en {enlace.Posicion} no es transitable.");
        return errores;
    }

    public static ZonaSemantica Validar(JsonElement raiz, MapaZona mapa)
    {
        // Every error is collected before throwing, so one failure reports all problems at once.
        var errores = Comprobar(raiz, mapa);
        if (errores.Count > 0) throw new InvalidDataException(string.Join("\n", errores));
        // Destinations keep floor 0 here, because the destination's floor is only known once the
        // whole set is checked.
        return new ZonaSemantica(mapa, raiz.TryGetProperty("enlaces", out var enlaces)
            ? enlaces.EnumerateArray().Select(e => new DestinoEnlaceZona(
                e.GetProperty("zonaDestino").GetString()!,
                Punto(e.GetProperty("hasta"), 0))).ToArray()
            : Array.Empty<DestinoEnlaceZona>());
    }

    /// <summary>
    /// Returns the messages instead of throwing. Each message is prefixed with the zone id, and
    /// points are placed on the map's own floor.
    /// </summary>
    public static IReadOnlyList<string> Comprobar(JsonElement raiz, MapaZona mapa)
    {
        var errores = new List<string>();
        void Error(string mensaje) => errores.Add($"Zona '{mapa.Id}': {mensaje}");
        void PuntoTransitable(JsonElement punto, string uso)
        {
            var posicion = Punto(punto, mapa.Piso);
            if (!mapa.EsTransitable(posicion)) Error($"{uso} {posicion} no cae sobre suelo transitable.");
        }

        int piso = raiz.GetProperty("piso").GetInt32();
        if (piso is < -15 or > 15) Error("el piso debe estar entre -15 y 15.");
        PuntoTransitable(raiz.GetProperty("entrada"), "la entrada");

        if (raiz.TryGetProperty("apariciones", out var apariciones))
        {
            // A safe zone may include the apariciones key only if the array is empty.
            if (raiz.GetProperty("riesgo").GetString() == "segura" && apariciones.GetArrayLength() > 0)
                Error("una zona segura no puede declarar apariciones de criaturas hostiles.");
            foreach (var item in apariciones.EnumerateArray())
            {
                int cantidad = item.GetProperty("cantidadBase").GetInt32();
                if (cantidad < 1) Error("cantidadBase debe ser positiva.");
                if (item.TryGetProperty("segundosReaparicion", out var segundos) && segundos.GetInt32() < 1)
                    Error("segundosReaparicion debe ser positivo.");

                bool tieneTerritorio = item.TryGetProperty("puntos", out var puntos);
                // A radius without puntos fails, and so does a radius outside 1..16, such as 20.
                // Both raise the same message.
                if (item.TryGetProperty("radioTerritorio", out var radio) && (!tieneTerritorio || radio.GetInt32() is < 1 or > 16))
                    Error("radioTerritorio requiere puntos y un radio entre 1 y 16.");
                if (tieneTerritorio)
                {
                    var posiciones = puntos.EnumerateArray().Select(p => Punto(p, mapa.Piso)).ToArray();
                    // For example, cantidadBase 3 with only two points fails. Repeated points are
                    // found by comparing the Distinct count against the total.
                    if (posiciones.Length > 256 || posiciones.Length == 0 || posiciones.Length < cantidad || posiciones.Distinct().Count() != posiciones.Length)
                        Error("los puntos de aparicion deben ser distintos, entre 1 y 256 y al menos cantidadBase.");
                    foreach (var punto in puntos.EnumerateArray())
                        PuntoTransitable(punto, "el punto de aparicion");
                }
            }
        }

        if (raiz.TryGetProperty("enlaces", out var enlaces))
            foreach (var enlace in enlaces.EnumerateArray())
            {
                PuntoTransitable(enlace.GetProperty("desde"), "el origen del enlace");
                bool barco = enlace.TryGetProperty("barco", out var barcoVal) && barcoVal.GetBoolean();
                bool conCoste = enlace.TryGetProperty("costeMoneda", out var coste);
                if (conCoste && coste.GetInt32() < 0) Error("costeMoneda no puede ser negativo.");
                // The boat flag and the cost must agree, so a boat without costeMoneda and a
                // non-boat with one are both errors. A boat with cost 0 passes.
                if (barco != conCoste) Error("costeMoneda solo se admite en barcos y es obligatorio en ellos.");
                if (barco && (!enlace.TryGetProperty("avisoClave", out var avisoClave) || string.IsNullOrWhiteSpace(avisoClave.GetString())))
                    Error("un enlace de barco debe declarar avisoClave.");
            }
        if (raiz.TryGetProperty("jefeDeMundo", out var jefe))
            PuntoTransitable(jefe.GetProperty("aparicion"), "la aparicion del jefe de mundo");
        return errores;
    }

    /// <summary>
    /// Builds a position from x and y on the given floor.
    /// </summary>
    private static Posicion Punto(JsonElement punto, sbyte piso)
        => new(punto.GetProperty("x").GetInt32(), punto.GetProperty("y").GetInt32(), piso);
}

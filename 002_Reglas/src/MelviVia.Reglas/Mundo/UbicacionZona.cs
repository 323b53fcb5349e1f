/*
 * Reads the optional "ubicacion" object of a zone's JSON into this record: a missing property
 * gives null, while a present but malformed one ends in InvalidDataException.
 */
using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Ubicación visual declarada por una zona: grupo espacial y origen global (x,y) de su esquina noroeste.
/// </summary>
public sealed record UbicacionZona(string Grupo, int OrigenX, int OrigenY)
{
    public static UbicacionZona? Leer(System.Text.Json.JsonElement zona)
    {
        if (!zona.TryGetProperty("ubicacion", out var ubicacion))
        {
            return null;
        }

        try
        {
            var grupo = ubicacion.GetProperty("grupo").GetString();
            // Anchored whole-string match: "puerto_1" passes, while "Puerto" or "1puerto" fail.
            if (grupo is null || !Regex.IsMatch(grupo, "\\A[a-z][a-z0-9_]*\\z"))
            {
                throw new InvalidDataException("El grupo espacial debe ser un identificador valido.");
            }

            var origen = ubicacion.GetProperty("origen");
            return new UbicacionZona(grupo, origen.GetProperty("x").GetInt32(), origen.GetProperty("y").GetInt32());
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
        {
            // Wraps missing keys, wrong JSON kinds and out-of-range numbers; the bad-group
            // exception above is not among the filtered types, so it passes through unwrapped.
            throw new InvalidDataException("La ubicacion requiere grupo y origen XY enteros.", exception);
        }
    }
}

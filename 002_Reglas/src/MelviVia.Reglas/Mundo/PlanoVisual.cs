/*
 * Defines a tile's light record and its ambience, whose tint must be '#' plus six hex digits.
 * Parsear accepts only a JSON object whose sole field is "tinte", and rejects other input with
 * InvalidDataException before calling the constructor.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Una luz de una casilla: posicion, radio, color y energia.
/// </summary>
public sealed record LuzVisual(float X, float Y, float Radio, string Color, float Energia);

/// <summary>
/// Ambientacion de una casilla, con un tinte '#rrggbb'.
/// </summary>
public sealed record AmbienteVisual
{
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails; "#A1b2C3" matches, "#abc"
    /// does not.
    /// </summary>
    private static readonly Regex TinteValido = new Regex(
        @"\A#[0-9a-fA-F]{6}\z",
        RegexOptions.CultureInvariant);

    private readonly string tinte;

    /// <param name="tinte">El tinte en '#rrggbb'; se guarda en minusculas.</param>
    public AmbienteVisual(string tinte)
    {
        if (tinte == null || !TinteValido.IsMatch(tinte))
        {
            throw new System.ArgumentException("El tinte del ambiente es '#rrggbb'.", nameof(tinte));
        }

        // Lowercasing makes record equality treat "#FFFFFF" and "#ffffff" as equal.
        this.tinte = tinte.ToLowerInvariant();
    }

    public string Tinte => tinte;

    public static AmbienteVisual Parsear(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("El ambiente del plano visual debe ser un objeto.");
        }

        string valor = null;
        foreach (JsonProperty propiedad in json.EnumerateObject())
        {
            if (propiedad.Name != "tinte")
            {
                throw new InvalidDataException("El ambiente del plano visual no admite el campo '" + propiedad.Name + "'.");
            }

            // A repeated "tinte" key keeps its last value; a non-string value becomes null and
            // fails below.
            valor = propiedad.Value.ValueKind == JsonValueKind.String ? propiedad.Value.GetString() : null;
        }

        // An empty object also ends here, and this check raises InvalidDataException rather than
        // the constructor's ArgumentException.
        if (valor == null || !TinteValido.IsMatch(valor))
        {
            throw new InvalidDataException("El ambiente del plano visual necesita un tinte '#rrggbb'.");
        }

        return new AmbienteVisual(valor);
    }
}

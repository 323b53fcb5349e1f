/*
 * Carries an optional connector string for each of the four cardinal directions.
 */
namespace MelviVia.Reglas.Mundo;

public sealed record ConectoresVisuales(string? Norte = null, string? Este = null, string? Sur = null, string? Oeste = null);

/*
 * Immutable value type holding two coordinates, a flag and a two-component direction.
 */
namespace MelviVia.Cliente.Interfaz;

public readonly record struct SituacionMarcaMinimapa(float X, float Y, bool Dentro, float DireccionX, float DireccionY);

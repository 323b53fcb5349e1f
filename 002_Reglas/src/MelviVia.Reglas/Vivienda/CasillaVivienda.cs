/*
 * Immutable grid cell identified by X and Y; equal coordinates compare equal as keys.
 */
namespace MelviVia.Reglas.Vivienda;

public readonly record struct CasillaVivienda(int X, int Y);

/*
 * Pairs a byte piece index with an integer RGB color.
 */
namespace MelviVia.Reglas.Arte;

public readonly record struct ColorPieza(byte Pieza, int Rgb);

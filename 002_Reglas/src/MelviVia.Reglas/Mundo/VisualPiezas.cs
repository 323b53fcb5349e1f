/*
 * Defines two immutable records, compared by value, that hold light and minimap-colour data for
 * pieces.
 */
namespace MelviVia.Reglas.Mundo;

public sealed record LuzPiezaVisual(float Dx, float Dy, float Radio, string Color, float Energia);
public sealed record ColorMinimapaPiezaVisual(string Color, double Cobertura, OrigenColorMinimapaVisual OrigenColor, string PngSha256);

namespace MelviVia.Reglas.Arte;

/// <summary>Clave exacta de una entrada del atlas: pieza, variante y giro.</summary>
public readonly record struct ClaveAtlasTile(string Pieza, int Variante, int RotacionCuartos);

/// <summary>Celda del atlas, en casillas (no en píxeles).</summary>
public readonly record struct RegionAtlasTile(int X, int Y);

/// <summary>Una entrada del atlas: su clave, sus fotogramas contiguos y los ms de cada uno (0 si es fija).</summary>
public sealed record EntradaAtlasTile(ClaveAtlasTile Clave, IReadOnlyList<RegionAtlasTile> Fotogramas, int Ms);

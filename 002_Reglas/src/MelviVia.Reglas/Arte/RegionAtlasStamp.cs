namespace MelviVia.Reglas.Arte;

// Rectángulo físico de un parche dentro del atlas (no el algoritmo de recorte).
public readonly record struct RegionAtlasStamp(int X, int Y, int Ancho, int Alto);

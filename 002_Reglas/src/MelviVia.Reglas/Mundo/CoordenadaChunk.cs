namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Coordenada de un chunk de <see cref="ChunkMapa.Lado"/> casillas de lado dentro de un piso.
/// </summary>
public readonly record struct CoordenadaChunk(int X, int Y, sbyte Piso = 0)
{
    /// <summary>Primera columna global del chunk.</summary>
    public int OrigenX => X * ChunkMapa.Lado;

    /// <summary>Primera fila global del chunk.</summary>
    public int OrigenY => Y * ChunkMapa.Lado;

    /// <summary>Identificador estable del chunk dentro de su zona.</summary>
    public string Identificador(string zonaId) => $"{zonaId}/p{Piso}/c{X}_{Y}";

    /// <summary>El chunk que contiene la posición, con división entera hacia abajo.</summary>
    public static CoordenadaChunk Desde(Posicion posicion) =>
        new((int)Math.Floor(posicion.X / (double)ChunkMapa.Lado),
            (int)Math.Floor(posicion.Y / (double)ChunkMapa.Lado),
            posicion.Piso);
}

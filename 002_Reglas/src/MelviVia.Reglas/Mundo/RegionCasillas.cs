using System;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Una región finita de casillas en coordenadas globales.
/// </summary>
public readonly record struct RegionCasillas(int X, int Y, int Ancho, int Alto)
{
    public static RegionCasillas DeChunk(CoordenadaChunk chunk) =>
        new(chunk.OrigenX, chunk.OrigenY, ChunkMapa.Lado, ChunkMapa.Lado);

    public static RegionCasillas DeMapa(MapaZona mapa)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        return new RegionCasillas(0, 0, mapa.Ancho, mapa.Alto);
    }

    /// <summary>
    /// The ends are long so that X + Ancho cannot overflow int. Each end is exclusive.
    /// </summary>
    public long FinX => (long)X + Ancho;

    public long FinY => (long)Y + Alto;

    /// <summary>
    /// A region with zero or negative size contains nothing.
    /// </summary>
    public bool Contiene(int x, int y) =>
        Ancho > 0 && Alto > 0 && x >= X && x < FinX && y >= Y && y < FinY;

    /// <summary>
    /// La región más <paramref name="casillas"/> por cada lado, como copia nueva. Cero
    /// devuelve la misma región.
    /// </summary>
    public RegionCasillas Expandida(int casillas)
    {
        if (casillas < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(casillas), casillas, "El halo no puede ser negativo.");
        }
        // checked throws OverflowException instead of wrapping near int limits. Example: (2, 3, 4,
        // 5) expanded by 1 gives (1, 2, 6, 7).
        checked
        {
            return new RegionCasillas(X - casillas, Y - casillas, Ancho + 2 * casillas, Alto + 2 * casillas);
        }
    }
}

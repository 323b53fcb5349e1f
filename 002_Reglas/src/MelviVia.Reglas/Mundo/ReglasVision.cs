/*
 * Decides line of sight between two positions on the same floor by stepping along a Bresenham
 * line, and lists the map chunks that overlap a square area of interest.
 */
using System;
using System.Collections.Generic;

namespace MelviVia.Reglas.Mundo;
public static class ReglasVision
{
    /// <summary>
    /// The default blocker is a tile inside the map whose terrain is '#'. Positions outside the map
    /// never block.
    /// </summary>
    public static bool HayLineaDeVista(MapaZona mapa, Posicion desde, Posicion hasta) => HayLineaDeVista(mapa, desde, hasta, (m, p) => m.Contiene(p) && MapaZona.Terreno(m.CasillaEn(p)) == '#');
    public static bool HayLineaDeVista<T>(T mapa, Posicion desde, Posicion hasta, Func<T, Posicion, bool> bloquea)
    {
        if (desde.Piso != hasta.Piso) return false;
        if (desde == hasta) return true;
        // Integer Bresenham with dy kept negative. error tracks how far the stepped cell drifts
        // from the ideal line.
        var x = desde.X; var y = desde.Y; var dx = Math.Abs(hasta.X - x); var dy = -Math.Abs(hasta.Y - y);
        var sx = x < hasta.X ? 1 : -1; var sy = y < hasta.Y ? 1 : -1; var error = dx + dy;
        while (true)
        {
            var e2 = 2 * error;
            if (e2 >= dy) { error += dy; x += sx; }
            if (e2 <= dx) { error += dx; y += sy; }
            // The destination is tested before blocking, so a wall at the target still counts as
            // visible. The origin is never tested.
            if (x == hasta.X && y == hasta.Y) return true;
            var punto = new Posicion(x, y, desde.Piso);
            if (bloquea(mapa, punto)) return false;
        }
    }
    /// <summary>
    /// A negative radius never contains any position.
    /// </summary>
    public static bool EstaEnAreaDeInteres(Posicion centro, Posicion otra, int radio) => radio >= 0 && centro.Piso == otra.Piso && centro.DistanciaEn(otra) <= radio;
    public static IReadOnlyList<CoordenadaChunk> ChunksEnAreaDeInteres(MapaZona mapa, Posicion centro, int radio)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        if (radio < 0) throw new ArgumentOutOfRangeException(nameof(radio));
        if (centro.Piso != mapa.Piso) return Array.Empty<CoordenadaChunk>();
        // The square of side 2·radius+1 is clipped to the map, and its corners are then converted
        // to chunk coordinates.
        var minX = Math.Max(0, centro.X - radio); var minY = Math.Max(0, centro.Y - radio);
        var maxX = Math.Min(mapa.Ancho - 1, centro.X + radio); var maxY = Math.Min(mapa.Alto - 1, centro.Y + radio);
        if (minX > maxX || minY > maxY) return Array.Empty<CoordenadaChunk>();
        var min = CoordenadaChunk.Desde(new Posicion(minX, minY, mapa.Piso));
        var max = CoordenadaChunk.Desde(new Posicion(maxX, maxY, mapa.Piso));
        var resultado = new List<CoordenadaChunk>();
        for (var cy = min.Y; cy <= max.Y; cy++)
            for (var cx = min.X; cx <= max.X; cx++)
            {
                var candidata = new CoordenadaChunk(cx, cy, mapa.Piso);
                // Only chunks the map actually has are returned, row by row.
                if (mapa.TryObtenerChunk(candidata, out _)) resultado.Add(candidata);
            }
        return resultado;
    }
}

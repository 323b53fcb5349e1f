/*
 * Chooses which map chunks should be active for a tile view. The editor gets every chunk that
 * overlaps the visible tile region, widened by a one-chunk margin on each side. The client gets
 * only loaded chunks on the map's own floor that overlap the region, or every loaded chunk when
 * the map is not progressive and fits in one message. HayMundoQuePintar reports whether the
 * player's own chunk can be drawn.
 */
using System;
using System.Collections.Generic;

namespace MelviVia.Reglas.Mundo;

public static class PoliticaChunksTile {
    public const int MargenEditor = 1;

    public static IReadOnlySet<CoordenadaChunk> Editor(RegionCasillas visible, sbyte piso) {
        var objetivo = new HashSet<CoordenadaChunk>();
        if (visible.Ancho <= 0 || visible.Alto <= 0) return objetivo;

        // Division rounds down, so negative tiles land in the right chunk: with side L, tile -1
        // gives chunk -1, where truncation would give 0.
        int izquierda = DividirHaciaAbajo(visible.X) - MargenEditor;
        // FinX and FinY are exclusive, so the last visible tile is one less.
        int derecha = DividirHaciaAbajo((int)(visible.FinX - 1)) + MargenEditor;
        int arriba = DividirHaciaAbajo(visible.Y) - MargenEditor;
        int abajo = DividirHaciaAbajo((int)(visible.FinY - 1)) + MargenEditor;

        for (int y = arriba; y <= abajo; y++) {
            for (int x = izquierda; x <= derecha; x++) objetivo.Add(new CoordenadaChunk(x, y, piso));
        }

        return objetivo;
    }

    public static IReadOnlySet<CoordenadaChunk> Cliente(MapaZona mapa, RegionCasillas visible) {
        ArgumentNullException.ThrowIfNull(mapa);
        var cargados = mapa.CoordenadasChunksCargados;
        // The copy holds every loaded chunk on any floor, ignoring the visible region.
        if (!mapa.EsProgresivo && MapaZona.CabeEnUnMensaje(mapa.Ancho, mapa.Alto)) return new HashSet<CoordenadaChunk>(cargados);

        var objetivo = new HashSet<CoordenadaChunk>();
        if (visible.Ancho <= 0 || visible.Alto <= 0) return objetivo;
        foreach (var coordenada in cargados) {
            if (coordenada.Piso != mapa.Piso) continue;
            var chunk = RegionCasillas.DeChunk(coordenada);
            // The intervals are half-open, so chunks that only touch the region's edge are left
            // out.
            if (chunk.X < visible.FinX && visible.X < chunk.FinX && chunk.Y < visible.FinY && visible.Y < chunk.FinY) objetivo.Add(coordenada);
        }

        return objetivo;
    }

    public static bool HayMundoQuePintar(MapaZona mapa, Posicion propia) {
        ArgumentNullException.ThrowIfNull(mapa);
        return !mapa.EsProgresivo || mapa.ChunkCargado(CoordenadaChunk.Desde(propia));
    }

    private static int DividirHaciaAbajo(int valor) => (int)Math.Floor(valor / (double)ChunkMapa.Lado);
}

/*
 * Builds and caches the minimap colour of each cell of a MapaZona, together with a parallel RGBA8
 * byte buffer. A different map or grid instance triggers a full rebuild. Otherwise only cells
 * whose terrain or prop entry differs from the previous call are recoloured, plus, on progressive
 * maps without a grid, every cell of loaded chunks. Obtener is the only entry point and keeps the
 * last map, visual plan, grid, snapshots and chunk list for the next comparison. Generacion rises
 * only when some colour actually changed.
 */
using Godot;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>Guarda el coloreado del minimapa y recalcula solo lo cambiado en terreno, chunks o props.</summary>
internal sealed class CacheMinimapaVisual
{
    /// <summary>
    /// A read-only view over _colores, so it reflects in-place updates made by later calls.
    /// </summary>
    private IReadOnlyList<Color> _pixeles = Array.Empty<Color>();
    private Color[] _colores = Array.Empty<Color>();
    private MapaZona? _mapaDe;
    private PlanoVisualZona? _visualDe;
    private RejillaMinimapa? _rejillaDe;
    /// <summary>
    /// Per-cell snapshots from the previous call; comparing them with the new dictionaries finds
    /// added, changed and removed cells.
    /// </summary>
    private Dictionary<(int X, int Y), CeldaTerrenoVisual> _terreno = new();
    private Dictionary<(int X, int Y), string> _props = new();
    /// <summary>
    /// Chunks loaded at the previous call, so cells of chunks unloaded since then are also
    /// recalculated.
    /// </summary>
    private IReadOnlyList<CoordenadaChunk> _chunks = Array.Empty<CoordenadaChunk>();

    /// <summary>Sirve los colores listos para crear la textura, que cambia solo en esta generación.</summary>
    internal int Generacion { get; private set; }
    /// <summary>
    /// Four bytes per cell in row-major order, starting at byte (y * Ancho + x) * 4.
    /// </summary>
    internal byte[] Rgba8 { get; private set; } = Array.Empty<byte>();

    internal IReadOnlyList<Color> Obtener(MapaZona mapa, RejillaMinimapa? rejilla = null)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        // Only references are compared: the same map, Visual object and grid return the previous
        // list without any work.
        if (ReferenceEquals(_mapaDe, mapa) && ReferenceEquals(_visualDe, mapa.Visual)
            && ReferenceEquals(_rejillaDe, rejilla))
        {
            return _pixeles;
        }

        var terreno = new Dictionary<(int X, int Y), CeldaTerrenoVisual>();
        foreach (var celda in mapa.Visual.Terreno)
        {
            // Two terrain cells at the same coordinates throw instead of one silently winning.
            if (!terreno.TryAdd((celda.X, celda.Y), celda))
            {
                throw new InvalidDataException(
                    $"La celda de terreno ({celda.X},{celda.Y}) esta duplicada en el minimapa.");
            }
        }

        var props = new Dictionary<(int X, int Y), string>();
        foreach (var prop in mapa.Visual.Props)
        {
            // Each prop is placed at its foot cell; props outside the map are dropped, and when
            // two share a cell the first in Props is kept.
            var (px, py) = RenderTerreno.CeldaPies(prop);
            if (px >= 0 && py >= 0 && px < mapa.Ancho && py < mapa.Alto)
            {
                props.TryAdd((px, py), prop.Asset);
            }
        }

        // A new Visual on the same map and grid takes the incremental path instead.
        var completo = !ReferenceEquals(_mapaDe, mapa)
                       || !ReferenceEquals(_rejillaDe, rejilla);
        // A full rebuild counts as a change from the start, so Generacion always advances then.
        var cambio = completo;

        void Actualizar(int x, int y)
        {
            // With Ancho 10, cell (3,2) has index 23 and bytes 92 to 95.
            var index = y * mapa.Ancho + x;
            var valor = terreno.TryGetValue((x, y), out var celda) ? celda : (CeldaTerrenoVisual?)null;
            var prop = props.TryGetValue((x, y), out var asset) ? asset : null;
            var color = RenderTerreno.ColorMinimapa(
                rejilla is not null ? rejilla.En(x, y) : mapa.AdornoEn(new Posicion(x, y, mapa.Piso)),
                valor,
                prop);
            // In incremental mode an unchanged colour is neither written nor counted as a change.
            if (!completo && _colores[index] == color)
            {
                return;
            }

            _colores[index] = color;
            var destino = index * 4;
            // Channels in 0 to 1 are scaled, clamped and truncated: 0.5 gives 127.5, stored as
            // 127.
            Rgba8[destino] = (byte)Math.Clamp(color.R * 255.0f, 0.0f, 255.0f);
            Rgba8[destino + 1] = (byte)Math.Clamp(color.G * 255.0f, 0.0f, 255.0f);
            Rgba8[destino + 2] = (byte)Math.Clamp(color.B * 255.0f, 0.0f, 255.0f);
            Rgba8[destino + 3] = (byte)Math.Clamp(color.A * 255.0f, 0.0f, 255.0f);
            cambio = true;
        }

        if (completo)
        {
            // Checked arithmetic makes an oversized map throw OverflowException instead of
            // wrapping.
            _colores = new Color[checked(mapa.Ancho * mapa.Alto)];
            _pixeles = Array.AsReadOnly(_colores);
            Rgba8 = new byte[checked(_colores.Length * 4)];
            for (var y = 0; y < mapa.Alto; y++)
            {
                for (var x = 0; x < mapa.Ancho; x++)
                {
                    Actualizar(x, y);
                }
            }
        }
        else
        {
            var modificado = new HashSet<(int X, int Y)>();
            foreach (var (posicion, celda) in terreno)
            {
                if (!_terreno.TryGetValue(posicion, out var anterior) || celda != anterior)
                {
                    modificado.Add(posicion);
                }
            }

            foreach (var posicion in _terreno.Keys)
            {
                if (!terreno.ContainsKey(posicion))
                {
                    modificado.Add(posicion);
                }
            }

            foreach (var (posicion, asset) in props)
            {
                if (!_props.TryGetValue(posicion, out var anterior) || asset != anterior)
                {
                    modificado.Add(posicion);
                }
            }

            foreach (var posicion in _props.Keys)
            {
                if (!props.ContainsKey(posicion))
                {
                    modificado.Add(posicion);
                }
            }

            // Every cell of chunks loaded before or now is recomputed, clipped to the map edges.
            if (rejilla is null && mapa.EsProgresivo)
            {
                var afectados = new HashSet<CoordenadaChunk>(_chunks);
                afectados.UnionWith(mapa.CoordenadasChunksCargados);
                foreach (var coordenada in afectados)
                {
                    for (var y = coordenada.OrigenY;
                         y < Math.Min(coordenada.OrigenY + ChunkMapa.Lado, mapa.Alto);
                         y++)
                    {
                        for (var x = coordenada.OrigenX;
                             x < Math.Min(coordenada.OrigenX + ChunkMapa.Lado, mapa.Ancho);
                             x++)
                        {
                            Actualizar(x, y);
                        }
                    }
                }
            }

            foreach (var (x, y) in modificado)
            {
                // Positions from either snapshot are checked, since terrain cells were never
                // bounds-checked.
                if (x >= 0 && y >= 0 && x < mapa.Ancho && y < mapa.Alto)
                {
                    Actualizar(x, y);
                }
            }
        }

        // Stored after the update so the next call compares against this state.
        _mapaDe = mapa;
        _visualDe = mapa.Visual;
        _rejillaDe = rejilla;
        _terreno = terreno;
        _props = props;
        _chunks = mapa.CoordenadasChunksCargados;
        if (cambio)
        {
            Generacion++;
        }

        return _pixeles;
    }
}

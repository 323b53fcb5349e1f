/*
 * Draws tile chunks on four stacked TileMapLayer children and keeps them in step with a requested
 * set of chunks. Each chunk is written cell by cell into the layer for its stratum. The cells it
 * wrote are recorded, so removing the chunk erases exactly those cells. Sincronizar compares the
 * materialized keys with the desired keys: it removes chunks that are gone, writes new ones, and
 * rewrites a kept chunk only when its signature differs. Counters report what the last
 * synchronization did.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace MelviVia.VisualGodot;

public sealed partial class CapasTileMapa : Node2D
{
    private readonly Reglas.Arte.ManifiestoAtlasTile _manifiesto;
    /// <summary>
    /// Per chunk, holds its signature and every (layer, cell) pair written for it; this is the only
    /// record of which layer cells belong to which chunk.
    /// </summary>
    private readonly Dictionary<Reglas.Mundo.CoordenadaChunk, ChunkMaterializado> _chunks = [];

    public CapasTileMapa(Reglas.Arte.ManifiestoAtlasTile manifiesto, TileSet tileSet)
    {
        ArgumentNullException.ThrowIfNull(manifiesto);
        ArgumentNullException.ThrowIfNull(tileSet);
        _manifiesto = manifiesto;
        Name = nameof(CapasTileMapa);
        // Z indices -31, -30 and -20 draw below items at the default 0, and Frente at 10 draws
        // above them, whatever order the children are added in.
        Base = CrearCapa(nameof(Base), -31, tileSet);
        Terreno = CrearCapa(nameof(Terreno), -30, tileSet);
        Detalles = CrearCapa(nameof(Detalles), -20, tileSet);
        Frente = CrearCapa(nameof(Frente), 10, tileSet);
        AddChild(Base);
        AddChild(Terreno);
        AddChild(Detalles);
        AddChild(Frente);
    }

    public TileMapLayer Base { get; }
    public TileMapLayer Terreno { get; }
    public TileMapLayer Detalles { get; }
    public TileMapLayer Frente { get; }

    /// <summary>Acceso de observación: la prueba de paridad aserta de verdad el contenido real de la capa, no una variable paralela.</summary>
    public bool ContieneChunk(Reglas.Mundo.CoordenadaChunk chunk) => _chunks.ContainsKey(chunk);
    public int ChunksMaterializados => _chunks.Count;

    /// <summary>Huella del chunk materializado, medida desde lo entregado al motor y no desde el clon ya aplicado.</summary>
    public string? FirmaChunk(Reglas.Mundo.CoordenadaChunk chunk) =>
        _chunks.TryGetValue(chunk, out ChunkMaterializado? materializado) ? materializado.Firma : null;
    public int ChunksAgregadosUltimaSincronizacion { get; private set; }
    public int ChunksQuitadosUltimaSincronizacion { get; private set; }
    public int ChunksConservadosUltimaSincronizacion { get; private set; }
    public int ChunksReaplicadosUltimaSincronizacion { get; private set; }
    /// <summary>
    /// Counts every cell written, including rewrites, and only ever grows; Limpiar leaves it
    /// untouched, unlike the four per-synchronization counters.
    /// </summary>
    public long CeldasEscritas { get; private set; }

    /// <summary>La misma diferencia que manda en el cuerpo reutiliza la superficie: lo quitado se borra, lo agregado se escribe y lo conservado no se reescribe salvo que su huella haya cambiado.</summary>
    public void Sincronizar(IReadOnlyDictionary<Reglas.Mundo.CoordenadaChunk, Reglas.Mundo.ProyeccionTileChunk> deseados)
    {
        ArgumentNullException.ThrowIfNull(deseados);
        // Both key sets are copied first, so the difference is a snapshot that stays valid while
        // QuitarChunk and AplicarChunk change _chunks below.
        Reglas.Mundo.DiferenciaChunksTile diferencia = Reglas.Mundo.DiferenciaChunksTile.Calcular(
            new HashSet<Reglas.Mundo.CoordenadaChunk>(_chunks.Keys),
            new HashSet<Reglas.Mundo.CoordenadaChunk>(deseados.Keys));
        // Removal runs before adding, so cells of dropped chunks are erased before new chunks
        // write theirs.
        foreach (Reglas.Mundo.CoordenadaChunk chunk in diferencia.Quitar)
            QuitarChunk(chunk);
        foreach (Reglas.Mundo.CoordenadaChunk chunk in diferencia.Agregar)
            AplicarChunk(Exigir(deseados, chunk));
        int reaplicados = 0;
        foreach (Reglas.Mundo.CoordenadaChunk chunk in diferencia.Conservar)
        {
            Reglas.Mundo.ProyeccionTileChunk deseada = Exigir(deseados, chunk);
            // An ordinal comparison of the stored signature with the desired one. If the
            // projection is unchanged, nothing is written and reaplicados stays at 0. A changed
            // projection is fully rewritten.
            if (!StringComparer.Ordinal.Equals(FirmaChunk(chunk), Reglas.Mundo.ParidadTileHibrido.FirmaDe(deseada)))
            {
                AplicarChunk(deseada);
                reaplicados++;
            }
        }
        ChunksAgregadosUltimaSincronizacion = diferencia.Agregar.Count;
        ChunksQuitadosUltimaSincronizacion = diferencia.Quitar.Count;
        ChunksConservadosUltimaSincronizacion = diferencia.Conservar.Count;
        ChunksReaplicadosUltimaSincronizacion = reaplicados;
    }

    /// <summary>Materializa solo el chunk alcanzado, leyendo pixeles ya resueltos por la pipeline disenada hacia Godot.</summary>
    public void AplicarChunk(Reglas.Mundo.ProyeccionTileChunk proyeccion)
    {
        ArgumentNullException.ThrowIfNull(proyeccion);
        // Erasing any earlier materialization first makes reapplying safe: old cells go away and
        // _chunks.Add does not throw on a duplicate key.
        QuitarChunk(proyeccion.Chunk);
        var celdas = new List<(TileMapLayer Capa, Vector2I Celda)>(proyeccion.Celdas.Count);
        foreach (Reglas.Mundo.CeldaTileProyectada celda in proyeccion.Celdas)
        {
            // Only the first frame of the resolved region is used. Its X and Y are atlas
            // coordinates within source 0, alternative tile 0.
            Reglas.Arte.RegionAtlasTile region = _manifiesto.Resolver(celda.Clave).Fotogramas[0];
            TileMapLayer capa = CapaDe(celda.Estrato);
            var posicion = new Vector2I(celda.X, celda.Y);
            capa.SetCell(posicion, 0, new Vector2I(region.X, region.Y), 0);
            celdas.Add((capa, posicion));
            CeldasEscritas++;
        }
        // The signature is taken from the projection handed in, so a later FirmaChunk call
        // compares against exactly what was written.
        _chunks.Add(proyeccion.Chunk, new ChunkMaterializado(Reglas.Mundo.ParidadTileHibrido.FirmaDe(proyeccion), celdas));
    }

    public void QuitarChunk(Reglas.Mundo.CoordenadaChunk chunk)
    {
        // An unknown chunk is a no-op, which is why AplicarChunk can call this for chunks that
        // were never written.
        if (!_chunks.Remove(chunk, out ChunkMaterializado? materializado)) return;
        foreach ((TileMapLayer capa, Vector2I celda) in materializado.Celdas)
            capa.EraseCell(celda);
    }

    private static Reglas.Mundo.ProyeccionTileChunk Exigir(IReadOnlyDictionary<Reglas.Mundo.CoordenadaChunk, Reglas.Mundo.ProyeccionTileChunk> deseados, Reglas.Mundo.CoordenadaChunk chunk)
    {
        // Throws ArgumentException naming the chunk if the dictionary does not return a projection
        // for a key taken from it.
        if (!deseados.TryGetValue(chunk, out Reglas.Mundo.ProyeccionTileChunk? proyeccion))
            throw new ArgumentException($"El conjunto deseado nombra el chunk {chunk} sin traer su proyección.", nameof(deseados));
        return proyeccion;
    }

    /// <summary>
    /// Moves the whole stack and scales it uniformly. For example, escala 2 draws every tile at
    /// twice its size, with origenPantalla as the layers' origin.
    /// </summary>
    public void EstablecerVista(Vector2 origenPantalla, float escala)
    {
        Position = origenPantalla;
        Scale = Vector2.One * escala;
    }

    public void Limpiar()
    {
        Base.Clear();
        Terreno.Clear();
        Detalles.Clear();
        Frente.Clear();
        // Clearing the map together with the layers keeps the chunk records consistent with the
        // now empty layers.
        _chunks.Clear();
        ChunksAgregadosUltimaSincronizacion = 0;
        ChunksQuitadosUltimaSincronizacion = 0;
        ChunksConservadosUltimaSincronizacion = 0;
        ChunksReaplicadosUltimaSincronizacion = 0;
    }

    /// <summary>
    /// A stratum outside the four mapped ones throws ArgumentOutOfRangeException partway through
    /// AplicarChunk, after earlier cells were already written.
    /// </summary>
    private TileMapLayer CapaDe(Reglas.Arte.EstratoTile estrato) => estrato switch
    {
        Reglas.Arte.EstratoTile.Base => Base,
        Reglas.Arte.EstratoTile.Terreno => Terreno,
        Reglas.Arte.EstratoTile.Detalle => Detalles,
        Reglas.Arte.EstratoTile.Frente => Frente,
        _ => throw new ArgumentOutOfRangeException(nameof(estrato), estrato, null)
    };

    /// <summary>
    /// Collision and navigation are disabled, so the layers only draw. Nearest filtering keeps tile
    /// pixels sharp when scaled.
    /// </summary>
    private static TileMapLayer CrearCapa(string nombre, int z, TileSet tileSet) => new()
    {
        Name = nombre,
        ZIndex = z,
        TileSet = tileSet,
        CollisionEnabled = false,
        NavigationEnabled = false,
        TextureFilter = CanvasItem.TextureFilterEnum.Nearest
    };

    /// <summary>Huella agregada y revisable de una materialización: dice cuántas celdas dibuja cada capa y cuáles son sin serializar un TileMapLayer, que no tiene otra representación.</summary>
    private sealed record ChunkMaterializado(string Firma, List<(TileMapLayer Capa, Vector2I Celda)> Celdas);
}

/// <summary>
/// An immutable value record carrying a path, width, height and cell and chunk counts.
/// </summary>
public sealed record ResultadoCapturaTile(string Ruta, int Ancho, int Alto, int Celdas, int Chunks);

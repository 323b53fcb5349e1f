using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.VisualGodot;

/// <summary>
/// Fotografía del mapa de tiles a cámara FIJA. El origen de la vista se CALCULA a partir de la celda proyectada
/// que queda más arriba y más a la izquierda, y la imagen se guarda como PNG con el tamaño exacto del contrato.
/// </summary>
public static class CapturaCapasTileMapa
{
    /// <summary>
    /// Fixed contract size. Pixeles is 1024 × 768 = 786432.
    /// </summary>
    public const int Ancho = 1024;
    public const int Alto = 768;
    public const int Pixeles = Ancho * Alto;
    public const float Escala = 1F;

    /// <summary>
    /// El mundo se desplaza dentro del viewport y no se ancla a la esquina superior.
    /// </summary>
    public static Vector2 Origen => new(128, 96);

    public static async Task<ResultadoCapturaTile> Guardar(Node anfitrion, ManifiestoAtlasTile manifiesto, TileSet tileSet,
        IReadOnlyList<ProyeccionTileChunk> chunks, string rutaAbsoluta)
    {
        ArgumentNullException.ThrowIfNull(anfitrion);
        ArgumentNullException.ThrowIfNull(manifiesto);
        ArgumentNullException.ThrowIfNull(tileSet);
        ArgumentNullException.ThrowIfNull(chunks);
        ArgumentException.ThrowIfNullOrWhiteSpace(rutaAbsoluta);
        if (!Path.IsPathFullyQualified(rutaAbsoluta))
        {
            throw new ArgumentException($"La captura del TileMap exige una ruta absoluta y llegó «{rutaAbsoluta}».", nameof(rutaAbsoluta));
        }

        var vista = new SubViewport
        {
            Name = "CapturaTileMap",
            Size = new Vector2I(Ancho, Alto),
        };
        // Transparent background, no 3D, no MSAA, AA or HDR, and nearest filtering, so repeated
        // captures of the same input produce the same pixels.
        vista.TransparentBg = true;
        vista.Disable3D = true;
        vista.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        vista.RenderTargetClearMode = SubViewport.ClearMode.Always;
        vista.Msaa2D = Viewport.Msaa.Disabled;
        vista.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled;
        vista.UseHdr2D = false;
        vista.CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest;

        var celdas = chunks.SelectMany(chunk => chunk.Celdas).ToArray();
        // Empty input throws before any node is created or attached.
        if (celdas.Length == 0)
        {
            throw new InvalidDataException("La captura del TileMap no recibió ninguna celda que dibujar.");
        }

        // El origen se calcula del bloque REAL: la esquina superior izquierda (menor Y, luego menor X).
        var esquina = celdas.OrderBy(celda => celda.Y).ThenBy(celda => celda.X).First();
        var capas = new CapasTileMapa(manifiesto, tileSet);
        // Worked example: top-left cell (3,2) with TilePx 32 gives offset (96,64) and layer
        // position (32,32), so that cell lands on Origen (128,96).
        var desplazamiento = new Vector2(esquina.X, esquina.Y) * manifiesto.TilePx * CapturaCapasTileMapa.Escala;
        capas.EstablecerVista(CapturaCapasTileMapa.Origen - desplazamiento, CapturaCapasTileMapa.Escala);

        vista.AddChild(capas);
        anfitrion.AddChild(vista);

        var celdasPintadas = 0;
        // Los chunks se aplican por piso, Y y X ASCENDENTES.
        foreach (var chunk in chunks.OrderBy(c => c.Chunk.Piso).ThenBy(c => c.Chunk.Y).ThenBy(c => c.Chunk.X))
        {
            capas.AplicarChunk(chunk);
            celdasPintadas += chunk.Celdas.Count;
        }

        // Se esperan dos cuadros de proceso y el FramePostDraw para que los tiles estén dibujados antes de pedir la
        // imagen.
        await anfitrion.ToSignal(anfitrion.GetTree(), SceneTree.SignalName.ProcessFrame);
        await anfitrion.ToSignal(anfitrion.GetTree(), SceneTree.SignalName.ProcessFrame);
        await anfitrion.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

        var imagen = vista.GetTexture().GetImage() ?? throw new InvalidDataException("El viewport de captura no entregó imagen tras FramePostDraw.");
        // La imagen se lleva a RGBA8 si llega en otro formato.
        if (imagen.GetFormat() != Image.Format.Rgba8)
        {
            imagen.Convert(Image.Format.Rgba8);
        }

        // Checked after the RGBA8 conversion, so the saved PNG always has the contract's format
        // and size.
        if (imagen.GetWidth() != Ancho || imagen.GetHeight() != Alto)
        {
            throw new InvalidDataException(
                $"La captura mide {imagen.GetWidth()}x{imagen.GetHeight()} y el " +
                $"contrato exige {Ancho}x{Alto}.");
        }

        var error = imagen.SavePng(rutaAbsoluta);
        if (error != Error.Ok)
        {
            throw new IOException($"No se pudo guardar la captura del TileMap en «{rutaAbsoluta}»: {error}.");
        }

        anfitrion.RemoveChild(vista);
        vista.QueueFree();
        // Celdas counts every projected cell, including cells of different chunks that share a
        // position.
        return new ResultadoCapturaTile(rutaAbsoluta, CapturaCapasTileMapa.Ancho, CapturaCapasTileMapa.Alto, celdasPintadas, chunks.Count);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using MelviVia.Reglas.Arte;

namespace MelviVia.VisualGodot;

/// <summary>
/// Construye a mano el TileSet con una única fuente de atlas a partir del manifiesto y de su textura.
/// </summary>
public static class FabricaTileSet
{
    public static TileSet Crear(ManifiestoAtlasTile manifiesto, Texture2D textura)
    {
        ArgumentNullException.ThrowIfNull(manifiesto);
        ArgumentNullException.ThrowIfNull(textura);
        // The texture must match the manifest exactly; otherwise atlas coordinates would point at
        // the wrong pixel regions.
        if (textura.GetWidth() != manifiesto.AnchoPx || textura.GetHeight() != manifiesto.AltoPx)
        {
            throw new InvalidDataException(
                $"El atlas mide {textura.GetWidth()}x{textura.GetHeight()} y el " +
                $"manifiesto declara {manifiesto.AnchoPx}x{manifiesto.AltoPx}.");
        }

        var tileSet = new TileSet
        {
            TileSize = Vector2I.One * manifiesto.TilePx,
        };
        var fuente = new TileSetAtlasSource
        {
            Texture = textura,
            TextureRegionSize = Vector2I.One * manifiesto.TilePx,
        };
        var definidas = new HashSet<Vector2I>();
        foreach (var entrada in manifiesto.Entradas)
        {
            // Un tile se asienta UNA vez: varias entradas pueden compartir el mismo primer fotograma.
            var inicio = entrada.Fotogramas[0];
            var celda = new Vector2I(inicio.X, inicio.Y);
            // Later entries that share the first frame reuse the tile and keep the first entry's
            // animation settings.
            if (!definidas.Add(celda))
            {
                continue;
            }

            fuente.CreateTile(celda);
            if (entrada.Fotogramas.Count > 1)
            {
                fuente.SetTileAnimationColumns(celda, 0);
                fuente.SetTileAnimationFramesCount(celda, entrada.Fotogramas.Count);
                // El manifiesto lleva MILISEGUNDOS enteros y Godot los quiere en SEGUNDOS (coma flotante).
                var segundosPorFotograma = entrada.Ms / 1000F;
                for (var indice = 0; indice < entrada.Fotogramas.Count; indice++)
                {
                    fuente.SetTileAnimationFrameDuration(celda, indice, segundosPorFotograma);
                }
            }
        }

        // Id 0 is the source id CapasTileMapa passes to SetCell.
        tileSet.AddSource(fuente, 0);
        return tileSet;
    }
}

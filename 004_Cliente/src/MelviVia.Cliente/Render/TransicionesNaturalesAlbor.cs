using System.Collections.Generic;
using Godot;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Difumina la costura entre dos suelos naturales de Albor que se tocan (hierba, empedrado, roca):
/// sobre el borde de la casilla del suelo más bajo se pinta, en bandas cada vez más tenues, la
/// textura del vecino que la invade. El agua del canal queda fuera: ya trae su orilla.
/// </summary>
internal sealed class TransicionesNaturalesAlbor
{
    /// <summary>Qué suelo invade a cuál: el de más precedencia se derrama sobre el de menos.</summary>
    private static readonly Dictionary<string, int> Precedencia = new(System.StringComparer.Ordinal)
    {
        ["albor_cobblestone"] = 0,
        ["albor_grass"] = 1,
        ["albor_mountain_rock"] = 2,
    };

    /// <summary>Arriba, derecha, abajo e izquierda.</summary>
    private static readonly (int Dx, int Dy)[] Lados = [(0, -1), (1, 0), (0, 1), (-1, 0)];

    /// <summary>Parte de la casilla que cubre la transición desde su borde.</summary>
    private const float Fraccion = 0.3f;
    /// <summary>
    /// Each band is Fraccion/Bandas of the cell. With a 32 px cell that is 32 * 0.3 / 3 = 3.2 px
    /// per band, so the seam reaches 9.6 px into the cell.
    /// </summary>
    private const int Bandas = 3;
    /// <summary>
    /// Opacity falls band by band from the edge inward: 0.55, then about 0.367, then about 0.183.
    /// The innermost band never reaches zero.
    /// </summary>
    private const float OpacidadBorde = 0.55f;

    private string? _mapaId;
    private IReadOnlyDictionary<(int, int), CeldaTerrenoVisual>? _terrenoDe;
    private readonly Dictionary<(int, int), List<(int Lado, CeldaTerrenoVisual Vecina)>> _bordes = new();

    internal void Dibujar(CanvasItem lienzo, BancoDeStamps stamps,
        IReadOnlyDictionary<(int, int), CeldaTerrenoVisual> terreno, string mapaId,
        Rect2I rango, Vector2 origen, float casilla)
    {
        // The index is rebuilt only when the map id or the dictionary instance changes. Editing
        // the same dictionary in place keeps the old seams.
        if (_mapaId != mapaId || !ReferenceEquals(_terrenoDe, terreno))
            Indexar(terreno, mapaId);
        if (_bordes.Count == 0) return;
        for (int cy = rango.Position.Y; cy < rango.End.Y; cy++)
        for (int cx = rango.Position.X; cx < rango.End.X; cx++)
        {
            // Only cells with a higher-precedence neighbour have an entry, so every other cell is
            // skipped here.
            if (!_bordes.TryGetValue((cx, cy), out var bordes)) continue;
            Rect2 celda = new(origen + new Vector2(cx, cy) * casilla, new Vector2(casilla, casilla));
            foreach ((int lado, CeldaTerrenoVisual vecina) in bordes)
                if (stamps.De(vecina.Asset, vecina.Variante) is { } stamp)
                    DibujarBorde(lienzo, stamp, celda, lado);
        }
    }

    /// <summary>Las costuras sólo cambian con el plano: se calculan una vez por mapa y terreno.</summary>
    private void Indexar(IReadOnlyDictionary<(int, int), CeldaTerrenoVisual> terreno, string mapaId)
    {
        _bordes.Clear();
        foreach (((int x, int y), CeldaTerrenoVisual celda) in terreno)
        {
            if (!Precedencia.TryGetValue(celda.Asset, out int propia)) continue;
            for (int lado = 0; lado < Lados.Length; lado++)
            {
                // A seam needs both cells listed in Precedencia and a strictly higher neighbour.
                // Equal grounds and unlisted assets never blend, and the highest ground never
                // receives a seam.
                if (!terreno.TryGetValue((x + Lados[lado].Dx, y + Lados[lado].Dy), out var vecina)
                    || !Precedencia.TryGetValue(vecina.Asset, out int ajena) || ajena <= propia)
                    continue;
                if (!_bordes.TryGetValue((x, y), out var lista))
                    _bordes[(x, y)] = lista = new List<(int, CeldaTerrenoVisual)>();
                // The side index must match the switch in DibujarBorde: 0 top, 1 right, 2 bottom,
                // 3 left.
                lista.Add((lado, vecina));
            }
        }
        _mapaId = mapaId;
        _terrenoDe = terreno;
    }

    private static void DibujarBorde(CanvasItem lienzo, RecursoStamp stamp, Rect2 celda, int lado)
    {
        // Only the width is used for both axes, so cells are taken as square, as Dibujar builds
        // them.
        float grosor = celda.Size.X * Fraccion / Bandas;
        // Maps cell pixels to stamp pixels. A 64 px region over a 32 px cell gives 2, so each band
        // samples the matching strip of the neighbour's texture.
        Vector2 escala = stamp.Region.Size / celda.Size;
        for (int banda = 0; banda < Bandas; banda++)
        {
            float desde = banda * grosor;
            Rect2 local = lado switch
            {
                0 => new Rect2(0, desde, celda.Size.X, grosor),
                1 => new Rect2(celda.Size.X - desde - grosor, 0, grosor, celda.Size.Y),
                2 => new Rect2(0, celda.Size.Y - desde - grosor, celda.Size.X, grosor),
                _ => new Rect2(desde, 0, grosor, celda.Size.Y),
            };
            Rect2 fuente = new(stamp.Region.Position + local.Position * escala, local.Size * escala);
            float opacidad = OpacidadBorde * (1f - (float)banda / Bandas);
            lienzo.DrawTextureRectRegion(stamp.Textura, new Rect2(celda.Position + local.Position, local.Size),
                fuente, new Color(1f, 1f, 1f, opacidad));
        }
    }
}

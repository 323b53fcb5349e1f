/*
 * Draws the visible window of a zone's terrain each frame. The tile range comes from the camera
 * origin and viewport plus a margin. Compiled terrain cells and blocking props are indexed by
 * coordinate, and each index is rebuilt only when the plan or catalog instance changes. Each cell
 * then takes one path: tile-backed cells get overlays only; the others draw a compiled stamp or
 * legacy floor piece, else a floor sheet chosen by character, else a flat color. Shore, border and
 * edge-shadow overlays follow the base. Natural transitions are painted over the whole range after
 * the loop. Missing resources are logged once per bank, asset and variant.
 */
using System.Collections.Generic;
using Arte = MelviVia.Cliente.Arte;
using MelviVia.Reglas.Mundo;
using Godot;

namespace MelviVia.Cliente.Render;

public sealed class RenderTerreno
{
    private readonly CanvasItem _lienzo;
    private readonly Arte.BancoDeSuelo _suelo;
    private readonly BancoDeStamps _stamps;
    private readonly float _casilla;
    /// <summary>
    /// Records which (bank, asset, variant) combinations have already been reported, so a missing
    /// resource logs one error per renderer instead of one per frame.
    /// </summary>
    private readonly HashSet<(BancoPiezaVisual,string,int)> _faltantes = new();
    private readonly TransicionesNaturalesAlbor _transicionesAlbor = new();
    /// <summary>
    /// Maps (x, y) to compiled cell. It is replaced wholesale by IndexarTerreno, and _terrenoDe
    /// holds the plan instance it was built from.
    /// </summary>
    private IReadOnlyDictionary<(int,int),CeldaTerrenoVisual> _terreno =
        new Dictionary<(int,int),CeldaTerrenoVisual>();
    private PlanoVisualZona? _terrenoDe;
    /// <summary>
    /// Maps a foot cell to its blocking prop asset. _propsDe holds the plan it was built from.
    /// </summary>
    private IReadOnlyDictionary<(int,int),string> _propsBloqueados =
        new Dictionary<(int,int),string>();
    private PlanoVisualZona? _propsDe;
    /// <summary>
    /// Holds the catalog used for the current terrain index. Assigning a different Catalogo forces
    /// a reindex on the next Dibujar even for the same plan.
    /// </summary>
    private CatalogoPiezasVisuales? _catalogoDe;
    internal CatalogoPiezasVisuales? Catalogo
    {
        get;
        set;
    }

    /// <summary>
    /// The `!(casilla &gt; 0f)` test also rejects NaN, not just zero and negative sizes.
    /// </summary>
    public RenderTerreno(CanvasItem lienzo, Arte.BancoDeSuelo suelo, BancoDeStamps stamps,
        float casilla)
    {
        _lienzo = lienzo
            ?? throw new System.ArgumentNullException(nameof(lienzo));
        _suelo = suelo
            ?? throw new System.ArgumentNullException(nameof(suelo));
        _stamps = stamps ?? throw new System.ArgumentNullException(nameof(stamps));
        if (!(casilla > 0f))
        {
            throw new System.ArgumentOutOfRangeException(nameof(casilla));
        }
        _casilla = casilla;
    }

    internal static bool EsCaminoVisual(char cruda, CeldaTerrenoVisual? compilada) =>
        SemanticaTerrenoVisual.EsCaminoVisual(cruda, compilada);

    internal static char SueloVisual(char cruda, CeldaTerrenoVisual? compilada,
        string? assetProp) => SemanticaTerrenoVisual.SueloVisual(cruda, compilada, assetProp);

    internal static (int X,int Y) CeldaPies(PropVisual prop) =>
        SemanticaTerrenoVisual.CeldaPies(prop);

    internal static bool DebeDibujarSombraBorde(CeldaTerrenoVisual? compilada) =>
        SemanticaTerrenoVisual.DebeDibujarSombraBorde(compilada);

    /// <summary>
    /// A null stamp maps to Ausente. Otherwise EsAtlas selects StampAtlas or StampSimple.
    /// </summary>
    internal static ResultadoDibujoTerreno ResultadoDeStamp(RecursoStamp? stamp) =>
        stamp is not { EsAtlas: var atlas } ? ResultadoDibujoTerreno.Ausente :
        atlas ? ResultadoDibujoTerreno.StampAtlas : ResultadoDibujoTerreno.StampSimple;

    /// <summary>
    /// StampSimple and SueloLegacy both fall into the default arm and become DiferidoAlHost.
    /// </summary>
    internal static ResultadoTerrenoResuelto ResueltoDesde(ResultadoDibujoTerreno resultado) =>
        resultado switch
        {
            ResultadoDibujoTerreno.Ausente => ResultadoTerrenoResuelto.Ausente,
            ResultadoDibujoTerreno.StampAtlas => ResultadoTerrenoResuelto.StampAtlas,
            _ => ResultadoTerrenoResuelto.DiferidoAlHost
        };

    internal static bool DebeDibujarLinde(bool esCaminoVisual, CeldaTerrenoVisual? celda,
        ResultadoDibujoTerreno resultado) =>
        SemanticaTerrenoVisual.DebeDibujarLinde(esCaminoVisual, celda, ResueltoDesde(resultado));

    /// <summary>
    /// An out-of-range variant throws rather than wrapping. With 4 variants only 0..3 pass.
    /// DibujarTerrenoCompilado catches the throw, logs the piece and treats the cell as absent.
    /// </summary>
    internal static int VarianteExacta(CeldaTerrenoVisual celda, int variantes)
    {
        if (variantes <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(variantes));
        }
        if (celda.Variante < 0 || celda.Variante >= variantes)
        {
            throw new System.ArgumentOutOfRangeException(nameof(celda), celda.Variante,
                $"La pieza de terreno '{celda.Pieza}' requiere variante 0..{variantes - 1}.");
        }
        return celda.Variante;
    }

    /// <summary>
    /// Later rules override earlier ones: first the raw character colour, then a legacy road
    /// transition (the same brown as 'c'), then a prop asset. For example, a 'c' cell holding
    /// "flores" shows as plain grass green.
    /// </summary>
    internal static Color ColorMinimapa(char cruda, CeldaTerrenoVisual? terreno,
        string? assetProp)
    {
        Color color = cruda switch
        {
            '~' => new Color(0.10f, 0.22f, 0.38f),
            '#' => new Color(0.36f, 0.34f, 0.31f),
            'A' => new Color(0.09f, 0.24f, 0.10f),
            'c' => new Color(0.42f, 0.35f, 0.24f),
            _ => new Color(0.16f, 0.27f, 0.15f)
        };
        if (terreno?.Transicion == TransicionTerrenoVisual.CaminoLegacy)
        {
            color = new Color(0.42f, 0.35f, 0.24f);
        }
        return assetProp switch
        {
            "arbol" => new Color(0.09f, 0.24f, 0.10f),
            "antorcha" or "barril" or "matorral" or "roca_suelta" or "flores" =>
                new Color(0.16f, 0.27f, 0.15f),
            _ => color
        };
    }

    /// <summary>
    /// With origin (-100, 0), viewport 640x360, casilla 32 and margin 128 on a 50x40 map, the x
    /// range is floor(-28/32) = -1, clamped to 0, up to ceil(868/32) = 28. The y range is
    /// 0..ceil(488/32) = 16, giving Rect2I(0, 0, 28, 16) with an exclusive end.
    /// </summary>
    internal static Rect2I RangoVisible(Vector2 origen, Vector2 viewport,
        int anchoMapa, int altoMapa, float casilla, float margen = 128f)
    {
        // Non-finite input is rejected before the Floor, Clamp and int casts can see NaN or
        // infinity.
        if (!float.IsFinite(origen.X) || !float.IsFinite(origen.Y) ||
            !float.IsFinite(viewport.X) || !float.IsFinite(viewport.Y) ||
            !float.IsFinite(casilla) || !float.IsFinite(margen))
        {
            throw new System.ArgumentException("La geometria visible debe ser finita.");
        }
        if (anchoMapa < 0 || altoMapa < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(anchoMapa));
        }
        if (viewport.X < 0f || viewport.Y < 0f)
        {
            throw new System.ArgumentOutOfRangeException(nameof(viewport));
        }
        if (casilla <= 0f)
        {
            throw new System.ArgumentOutOfRangeException(nameof(casilla));
        }
        if (margen < 0f)
        {
            throw new System.ArgumentOutOfRangeException(nameof(margen));
        }
        float izquierda = -margen, arriba = -margen;
        float derecha = viewport.X + margen, abajo = viewport.Y + margen;
        int x0 = (int)System.Math.Clamp(System.Math.Floor((izquierda - origen.X) / casilla),
            0d, anchoMapa);
        int y0 = (int)System.Math.Clamp(System.Math.Floor((arriba - origen.Y) / casilla),
            0d, altoMapa);
        int x1 = (int)System.Math.Clamp(System.Math.Ceiling((derecha - origen.X) / casilla),
            0d, anchoMapa);
        int y1 = (int)System.Math.Clamp(System.Math.Ceiling((abajo - origen.Y) / casilla),
            0d, altoMapa);
        // Both ends are clamped to the map, and Max(0) keeps the size non-negative when the camera
        // is entirely off the map.
        return new Rect2I(x0, y0, System.Math.Max(0, x1 - x0), System.Math.Max(0, y1 - y0));
    }

    public static RegionCasillas RegionDe(Rect2I rango)
    {
        return new RegionCasillas(rango.Position.X, rango.Position.Y,
            rango.Size.X, rango.Size.Y);
    }

    /// <summary>
    /// The indexes must be refreshed before the loop because every cell lookup reads them.
    /// Transitions run after the loop so they cover every cell base.
    /// </summary>
    public void Dibujar(EstadoFotogramaMundo estado, Vector2 viewport)
    {
        System.ArgumentNullException.ThrowIfNull(estado);
        RejillaVisibleMundo rejilla = estado.Rejilla;
        Vector2 origen = new Vector2(estado.Origen.X, estado.Origen.Y);
        ulong ahoraMs = estado.AhoraMs;
        IndexarTerreno(estado.Plano);
        IndexarPropsBloqueados(estado.Plano);
        Rect2I rango = RangoVisible(origen, viewport, rejilla.Ancho, rejilla.Alto,
            _casilla);
        int finY = rango.Position.Y + rango.Size.Y;
        int finX = rango.Position.X + rango.Size.X;
        for (int cy = rango.Position.Y; cy < finY; cy++)
        for (int cx = rango.Position.X; cx < finX; cx++)
        {
            Rect2 rect = new Rect2(
                origen + new Vector2(cx, cy) * _casilla, new Vector2(_casilla, _casilla));
            char cruda = rejilla.AdornoEn(cx, cy);
            char terreno = MapaZona.Terreno(cruda);
            // Cells missing from the plan get null and fall through to the floor-sheet path.
            CeldaTerrenoVisual? celdaTerreno = _terreno.TryGetValue((cx, cy), out var compilada)
                ? compilada :
                null;
            // This stays null when no blocking prop stands here. SueloVisual uses it to pick the
            // floor shown under a prop.
            _propsBloqueados.TryGetValue((cx, cy), out string? assetBloqueado);
            VecindadTerrenoCelda vecindad = estado.VecindadDe(cx, cy);
            bool terrenoEsTile = estado.TerrenoEsTile(cx, cy);
            bool esCamino = EsCaminoVisual(cruda, celdaTerreno);
            char suelo = SueloVisual(cruda, celdaTerreno, assetBloqueado);
              // Cells the frame state marks as tile get no base drawn here, only overlays. Their
              // border decision comes from vecindad.DibujaLinde rather than DebeDibujarLinde.
              if (terrenoEsTile)
              {
                  DibujarOverlays(vecindad, rect, ahoraMs, vecindad.DibujaLinde);
                  continue;
              }
              ResultadoDibujoTerreno resultadoTerreno = DibujarTerrenoCompilado(
                  celdaTerreno, rect, ahoraMs);
              bool dibujaTerreno = resultadoTerreno != ResultadoDibujoTerreno.Ausente;
              // A floor sheet is only looked up when compiled terrain drew nothing. A 'c' floor
              // with no sheet of its own borrows the '.' sheet.
              Arte.HojaSuelo? hojaSuelo = resultadoTerreno == ResultadoDibujoTerreno.Ausente
                  ? _suelo.De(suelo)
                      ?? (suelo == 'c' ? _suelo.De('.') : null) :
                  null;
              if (dibujaTerreno || hojaSuelo != null)
              {
                  if (hojaSuelo != null)
                  {
                      // The variant comes from the cell coordinates through BancoDeSuelo.Variante.
                      // The current time is passed to Recorte along with it.
                      _lienzo.DrawTextureRectRegion(
                          hojaSuelo.Textura,
                          rect,
                          Arte.BancoDeSuelo.Recorte(
                              hojaSuelo,
                              Arte.BancoDeSuelo.Variante(cx, cy, hojaSuelo.Variantes),
                              ahoraMs));
                  }
                  DibujarOverlays(vecindad, rect, ahoraMs,
                      DebeDibujarLinde(esCamino, celdaTerreno, resultadoTerreno));
                  continue;
              }
              // This is the last resort when no compiled terrain and no sheet exist. The rectangle
              // is one pixel smaller, leaving a 1px seam on the right and bottom of each cell.
              Color colorRespaldo = terreno switch
              {
                  '#' => new Color(0.28f, 0.26f, 0.24f),
                  '~' => new Color(0.13f, 0.28f, 0.42f),
                  _ => new Color(0.20f, 0.30f, 0.20f),
              };
              _lienzo.DrawRect(
                  new Rect2(rect.Position, rect.Size - Vector2.One), colorRespaldo);
            }
            // Runs once per frame over the same range, reading the compiled terrain index and the
            // map id.
            _transicionesAlbor.Dibujar(_lienzo, _stamps, _terreno, estado.Rejilla.MapaId,
                rango, origen, _casilla);

    }

    /// <summary>
    /// Draw order is shore, then border, then edge shadow. Each shadow edge stacks two translucent
    /// bands, so the outer 9px are darkened twice and the next 9px once, giving a two-step
    /// gradient.
    /// </summary>
    private void DibujarOverlays(VecindadTerrenoCelda vecindad, Rect2 rect,
        ulong ahoraMs, bool dibujarLinde)
    {
        if (vecindad.EsAgua)
        {
            DibujarOrilla(vecindad, rect, ahoraMs);
        }
        if (dibujarLinde)
        {
            DibujarLinde(vecindad, rect, ahoraMs);
        }
        var oclusion = vecindad.MascaraSombraBorde;
        if ((oclusion & LadoVecindad.Norte) != 0)
        {
            _lienzo.DrawRect(
                new Rect2(rect.Position, new Vector2(_casilla, 18f)),
                new Color(0f, 0f, 0f, 0.15f));
            _lienzo.DrawRect(
                new Rect2(rect.Position, new Vector2(_casilla, 9f)),
                new Color(0f, 0f, 0f, 0.15f));
        }
        if ((oclusion & LadoVecindad.Oeste) != 0)
        {
            _lienzo.DrawRect(
                new Rect2(rect.Position, new Vector2(18f, _casilla)),
                new Color(0f, 0f, 0f, 0.11f));
            _lienzo.DrawRect(
                new Rect2(rect.Position, new Vector2(9f, _casilla)),
                new Color(0f, 0f, 0f, 0.11f));
        }
    }

    /// <summary>
    /// Reuse is decided by reference equality on both plan and catalog. Pieces with Periodo &gt; 1
    /// get their variant recomputed from the coordinates through a `with` copy. Fields are assigned
    /// only after the loop, so a duplicate-cell throw keeps the previous index and cache keys, and
    /// the next frame tries again.
    /// </summary>
    private void IndexarTerreno(PlanoVisualZona plano)
    {
        var catalogo = Catalogo;
        if (ReferenceEquals(_terrenoDe, plano) && ReferenceEquals(_catalogoDe, catalogo))
        {
            return;
        }
        Dictionary<(int,int),CeldaTerrenoVisual> indice = new();
        foreach (CeldaTerrenoVisual celda in plano.Terreno)
        {
            CeldaTerrenoVisual actual = celda;
            if (catalogo?.IntentarPorUid(celda.Pieza, out PiezaVisualCatalogo? pieza) == true &&
                pieza.Periodo > 1)
            {
                actual = celda with
                {
                    Variante = ProyectorTileHibrido.VarianteDe(pieza, celda.X, celda.Y,
                        celda.Variante)
                };
            }
            if (!indice.TryAdd((celda.X,celda.Y), actual))
            {
                throw new System.IO.InvalidDataException(
                    $"La celda de terreno ({celda.X},{celda.Y}) esta duplicada al renderizar.");
            }
        }
        _terreno = indice;
        _terrenoDe = plano;
        _catalogoDe = catalogo;
    }

    /// <summary>
    /// The cache is keyed on the plan alone. TryAdd lets the first blocking prop on a foot cell win
    /// and silently ignores later ones, unlike duplicate terrain cells, which throw.
    /// </summary>
    private void IndexarPropsBloqueados(PlanoVisualZona plano)
    {
        if (ReferenceEquals(_propsDe, plano))
        {
            return;
        }
        Dictionary<(int,int),string> indice = new();
        foreach(PropVisual prop in plano.Props)
        {
            if (SemanticaTerrenoVisual.EsPropBloqueante(prop.Asset))
            {
                indice.TryAdd(CeldaPies(prop), prop.Asset);
            }
        }
        _propsBloqueados = indice;
        _propsDe = plano;
    }

    /// <summary>
    /// An underlay is drawn only when the cell's piece and its declared Base piece both resolve in
    /// the catalog; any missing link draws nothing. The base variant comes from the coordinates
    /// with default 0, and the base is always drawn unrotated.
    /// </summary>
    private void DibujarBase(CeldaTerrenoVisual celda, Rect2 rect)
    {
        var catalogo = Catalogo;
        if (catalogo?.IntentarPorUid(celda.Pieza, out PiezaVisualCatalogo? pieza) != true ||
            pieza.Base is not { } baseUid ||
            !catalogo.IntentarPorUid(baseUid, out PiezaVisualCatalogo? basePieza))
        {
            return;
        }
        int variante = ProyectorTileHibrido.VarianteDe(basePieza, celda.X, celda.Y, 0);
        if (_stamps.De(basePieza.Asset, variante) is { } baseStamp)
        {
            RenderPlanoVisual.DibujarRegionRotada(
                _lienzo,
                baseStamp.Textura,
                rect,
                baseStamp.Region,
                0);
        }
    }

    /// <summary>
    /// Stamp cells draw their base first and then the rotated stamp on top. A missing stamp is
    /// logged and reported Ausente, so Dibujar falls back to a floor sheet. Any other bank goes
    /// through the legacy floor sheet, which needs an exact variant.
    /// </summary>
    private ResultadoDibujoTerreno DibujarTerrenoCompilado(
        CeldaTerrenoVisual? celda,
        Rect2 rect,
        ulong ahoraMs)
    {
        if (celda is not { } terreno)
        {
            return ResultadoDibujoTerreno.Ausente;
        }
        if (terreno.Banco == BancoPiezaVisual.Stamp)
        {
            DibujarBase(terreno, rect);
            RecursoStamp? stamp = _stamps.De(terreno.Asset, terreno.Variante);
            var resultado = ResultadoDeStamp(stamp);
            if (stamp is { } recurso)
            {
                RenderPlanoVisual.DibujarRegionRotada(
                    _lienzo,
                    recurso.Textura,
                    rect,
                    recurso.Region,
                    terreno.RotacionCuartos);
            }
            else
            {
                RegistrarFaltante(terreno);
            }
            return resultado;
        }
        Arte.HojaSuelo? compatible = _suelo.DePiezaLegacy(terreno.Asset);
        if (compatible == null)
        {
            RegistrarFaltante(terreno);
            return ResultadoDibujoTerreno.Ausente;
        }
        try
        {
            int variante = VarianteExacta(terreno, compatible.Variantes);
            RenderPlanoVisual.DibujarRegionRotada(
                _lienzo,
                compatible.Textura,
                rect,
                Arte.BancoDeSuelo.Recorte(compatible, variante, ahoraMs),
                terreno.RotacionCuartos);
            return ResultadoDibujoTerreno.SueloLegacy;
        }
        catch(System.ArgumentOutOfRangeException)
        {
            RegistrarFaltante(terreno);
            return ResultadoDibujoTerreno.Ausente;
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a combination already seen, which suppresses repeat errors.
    /// </summary>
    private void RegistrarFaltante(CeldaTerrenoVisual celda)
    {
        if (_faltantes.Add((celda.Banco, celda.Asset, celda.Variante)))
        {
            GD.PushError($"Recurso de terreno ausente: banco={celda.Banco} " +
                $"asset={celda.Asset} variante={celda.Variante}.");
        }
    }

    /// <summary>
    /// Each set bit draws one full-cell sheet piece: N 0, W 1, S 2, E 3, NW 4, NE 5, SE 6, SW 7.
    /// Several bits stack in that order. Without a border sheet, nothing is drawn.
    /// </summary>
    private void DibujarLinde(VecindadTerrenoCelda vecindad, Rect2 rect, ulong ahoraMs)
    {
        Arte.HojaSuelo? linde = _suelo.Linde();
        if (linde == null)
        {
            return;
        }
        var mascara = vecindad.MascaraLindeDibujable;
        void Pieza(int cual) => _lienzo.DrawTextureRectRegion(linde.Textura, rect,
            Arte.BancoDeSuelo.Recorte(linde, cual, ahoraMs));
        if ((mascara & LadoVecindad.Norte) != 0)
        {
            Pieza(0);
        }
        if ((mascara & LadoVecindad.Oeste) != 0)
        {
            Pieza(1);
        }
        if ((mascara & LadoVecindad.Sur) != 0)
        {
            Pieza(2);
        }
        if ((mascara & LadoVecindad.Este) != 0)
        {
            Pieza(3);
        }
        if ((mascara & LadoVecindad.Noroeste) != 0)
        {
            Pieza(4);
        }
        if ((mascara & LadoVecindad.Noreste) != 0)
        {
            Pieza(5);
        }
        if ((mascara & LadoVecindad.Sureste) != 0)
        {
            Pieza(6);
        }
        if ((mascara & LadoVecindad.Suroeste) != 0)
        {
            Pieza(7);
        }
    }

    /// <summary>
    /// This uses the same bit-to-piece mapping with the shore sheet. The teal coastal tint is drawn
    /// first, and only when the shore sheet exists, because the early return skips it otherwise.
    /// </summary>
    private void DibujarOrilla(VecindadTerrenoCelda vecindad, Rect2 rect, ulong ahoraMs)
    {
        Arte.HojaSuelo? orilla = _suelo.Orilla();
        if (orilla == null)
        {
            return;
        }
        var mascara = vecindad.MascaraOrillaDibujable;
        if (vecindad.Costera)
        {
            _lienzo.DrawRect(rect, new Color(0.36f, 0.62f, 0.58f, 0.16f));
        }
        void Pieza(int cual) => _lienzo.DrawTextureRectRegion(orilla.Textura, rect,
            Arte.BancoDeSuelo.Recorte(orilla, cual, ahoraMs));
        if ((mascara & LadoVecindad.Norte) != 0)
        {
            Pieza(0);
        }
        if ((mascara & LadoVecindad.Oeste) != 0)
        {
            Pieza(1);
        }
        if ((mascara & LadoVecindad.Sur) != 0)
        {
            Pieza(2);
        }
        if ((mascara & LadoVecindad.Este) != 0)
        {
            Pieza(3);
        }
        if ((mascara & LadoVecindad.Noroeste) != 0)
        {
            Pieza(4);
        }
        if ((mascara & LadoVecindad.Noreste) != 0)
        {
            Pieza(5);
        }
        if ((mascara & LadoVecindad.Sureste) != 0)
        {
            Pieza(6);
        }
        if ((mascara & LadoVecindad.Suroeste) != 0)
        {
            Pieza(7);
        }
    }
}

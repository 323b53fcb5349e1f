using System.Linq;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Resuelve, para una zona acotada, la vecindad visual de sus casillas: camino, linde blanco, orilla y
/// sombra de borde.
/// </summary>
/// <remarks>
/// Los vecinos se preguntan al mapa y al plano compilado, no a su disposición en memoria: un chunk o una
/// <see cref="RegionCasillas"/> arbitraria se resuelven con la misma vecindad que el mapa entero, siempre
/// que el plano cubra la región y un halo de una casilla alrededor.
/// </remarks>
public sealed class ResolutorVecindadTerreno
{
    private readonly MapaZona _mapa;
    private readonly Dictionary<(int X, int Y), CeldaTerrenoVisual> _terreno;
    private readonly Dictionary<(int X, int Y), string> _propsBloqueados;
    private readonly HashSet<(int X, int Y)> _teseladas;

    private ResolutorVecindadTerreno(MapaZona mapa, Dictionary<(int X, int Y), CeldaTerrenoVisual> terreno, Dictionary<(int X, int Y), string> propsBloqueados, HashSet<(int X, int Y)> teseladas, RegionCasillas cubierta)
    {
        _mapa = mapa;
        _terreno = terreno;
        _propsBloqueados = propsBloqueados;
        _teseladas = teseladas;
        Cubierta = cubierta;
    }

    /// <summary>Región de casillas que puede resolver sin faltarle la vecindad.</summary>
    public RegionCasillas Cubierta { get; }

    /// <summary>
    /// Construye el resolutor sobre el mapa entero.
    /// </summary>
    public static ResolutorVecindadTerreno Desde(MapaZona mapa, PlanoVisualZona plano, IReadOnlySet<(int X, int Y)>? celdasTeseladas = null)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        // With the whole map as the cover, the halo check can never fail.
        return DesdeRegion(mapa, plano, celdasTeseladas, RegionCasillas.DeMapa(mapa));
    }

    /// <summary>
    /// Construye el resolutor sobre un plano de la zona compilado para una región concreta.
    /// </summary>
    /// <remarks>
    /// El plano puede traer más de la región, pero nunca menos: <see cref="ResolverCelda"/> y
    /// <see cref="ResolverRegion"/> exigen que el halo de cada casilla esté cubierto antes de operar.
    /// </remarks>
    public static ResolutorVecindadTerreno DesdeRegion(MapaZona mapa, PlanoVisualZona plano, IReadOnlySet<(int X, int Y)>? celdasTeseladas, RegionCasillas cubierta)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        ArgumentNullException.ThrowIfNull(plano);

        var terreno = new Dictionary<(int X, int Y), CeldaTerrenoVisual>(plano.Terreno.Count);
        foreach (var celda in plano.Terreno)
        {
            if (!terreno.TryAdd((celda.X, celda.Y), celda))
            {
                // Dos estampas sobre la misma casilla son un plano corrupto: el render no adivina cual manda.
                throw new InvalidDataException($"La celda de terreno ({celda.X},{celda.Y}) está duplicada al resolver la vecindad.");
            }
        }

        // Qué casilla ocupa, por sus pies, cada prop bloqueante.
        var propsBloqueados = new Dictionary<(int X, int Y), string>();
        foreach (var prop in plano.Props)
        {
            if (SemanticaTerrenoVisual.EsPropBloqueante(prop.Asset))
            {
                // TryAdd keeps only the first blocking prop at each foot cell. Later ones on the
                // same cell do not change the shadow decision.
                propsBloqueados.TryAdd(SemanticaTerrenoVisual.CeldaPies(prop), prop.Asset);
            }
        }

        // The caller's set is copied, so changing it afterwards does not alter what this resolver
        // reports.
        var teseladas = celdasTeseladas is null ? new HashSet<(int X, int Y)>() : new HashSet<(int X, int Y)>(celdasTeseladas);
        // Sorting by row, then column, makes the error always name the same first cell, whatever
        // order the set enumerates in.
        var noVistas = teseladas.Where(c => !terreno.ContainsKey(c)).OrderBy(c => c.Y).ThenBy(c => c.X).ToArray();
        if (noVistas.Length > 0)
        {
            throw new InvalidDataException(
                $"La casilla ({noVistas[0].X},{noVistas[0].Y}) se declara teselada y el plano no tiene celda de terreno ahí; proyección y plano no son del mismo sitio ({noVistas.Length} casillas así).");
        }

        return new ResolutorVecindadTerreno(mapa, terreno, propsBloqueados, teseladas, cubierta);
    }

    /// <summary>
    /// Resuelve la vecindad de una casilla.
    /// </summary>
    public VecindadTerrenoCelda ResolverCelda(int x, int y)
    {
        // Cells off the map return an empty neighbourhood before the halo check, so they never
        // throw.
        if (!_mapa.Contiene(new Posicion(x, y, _mapa.Piso))) return VecindadTerrenoCelda.Vacia(x, y);
        // The masks read all eight neighbours from the compiled plan. Without this check, an
        // uncovered neighbour would look absent and give a wrong mask silently instead of failing.
        ExigirHalo(x, y);
        return Calcular(x, y);
    }

    /// <summary>
    /// Resuelve la vecindad de todas las casillas del mapa.
    /// </summary>
    public VecindadTerrenoZona ResolverMapa() => ResolverRegion(RegionCasillas.DeMapa(_mapa));

    /// <summary>
    /// Resuelve la vecindad de las casillas de un chunk, recortado al mapa: las de fuera no existen y no
    /// se devuelven. El plano tiene que cubrir el chunk y su halo.
    /// </summary>
    public VecindadTerrenoZona ResolverChunk(CoordenadaChunk chunk)
    {
        // Positions are always built on the map's floor, so a chunk from another floor would be
        // resolved against the wrong tiles.
        if (chunk.Piso != _mapa.Piso)
        {
            throw new ArgumentException($"El chunk es del piso {chunk.Piso} y el mapa del {_mapa.Piso}.", nameof(chunk));
        }

        return ResolverRegion(RegionCasillas.DeChunk(chunk));
    }

    /// <summary>
    /// Resuelve la vecindad de las casillas de <paramref name="region"/>, recortada al mapa. Una región
    /// fuera del mapa, o reducida a nada por el recorte, devuelve <see cref="VecindadTerrenoZona.Vacia"/>:
    /// sus casillas no existen.
    /// </summary>
    public VecindadTerrenoZona ResolverRegion(RegionCasillas region)
    {
        var (x0, y0, x1, y1) = RecorteEnMapa(region);
        // A region that is entirely off the map, or inverted, returns here before any halo check,
        // so it never throws.
        if (x0 >= x1 || y0 >= y1)
        {
            return VecindadTerrenoZona.Vacia;
        }

        var celdas = new List<VecindadTerrenoCelda>();
        for (var yy = y0; yy < y1; yy++)
        {
            for (var xx = x0; xx < x1; xx++)
            {
                // Se comprueba por casilla: cada una exige su propio halo dentro de la cubierta.
                ExigirHalo(xx, yy);
                var resuelta = Calcular(xx, yy);
                // Cells whose result is empty are left out, so the list can hold fewer cells than
                // the clipped region.
                if (!resuelta.EstaVacia)
                {
                    celdas.Add(resuelta);
                }
            }
        }

        return VecindadTerrenoZona.De(celdas);
    }

    private VecindadTerrenoCelda Calcular(int x, int y)
    {
        var casilla = _mapa.AdornoEn(new Posicion(x, y, _mapa.Piso));
        var compilada = _terreno.TryGetValue((x, y), out var c) ? c : (CeldaTerrenoVisual?)null;
        // Priority order: a declared tessellated cell wins, then a compiled cell defers to the
        // host, and otherwise the cell is absent. The factory already guarantees that every
        // tessellated cell has a compiled cell.
        var resultado = _teseladas.Contains((x, y))
            ? ResultadoTerrenoResuelto.StampAtlas
            : compilada is null
                ? ResultadoTerrenoResuelto.Ausente
                : ResultadoTerrenoResuelto.DiferidoAlHost;

        var esCamino = SemanticaTerrenoVisual.EsCaminoVisual(casilla, compilada);
        var dibujaLinde = SemanticaTerrenoVisual.DebeDibujarLinde(esCamino, compilada, resultado);
        // Only the terrain character counts as water, not the decoration over it.
        var esLiquido = MapaZona.Terreno(casilla) == '~';
        var dibujaSombra = SemanticaTerrenoVisual.DebeDibujarSombraBorde(compilada);

        return new VecindadTerrenoCelda(
            X: x,
            Y: y,
            Resultado: resultado,
            EsCaminoVisual: esCamino,
            DibujaLinde: dibujaLinde,
            MascaraLinde: dibujaLinde ? MascaraHierbaLinde(x, y) : LadoVecindad.Ninguno,
            EsAgua: esLiquido,
            MascaraOrilla: esLiquido && SemanticaTerrenoVisual.DebeDibujarOrilla(compilada) ? MascaraOrilla(x, y) : LadoVecindad.Ninguno,
            DibujaSombraBorde: dibujaSombra,
            MascaraSombraBorde: dibujaSombra ? MascaraSombraBorde(x, y) : LadoVecindad.Ninguno);
    }

    /// <summary>
    /// Vecinos de suelo <c>.</c> que no son camino visual: los lados donde dibujar el linde blanco.
    /// </summary>
    private LadoVecindad MascaraHierbaLinde(int x, int y)
    {
        return Vecindario((dx, dy) =>
        {
            var vx = x + dx;
            var vy = y + dy;
            var vecina = _mapa.AdornoEn(new Posicion(vx, vy, _mapa.Piso));
            var compilada = _terreno.TryGetValue((vx, vy), out var cv) ? cv : (CeldaTerrenoVisual?)null;
            return MapaZona.Terreno(vecina) == '.' && !SemanticaTerrenoVisual.EsCaminoVisual(vecina, compilada);
        });
    }

    /// <summary>
    /// Vecinos del liquido cuya casilla es suelo <c>.</c>: los lados que llevan orilla.
    /// </summary>
    private LadoVecindad MascaraOrilla(int x, int y)
    {
        // Unlike the other masks, the shoreline reads CasillaEn directly rather than the terrain
        // of the decoration.
        return Vecindario((dx, dy) => _mapa.CasillaEn(new Posicion(x + dx, y + dy, _mapa.Piso)) == '.');
    }

    /// <summary>
    /// Lados, norte y oeste, por los que una pared vecina proyecta sombra sobre la casilla.
    /// </summary>
    private LadoVecindad MascaraSombraBorde(int x, int y)
    {
        // A cell counts as a visual wall from its decoration, its compiled cell and any blocking
        // prop standing there together, so a prop takes part in the shadow decision.
        bool EsParedVisual(int px, int py)
        {
            var adorno = _mapa.AdornoEn(new Posicion(px, py, _mapa.Piso));
            var compilada = _terreno.TryGetValue((px, py), out var cv) ? cv : (CeldaTerrenoVisual?)null;
            _propsBloqueados.TryGetValue((px, py), out var asset);
            return SemanticaTerrenoVisual.SueloVisual(adorno, compilada, asset) == '#';
        }

        // Una pared no recibe la sombra de sus vecinas.
        if (MapaZona.Terreno(_mapa.AdornoEn(new Posicion(x, y, _mapa.Piso))) == '#')
        {
            return LadoVecindad.Ninguno;
        }

        LadoVecindad mascara = LadoVecindad.Ninguno;
        // Only north and west neighbours cast shadow. Walls to the south or east never set a side.
        if (EsParedVisual(x, y - 1))
        {
            mascara |= LadoVecindad.Norte;
        }

        if (EsParedVisual(x - 1, y))
        {
            mascara |= LadoVecindad.Oeste;
        }

        return mascara;
    }

    /// <summary>
    /// Núcleo compartido: decide por cada uno de los ocho vecinos, primero los cardinales (Norte, Oeste,
    /// Este, Sur) y después las diagonales.
    /// </summary>
    private static LadoVecindad Vecindario(Func<int, int, bool> cumple)
    {
        // Each neighbour sets its own flag, so the order of the questions does not change the
        // resulting mask. All eight are always asked.
        LadoVecindad mascara = LadoVecindad.Ninguno;
        if (cumple(0, -1))
        {
            mascara |= LadoVecindad.Norte;
        }
        if (cumple(-1, 0))
        {
            mascara |= LadoVecindad.Oeste;
        }
        if (cumple(1, 0))
        {
            mascara |= LadoVecindad.Este;
        }
        if (cumple(0, 1))
        {
            mascara |= LadoVecindad.Sur;
        }
        if (cumple(-1, -1))
        {
            mascara |= LadoVecindad.Noroeste;
        }
        if (cumple(1, -1))
        {
            mascara |= LadoVecindad.Noreste;
        }
        if (cumple(-1, 1))
        {
            mascara |= LadoVecindad.Suroeste;
        }
        if (cumple(1, 1))
        {
            mascara |= LadoVecindad.Sureste;
        }

        return mascara;
    }

    /// <summary>
    /// Exige que cada vecino de la casilla que existe en el mapa esté dentro de la cubierta.
    /// </summary>
    private void ExigirHalo(int x, int y)
    {
        // This covers the 3x3 block including the cell itself. Neighbours outside the map are
        // skipped, so cells on the map edge need no halo beyond it.
        for (var yy = y - 1; yy <= y + 1; yy++)
        {
            for (var xx = x - 1; xx <= x + 1; xx++)
            {
                if (_mapa.Contiene(new Posicion(xx, yy, _mapa.Piso)) && !Cubierta.Contiene(xx, yy))
                {
                    throw new InvalidOperationException(
                        $"Para resolver ({x},{y}) hace falta el vecino ({xx},{yy}), y el plano entregado solo cubre {Cubierta.Ancho}x{Cubierta.Alto} desde ({Cubierta.X},{Cubierta.Y}): falta el halo de una casilla alrededor.");
                }
            }
        }
    }

    /// <summary>
    /// Recorta el rectángulo pedido al interior del mapa, para que ninguna casilla inexistente entre en el
    /// bucle. Un rectángulo invertido queda vacío.
    /// </summary>
    private (int X0, int Y0, int X1, int Y1) RecorteEnMapa(RegionCasillas region)
    {
        // Clamping in long keeps extreme coordinates from overflowing. For example, a region
        // starting at X = -3 and 10 wide on a map 8 wide becomes columns 0 to 7.
        var x0 = (int)Math.Clamp((long)region.X, 0L, _mapa.Ancho);
        var y0 = (int)Math.Clamp((long)region.Y, 0L, _mapa.Alto);
        var x1 = (int)Math.Clamp(region.FinX, 0L, _mapa.Ancho);
        var y1 = (int)Math.Clamp(region.FinY, 0L, _mapa.Alto);
        // Max turns an inverted rectangle into an empty one (x1 = x0), which ResolverRegion then
        // treats as nothing to resolve.
        return (x0, y0, Math.Max(x0, x1), Math.Max(y0, y1));
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Los fallos de una zona que no se ven mirando sólo la lista de enlaces.
///
/// Estas reglas miran la zona como la ve el jugador: lo que pisa, lo que se
/// puede andar, lo que se ve y a dónde se sale. Detectan una casilla bloqueada
/// que se ve como suelo, un decorado sólido que no bloquea, suelo o puntos a
/// los que no se llega, enlaces sin vuelta o que dejan encima de un paso,
/// cambios de piso mal alineados o que flotan, casillas sueltas, muros
/// incoherentes, apariciones y jefes demasiado cerca de una llegada o fuera
/// del nivel de la zona, y tramos de mazmorra sin nada con que orientarse.
/// </summary>
public static class CoherenciaZona
{
    /// <summary>
    /// Distancia mínima, en casillas, entre un spawn o un jefe y una llegada,
    /// la entrada o un paso de salida.
    /// </summary>
    public const int DistanciaMinimaSpawn = 4;

    /// <summary>
    /// Banda que una zona da para la dificultad de sus criaturas, respecto a
    /// su nivel de entrada.
    /// </summary>
    public const int DeltaNivelMinimo = -3;
    public const int DeltaNivelMaximo = 5;

    /// <summary>
    /// Lo que se mira del entorno de una llegada: a esos pasos o menos, la
    /// diferencia de nivel no puede pasar del máximo; una diferencia dura pide
    /// un mínimo de pasos.
    /// </summary>
    public const int PasosJuntoALlegada = 30;
    public const int DeltaMaximoJuntoALlegada = 1;
    public const int DeltaDuro = 4;
    public const int PasosMinimosDuro = 50;

    /// <summary>
    /// Hasta dónde puede quedar el paso de vuelta de un enlace, en casillas
    /// desde su llegada.
    /// </summary>
    public const int DistanciaMaximaVuelta = 4;

    /// <summary>
    /// Lo que se ve: la pantalla, que mide 17×9.
    /// </summary>
    public const int SemiAnchoVista = 8;
    public const int SemiAltoVista = 4;

    // Los identificadores de las reglas: constantes y no letra repetida que
    // se pueda escribir mal en un sitio.
    public const string CaminabilidadVisual = "R1-caminabilidad-visual";
    public const string DecoradoAtravesable = "R1-decorado-atravesable";
    public const string SueloAislado = "R2-suelo-aislado";
    public const string PuntoInalcanzable = "R2-punto-inalcanzable";
    public const string SinVuelta = "R3-sin-vuelta";
    public const string LlegadaSobrePaso = "R3-llegada-sobre-paso";
    public const string LlegadaSinSalida = "R3-llegada-sin-salida";
    public const string SaltoDePiso = "R4-salto-de-piso";
    public const string PisoSinUbicacion = "R4-sin-ubicacion";
    public const string EscaleraDesalineada = "R4-escalera-desalineada";
    public const string PisoFueraDeHuella = "R4-fuera-de-huella";
    public const string CasillaSuelta = "R5-casilla-suelta";
    public const string MuroIncoherente = "R6-muro";
    public const string SpawnSinPuntos = "R7-spawn-sin-puntos";
    public const string SpawnJuntoAPaso = "R7-spawn-junto-a-paso";
    public const string SpawnALaVista = "R7-spawn-a-la-vista";
    public const string NivelFueraDeBanda = "R7-nivel-fuera-de-banda";
    public const string NivelAltoJuntoALlegada = "R7-nivel-alto-junto-a-llegada";
    public const string NivelDuroCerca = "R7-nivel-duro-cerca";
    public const string SinReferencia = "R8-sin-referencia";

    private static readonly (int dx, int dy)[] Rectos = { (0, -1), (1, 0), (0, 1), (-1, 0) };
    private static readonly (int dx, int dy)[] Vecinos8 = { (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1) };

    /// <summary>
    /// Findings come out zone by zone in input order, with the rules in the fixed order below.
    /// Without nivelesDeEncuentro the boss checks do nothing.
    /// </summary>
    public static IReadOnlyList<HallazgoCoherencia> Comprobar(
        IReadOnlyList<ZonaParaCoherencia> zonas,
        IReadOnlyDictionary<string, CriaturaParaCoherencia> criaturas,
        IReadOnlyList<PuntoExternoCoherencia> externos,
        IReadOnlyDictionary<string, int>? nivelesDeEncuentro = null)
    {
        ArgumentNullException.ThrowIfNull(zonas);
        ArgumentNullException.ThrowIfNull(criaturas);
        ArgumentNullException.ThrowIfNull(externos);

        // Only ids that appear exactly once are kept. Links into a duplicated or unknown id are
        // skipped by R3 and R4, although the duplicated zones are still checked themselves.
        var porId = zonas.GroupBy(z => z.Id, StringComparer.Ordinal)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);

        var hallazgos = new List<HallazgoCoherencia>();
        foreach (var zona in zonas)
        {
            // Arrivals are the HastaX/HastaY of every link, from any zone including this one,
            // whose destination is this zone. Duplicated zones are counted here too.
            var llegadas = zonas.SelectMany(origen => origen.Enlaces
                .Where(e => e.ZonaDestino == zona.Id).Select(e => (e.HastaX, e.HastaY))).ToArray();
            // Computed once and shared by R2 and R8.
            var alcanzables = Alcanzables(zona);
            ComprobarCaminabilidadVisual(zona, hallazgos);
            ComprobarDecoradoAtravesable(zona, hallazgos);
            ComprobarCasillasSueltas(zona, hallazgos);
            ComprobarConectividad(zona, alcanzables, externos, hallazgos);
            ComprobarEnlaces(zona, porId, hallazgos);
            ComprobarPisos(zona, porId, hallazgos);
            ComprobarHuellaDelPisoInferior(zona, zonas, hallazgos);
            foreach (var incoherente in CoherenciaMuros.Comprobar(zona.Muros))
                hallazgos.Add(new HallazgoCoherencia(MuroIncoherente, zona.Id, $"{incoherente.X},{incoherente.Y} {incoherente.Regla}",
                    $"el muro '{incoherente.Slug}' en ({incoherente.X},{incoherente.Y}) es incoherente ({incoherente.Regla}): {incoherente.Detalle}"));
            ComprobarApariciones(zona, llegadas, criaturas, hallazgos);
            ComprobarJefe(zona, llegadas, nivelesDeEncuentro, hallazgos);
            ComprobarReferencias(zona, alcanzables, hallazgos);
        }
        return hallazgos;
    }

    // R1 — una casilla bloqueada que nada dibuja, pintada de un material que
    // en esta zona se pisa y junto a suelo transitable: se ve como suelo.
    private static void ComprobarCaminabilidadVisual(ZonaParaCoherencia zona, List<HallazgoCoherencia> hallazgos)
    {
        // Without terrain there are no materials to compare.
        if (zona.Terreno.Count == 0)
            return;

        // Walkable materials are gathered per zone, so a material counts as floor only if this
        // zone itself walks on it somewhere.
        var pisables = new HashSet<string>(StringComparer.Ordinal);
        for (var y = 0; y < zona.Alto; y++)
            for (var x = 0; x < zona.Ancho; x++)
                if (zona.Transitable(x, y) && zona.MaterialEn(x, y) is { } material)
                    pisables.Add(material);

        for (var y = 0; y < zona.Alto; y++)
            for (var x = 0; x < zona.Ancho; x++)
            {
                var pos = new Posicion(x, y, zona.Piso);
                // Only tiles whose cell and adornment are both blocked and that nothing covers can
                // be mistaken for floor.
                if (zona.Colision.CasillaEn(pos) != MapaZona.Bloqueado || zona.Colision.AdornoEn(pos) != MapaZona.Bloqueado || zona.Cubierta(x, y))
                    continue;
                if (zona.MaterialEn(x, y) is not { } material || !pisables.Contains(material))
                    continue;
                if (zona.Transitable(x + 1, y) || zona.Transitable(x - 1, y) || zona.Transitable(x, y + 1) || zona.Transitable(x, y - 1))
                    hallazgos.Add(new HallazgoCoherencia(CaminabilidadVisual, zona.Id, $"{x},{y}",
                        $"({x},{y}) es bloqueada, nada la dibuja y está pintada de '{material}', que en esta zona se pisa: se ve como suelo."));
            }
    }

    // R1 — una pieza que levanta algo sobre suelo pisable y nada le impide
    // andar por debajo: se atraviesa lo que parece un obstáculo.
    private static void ComprobarDecoradoAtravesable(ZonaParaCoherencia zona, List<HallazgoCoherencia> hallazgos)
    {
        foreach (var pieza in zona.Piezas)
            if (pieza.Volumen && !pieza.ConHuella && !pieza.EsMuro && zona.Transitable(pieza.PieX, pieza.PieY) && zona.Transitable(pieza.PieX, pieza.PieY - 1))
                hallazgos.Add(new HallazgoCoherencia(DecoradoAtravesable, zona.Id, pieza.Instancia,
                    $"'{pieza.Slug}' ({pieza.Instancia}) se levanta sobre suelo en ({pieza.PieX},{pieza.PieY}) y no bloquea nada: se ve como obstáculo y se atraviesa."));
    }

    // R5 — una casilla cuyo material no comparte ninguna de sus vecinas
    // rectas. El terreno de transición, propio o vecino, no cuenta.
    private static void ComprobarCasillasSueltas(ZonaParaCoherencia zona, List<HallazgoCoherencia> hallazgos)
    {
        if (zona.Terreno.Count == 0)
            return;

        for (var y = 0; y < zona.Alto; y++)
            for (var x = 0; x < zona.Ancho; x++)
            {
                var material = zona.MaterialEn(x, y);
                // An empty transition array means no tile counts as transition.
                if (material == null || (zona.TerrenoDeTransicion.Count != 0 && zona.TerrenoDeTransicion[y * zona.Ancho + x]))
                    continue;
                // MaterialEn yields null for unpainted tiles, which are dropped. A tile with no
                // painted neighbour is never reported. Example: A among B, B, C and nothing is
                // loose, unless one of those neighbours is transition terrain.
                var vecinos = Rectos.Select(d => zona.MaterialEn(x + d.dx, y + d.dy)).OfType<string>().ToArray();
                // Dentro is checked before indexing the transition array, since neighbours can
                // fall outside.
                if (vecinos.Length == 0 || vecinos.Any(v => v == material) || Rectos.Any(d => zona.Dentro(x + d.dx, y + d.dy) && zona.TerrenoDeTransicion.Count != 0 && zona.TerrenoDeTransicion[(y + d.dy) * zona.Ancho + x + d.dx]))
                    continue;
                hallazgos.Add(new HallazgoCoherencia(CasillaSuelta, zona.Id, $"{x},{y}",
                    $"({x},{y}) es la única casilla de '{material}' entre sus vecinas: una mancha suelta."));
            }
    }

    // R8 — en una mazmorra, las casillas alcanzables que no tienen en
    // pantalla ninguna pieza con volumen que no sea muro.
    private static void ComprobarReferencias(ZonaParaCoherencia zona, bool[] alcanzables, List<HallazgoCoherencia> hallazgos)
    {
        // The zone type must match "mazmorra" exactly.
        if (zona.Tipo != "mazmorra")
            return;
        // A tile sees a reference when the piece's foot lies within ±8 in x and ±4 in y, the 17×9
        // screen. Example: tile (10,10) sees feet with x in 2..18 and y in 6..14.
        var referencias = zona.Piezas.Where(p => p.Volumen && !p.EsMuro).Select(p => (p.PieX, p.PieY)).ToArray();
        var porVer = new bool[zona.Ancho * zona.Alto];
        for (var y = 0; y < zona.Alto; y++)
            for (var x = 0; x < zona.Ancho; x++)
                porVer[y * zona.Ancho + x] = alcanzables[y * zona.Ancho + x] && !referencias.Any(r =>
                    Math.Abs(r.Item1 - x) <= SemiAnchoVista && Math.Abs(r.Item2 - y) <= SemiAltoVista);

        // Each connected group of unreferenced tiles becomes one finding, with its size, placed at
        // its first tile.
        var vistas = new bool[porVer.Length];
        for (var y = 0; y < zona.Alto; y++)
            for (var x = 0; x < zona.Ancho; x++)
                if (porVer[y * zona.Ancho + x] && !vistas[y * zona.Ancho + x])
                {
                    var tamano = 0;
                    var cola = new Queue<(int, int)>(new[] { (x, y) });
                    vistas[y * zona.Ancho + x] = true;
                    while (cola.TryDequeue(out var casilla))
                    {
                        tamano++;
                        foreach (var (dx, dy) in Rectos)
                        {
                            int nx = casilla.Item1 + dx, ny = casilla.Item2 + dy;
                            if (zona.Dentro(nx, ny) && porVer[ny * zona.Ancho + nx] && !vistas[ny * zona.Ancho + nx])
                            {
                                vistas[ny * zona.Ancho + nx] = true;
                                cola.Enqueue((nx, ny));
                            }
                        }
                    }

                    hallazgos.Add(new HallazgoCoherencia(SinReferencia, zona.Id, $"{x},{y}",
                        $"{tamano} casilla(s) desde ({x},{y}) no tienen en pantalla ({2 * SemiAnchoVista + 1}×{2 * SemiAltoVista + 1}) ninguna pieza que no sea muro: nada con que orientarse."));
                }
    }

    private static bool[] Alcanzables(ZonaParaCoherencia zona)
    {
        var alcanzables = new bool[zona.Ancho * zona.Alto];
        var (entradaX, entradaY) = zona.Entrada;
        // If the entrance isn't walkable nothing is reachable. Then every walkable tile falls in
        // some SueloAislado region, and every external point fails unless its counter neighbour
        // rule is met.
        if (!zona.Transitable(entradaX, entradaY))
            return alcanzables;
        var cola = new Queue<(int, int)>();
        alcanzables[entradaY * zona.Ancho + entradaX] = true;
        cola.Enqueue((entradaX, entradaY));
        while (cola.TryDequeue(out var casilla))
            foreach (var (dx, dy) in Rectos)
            {
                int nx = casilla.Item1 + dx, ny = casilla.Item2 + dy;
                // This walk takes only the four straight moves and Transitable, while PasosDesde
                // follows ReglasMovimiento. A tile can be reachable here and still have no step
                // count there, or the other way round. Transitable must be false outside the zone,
                // since the index below assumes nx and ny are inside.
                if (zona.Transitable(nx, ny) && !alcanzables[ny * zona.Ancho + nx])
                {
                    alcanzables[ny * zona.Ancho + nx] = true;
                    cola.Enqueue((nx, ny));
                }
            }
        return alcanzables;
    }

    // R2 — una región apartada, o un punto que no se alcanza.
    private static void ComprobarConectividad(ZonaParaCoherencia zona, bool[] alcanzables, IReadOnlyList<PuntoExternoCoherencia> externos, List<HallazgoCoherencia> hallazgos)
    {
        var vistas = new bool[zona.Ancho * zona.Alto];
        for (var y = 0; y < zona.Alto; y++)
            for (var x = 0; x < zona.Ancho; x++)
            {
                var indice = y * zona.Ancho + x;
                // Regions of unreached floor use the same four-move rule as Alcanzables, so the
                // flood never runs into a reached tile. Each region is reported once, at its first
                // tile in row-major order.
                if (!zona.Transitable(x, y) || alcanzables[indice] || vistas[indice])
                    continue;

                var tamano = 0;
                var cola = new Queue<(int, int)>(new[] { (x, y) });
                vistas[indice] = true;
                while (cola.TryDequeue(out var casilla))
                {
                    tamano++;
                    foreach (var (dx, dy) in Rectos)
                    {
                        int nx = casilla.Item1 + dx, ny = casilla.Item2 + dy;
                        if (!zona.Transitable(nx, ny) || vistas[ny * zona.Ancho + nx])
                            continue;
                        vistas[ny * zona.Ancho + nx] = true;
                        cola.Enqueue((nx, ny));
                    }
                }

                hallazgos.Add(new HallazgoCoherencia(SueloAislado, zona.Id, $"{x},{y}",
                    $"{tamano} casilla(s) de suelo desde ({x},{y}) no se alcanzan andando desde la entrada."));
            }

        foreach (var punto in externos.Where(p => p.ZonaId == zona.Id))
        {
            if (Alcanzado(zona, alcanzables, punto.X, punto.Y))
                continue;

            // Un punto tras un mostrador vale cuando se alcanza alguna casilla vecina.
            if (!punto.AdmiteMostrador || !Vecinos8.Any(d => Alcanzado(zona, alcanzables, punto.X + d.dx, punto.Y + d.dy)))
                hallazgos.Add(new HallazgoCoherencia(PuntoInalcanzable, zona.Id, $"{punto.Origen}:{punto.X},{punto.Y}",
                    $"{punto.Origen} en ({punto.X},{punto.Y}) no se alcanza andando desde la entrada{(punto.AdmiteMostrador ? " (ni una casilla vecina)." : ".")}"));
        }
    }

    private static bool Alcanzado(ZonaParaCoherencia zona, bool[] alcanzables, int x, int y) =>
        zona.Dentro(x, y) && alcanzables[y * zona.Ancho + x];

    // R3 — la vuelta de un enlace, y que su llegada no caiga sobre un paso
    // ni quede sin una casilla recta libre por la que salir.
    private static void ComprobarEnlaces(ZonaParaCoherencia zona, IReadOnlyDictionary<string, ZonaParaCoherencia> porId, List<HallazgoCoherencia> hallazgos)
    {
        foreach (var enlace in zona.Enlaces)
        {
            if (!porId.TryGetValue(enlace.ZonaDestino, out var destino))
                continue;
            var clave = ClaveEnlace(enlace);
            var hx = enlace.HastaX;
            var hy = enlace.HastaY;

            // La vuelta. Un barco no la lleva y un enlace de caída no tiene
            // de vuelta ninguna.
            if (!enlace.Barco && enlace.Modo != ModoEnlace.Caer)
            {
                // This is the Chebyshev distance from the arrival to each non-boat return link's
                // start. With no return link, DefaultIfEmpty yields int.MaxValue, which picks the
                // "no return" message. Example: arrival (10,5) and return at (13,7) give
                // max(3,2)=3, within 4.
                var distancia = destino.Enlaces
                    .Where(e => e.ZonaDestino == zona.Id && !e.Barco)
                    .Select(e => Math.Max(Math.Abs(e.DesdeX - hx), Math.Abs(e.DesdeY - hy)))
                    .DefaultIfEmpty(int.MaxValue)
                    .Min();
                if (distancia > DistanciaMaximaVuelta)
                    hallazgos.Add(new HallazgoCoherencia(SinVuelta, zona.Id, clave,
                        distancia == int.MaxValue
                            ? $"el enlace {clave} no tiene paso de vuelta en '{destino.Id}'."
                            : $"el paso de vuelta de {clave} está a {distancia} casillas de la llegada (máximo {DistanciaMaximaVuelta})."));
            }

            // Lo que se cruza al pisar: un enlace que salta al pisarlo, o una
            // puerta de vivienda, deja al jugador encima de ese paso.
            var pasos = destino.Enlaces
                .Where(e => e.SeCruzaAlPisar)
                .Select(e => (e.DesdeX, e.DesdeY))
                .Concat(destino.PuertasVivienda)
                .ToHashSet();
            // Landing on a tile that fires when stepped on would send the player straight back.
            // Otherwise at least one straight neighbour must be walkable and not itself a step.
            if (pasos.Contains((hx, hy)))
                hallazgos.Add(new HallazgoCoherencia(LlegadaSobrePaso, zona.Id, clave,
                    $"el enlace {clave} deja en ({hx},{hy}), que es a su vez un paso de '{destino.Id}': el jugador rebotaría."));
            else if (!Rectos.Any(d => destino.Transitable(hx + d.dx, hy + d.dy) && !pasos.Contains((hx + d.dx, hy + d.dy))))
                hallazgos.Add(new HallazgoCoherencia(LlegadaSinSalida, zona.Id, clave,
                    $"la llegada de {clave} en ({hx},{hy}) no tiene ninguna casilla recta libre por la que salir."));
        }
    }

    private static string ClaveEnlace(EnlaceCoherencia enlace) =>
        $"{enlace.DesdeX},{enlace.DesdeY}->{enlace.ZonaDestino}";

    // R4 — los pisos se cruzan de uno en uno, entre zonas del mismo grupo de
    // ubicación, y la escalera de vuelta está en la misma casilla común.
    private static void ComprobarPisos(ZonaParaCoherencia zona, IReadOnlyDictionary<string, ZonaParaCoherencia> porId, List<HallazgoCoherencia> hallazgos)
    {
        foreach (var enlace in zona.Enlaces.Where(e => !e.Barco))
        {
            // Boat links and same-floor links aren't floor changes.
            if (!porId.TryGetValue(enlace.ZonaDestino, out var destino) || destino.Piso == zona.Piso)
                continue;
            var clave = ClaveEnlace(enlace);
            if (Math.Abs(destino.Piso - zona.Piso) > 1)
            {
                hallazgos.Add(new HallazgoCoherencia(SaltoDePiso, zona.Id, clave,
                    $"el enlace {clave} salta del piso {zona.Piso} al {destino.Piso}: los pisos se cruzan de uno en uno."));
                continue;
            }
            // Both zones need a location in the same group, compared ordinally; otherwise their
            // coordinates can't be related.
            if (zona.Ubicacion is not { } aqui || destino.Ubicacion is not { } alli ||
                !StringComparer.Ordinal.Equals(aqui.Grupo, alli.Grupo))
            {
                hallazgos.Add(new HallazgoCoherencia(PisoSinUbicacion, zona.Id, clave,
                    $"el enlace {clave} cambia de piso entre zonas que no comparten grupo de ubicación: no se puede saber si la escalera está encima de la otra."));
                continue;
            }

            // La escalera y la llegada en coordenadas comunes del grupo.
            var escalera = ((long)enlace.DesdeX + aqui.OrigenX, (long)enlace.DesdeY + aqui.OrigenY);
            var llegada = ((long)enlace.HastaX + alli.OrigenX, (long)enlace.HastaY + alli.OrigenY);
            // The return must start on the same common tile as the staircase, not merely somewhere
            // in the destination.
            var hayVuelta = destino.Enlaces.Any(e => e.ZonaDestino == zona.Id && !e.Barco
                && (long)e.DesdeX + alli.OrigenX == escalera.Item1 && (long)e.DesdeY + alli.OrigenY == escalera.Item2);
            // Usar needs a return link and the arrival on the staircase's own common tile. Caer
            // needs the same tile and a lower floor, but no return. Any other mode needs a return
            // and the arrival one tile below in y: a staircase at common (20,7) must land on
            // (20,8).
            var alineada = enlace.Modo switch
            {
                ModoEnlace.Usar => hayVuelta && llegada == escalera,
                ModoEnlace.Caer => llegada == escalera && destino.Piso < zona.Piso,
                _ => hayVuelta && llegada.Item1 == escalera.Item1 && llegada.Item2 == escalera.Item2 + 1,
            };
            if (!alineada)
                hallazgos.Add(new HallazgoCoherencia(EscaleraDesalineada, zona.Id, clave,
                    $"el enlace {clave} tiene la escalera en ({escalera.Item1},{escalera.Item2}) comunes y deja en ({llegada.Item1},{llegada.Item2}); "
                    + $"hace falta la escalera de vuelta en la misma casilla común de '{destino.Id}' y la llegada en ({escalera.Item1},{escalera.Item2 + 1})."));
        }
    }

    // R4 — una casilla pisable de un piso que no tiene debajo el interior de
    // una zona del piso inferior del mismo grupo de ubicación: flota.
    private static void ComprobarHuellaDelPisoInferior(ZonaParaCoherencia zona, IReadOnlyList<ZonaParaCoherencia> zonas, List<HallazgoCoherencia> hallazgos)
    {
        // Floor 0 and lower floors, and zones with no location, have nothing beneath them to
        // check.
        if (zona.Piso < 1 || zona.Ubicacion is not { } aqui)
            return;
        var debajo = zonas.Where(z => z.Piso == zona.Piso - 1 && z.Ubicacion is { } u && StringComparer.Ordinal.Equals(u.Grupo, aqui.Grupo)).ToArray();
        var exterior = debajo.ToDictionary(z => z.Id, Exterior, StringComparer.Ordinal);
        for (var y = 0; y < zona.Alto; y++)
            for (var x = 0; x < zona.Ancho; x++)
            {
                if (!zona.Transitable(x, y))
                    continue;
                var mundoX = x + (long)aqui.OrigenX;
                var mundoY = y + (long)aqui.OrigenY;
                var hay = false;
                // Only the first lower zone whose rectangle holds the tile decides, in list order.
                // If lower zones overlap, a later one is never looked at. If no rectangle holds
                // the tile, it floats.
                foreach (var z in debajo)
                {
                    // The filter at 378 ensures Ubicacion is set. dx and dy are below the zone's
                    // size here, so the int casts hold.
                    var dx = mundoX - z.Ubicacion!.OrigenX;
                    var dy = mundoY - z.Ubicacion.OrigenY;
                    if (dx >= 0 && dy >= 0 && dx < z.Ancho && dy < z.Alto)
                    {
                        hay = !exterior[z.Id][(int)dy * z.Ancho + (int)dx];
                        break;
                    }
                }
                if (!hay)
                    hallazgos.Add(new HallazgoCoherencia(PisoFueraDeHuella, zona.Id, $"{x},{y}",
                        $"({x},{y}) del piso {zona.Piso} no tiene debajo muro, roca ni el interior de una construcción del piso {zona.Piso - 1}: flota."));
            }
    }

    // Lo de fuera es lo que se alcanza andando desde el borde sin pasar por
    // una puerta: una casilla encajada entre dos bloqueos opuestos.
    private static bool[] Exterior(ZonaParaCoherencia zona)
    {
        // && binds tighter than ||, so this is true when both horizontal neighbours are blocked,
        // or both vertical ones are. Any one-tile-wide passage counts, not only doors, and the
        // flood from the edge stops at it.
        bool Puerta(int x, int y) => !zona.Transitable(x - 1, y) && !zona.Transitable(x + 1, y) || !zona.Transitable(x, y - 1) && !zona.Transitable(x, y + 1);
        var fuera = new bool[zona.Ancho * zona.Alto];
        var cola = new Queue<(int, int)>();
        for (var y = 0; y < zona.Alto; y++)
            for (var x = 0; x < zona.Ancho; x++)
                if ((x == 0 || y == 0 || x == zona.Ancho - 1 || y == zona.Alto - 1) && zona.Transitable(x, y) && !Puerta(x, y))
                {
                    fuera[y * zona.Ancho + x] = true;
                    cola.Enqueue((x, y));
                }
        while (cola.TryDequeue(out var casilla))
            foreach (var (dx, dy) in Rectos)
            {
                int nx = casilla.Item1 + dx, ny = casilla.Item2 + dy;
                if (zona.Transitable(nx, ny) && !fuera[ny * zona.Ancho + nx] && !Puerta(nx, ny))
                {
                    fuera[ny * zona.Ancho + nx] = true;
                    cola.Enqueue((nx, ny));
                }
            }
        return fuera;
    }

    // R7 — un spawn junto a una llegada, a la vista de quien llega, o con una
    // dificultad fuera de la banda de la zona.
    private static void ComprobarApariciones(ZonaParaCoherencia zona, IReadOnlyList<(int, int)> llegadas, IReadOnlyDictionary<string, CriaturaParaCoherencia> criaturas, List<HallazgoCoherencia> hallazgos)
    {
        if (zona.Apariciones.Count == 0)
            return;
        // La cercanía se mira contra las llegadas, la entrada y los pasos de
        // salida; los pasos que cuesta llegar, sólo desde las llegadas y la entrada.
        var llegadasYEntrada = llegadas.Concat(new[] { zona.Entrada }).ToArray();
        var origenes = llegadasYEntrada.Concat(zona.Enlaces.Select(e => (e.DesdeX, e.DesdeY))).ToArray();
        // Step counts are computed once per zone and shared by all its spawns.
        var desde = PasosDesde(zona, llegadasYEntrada);

        foreach (var aparicion in zona.Apariciones)
        {
            if (aparicion.Puntos.Count == 0)
            {
                hallazgos.Add(new HallazgoCoherencia(SpawnSinPuntos, zona.Id, aparicion.CriaturaId,
                    $"'{aparicion.CriaturaId}' no declara puntos: saldría en cualquier casilla de la zona, también junto a la llegada."));
                continue;
            }
            // The no-points check comes first, so a spawn without points is reported even when its
            // creature is unknown. An unknown creature with points is skipped.
            if (!criaturas.TryGetValue(aparicion.CriaturaId, out var criatura))
                continue;

            foreach (var punto in aparicion.Puntos)
            {
                var (x, y) = punto;
                var clave = $"{aparicion.CriaturaId}@{x},{y}";
                var cerca = origenes.MinBy(p => Math.Max(Math.Abs(p.Item1 - x), Math.Abs(p.Item2 - y)));
                var distancia = Math.Max(Math.Abs(cerca.Item1 - x), Math.Abs(cerca.Item2 - y));
                // Example: radius 3 and vision 5 give 9. A point 4 to 8 tiles from the nearest
                // origin is "in sight", and a point under 4 is reported only as too close, because
                // of the else.
                var vista = aparicion.RadioTerritorio + criatura.Vision + 1;
                if (distancia < DistanciaMinimaSpawn)
                    hallazgos.Add(new HallazgoCoherencia(SpawnJuntoAPaso, zona.Id, clave,
                        $"'{aparicion.CriaturaId}' en ({x},{y}) está a {Casillas(distancia)} de ({cerca.Item1},{cerca.Item2}); el mínimo es {DistanciaMinimaSpawn}."));
                else if (distancia < vista)
                    hallazgos.Add(new HallazgoCoherencia(SpawnALaVista, zona.Id, clave,
                        $"'{aparicion.CriaturaId}' en ({x},{y}) está a {Casillas(distancia)} de ({cerca.Item1},{cerca.Item2}); con radio {aparicion.RadioTerritorio} y visión {criatura.Vision} puede ver a quien llega (hacen falta {vista})."));

                var delta = criatura.Nivel - zona.NivelEntrada;
                // int.MaxValue marks a point outside the zone or one that can't be stepped to. It
                // never passes the checks at 473 or 476, so such a spawn is judged only by band
                // and distance.
                var pasos = zona.Dentro(x, y) ? desde[y * zona.Ancho + x] : int.MaxValue;
                // Band example: entrance level 10 accepts creature levels 7 to 15. At level 12
                // within 30 steps, Δ +2 breaks the arrival rule. At level 14 within 30 steps, Δ +4
                // fires both 473 and 476.
                if (delta is < DeltaNivelMinimo or > DeltaNivelMaximo)
                    hallazgos.Add(new HallazgoCoherencia(NivelFueraDeBanda, zona.Id, clave,
                        $"'{aparicion.CriaturaId}' en ({x},{y}) es de nivel {criatura.Nivel} en una zona de entrada {zona.NivelEntrada} (Δ {delta:+0;-0;0}); la banda es [{DeltaNivelMinimo:+0;-0;0}, {DeltaNivelMaximo:+0;-0;0}]."));
                if (pasos <= PasosJuntoALlegada && delta > DeltaMaximoJuntoALlegada)
                    hallazgos.Add(new HallazgoCoherencia(NivelAltoJuntoALlegada, zona.Id, clave,
                        $"'{aparicion.CriaturaId}' (Δ {delta:+0;-0;0}) está a {Pasos(pasos)} de una llegada; a {PasosJuntoALlegada} o menos, Δ no pasa de {DeltaMaximoJuntoALlegada:+0;-0;0}."));
                if (delta >= DeltaDuro && pasos < PasosMinimosDuro)
                    hallazgos.Add(new HallazgoCoherencia(NivelDuroCerca, zona.Id, clave,
                        $"'{aparicion.CriaturaId}' (Δ {delta:+0;-0;0}) está a {Pasos(pasos)} de una llegada; con Δ {DeltaDuro:+0} o más hacen falta {PasosMinimosDuro}."));
            }
        }
    }

    // R7 sobre la casilla en la que está el jefe, con el nivel de su encuentro.
    private static void ComprobarJefe(ZonaParaCoherencia zona, IReadOnlyList<(int, int)> llegadas, IReadOnlyDictionary<string, int>? niveles, List<HallazgoCoherencia> hallazgos)
    {
        // Without a level for the encounter, nothing at all is checked for the boss, not even its
        // distance. The boss never gets the in-sight check.
        if (zona.Jefe is not { } jefe || niveles == null || !niveles.TryGetValue(jefe.EncuentroId, out var nivel))
            return;
        var llegadasYEntrada = llegadas.Concat(new[] { zona.Entrada }).ToArray();
        var origenes = llegadasYEntrada.Concat(zona.Enlaces.Select(e => (e.DesdeX, e.DesdeY))).ToArray();
        var clave = $"{jefe.EncuentroId}@{jefe.X},{jefe.Y}";
        var cerca = origenes.MinBy(p => Math.Max(Math.Abs(p.Item1 - jefe.X), Math.Abs(p.Item2 - jefe.Y)));
        var distancia = Math.Max(Math.Abs(cerca.Item1 - jefe.X), Math.Abs(cerca.Item2 - jefe.Y));
        if (distancia < DistanciaMinimaSpawn)
            hallazgos.Add(new HallazgoCoherencia(SpawnJuntoAPaso, zona.Id, clave,
                $"el jefe '{jefe.EncuentroId}' en ({jefe.X},{jefe.Y}) está a {Casillas(distancia)} de ({cerca.Item1},{cerca.Item2}); el mínimo es {DistanciaMinimaSpawn}."));

        var delta = nivel - zona.NivelEntrada;
        var desde = PasosDesde(zona, llegadasYEntrada);
        var pasos = zona.Dentro(jefe.X, jefe.Y) ? desde[jefe.Y * zona.Ancho + jefe.X] : int.MaxValue;
        if (delta is < DeltaNivelMinimo or > DeltaNivelMaximo)
            hallazgos.Add(new HallazgoCoherencia(NivelFueraDeBanda, zona.Id, clave,
                $"el jefe '{jefe.EncuentroId}' es de nivel {nivel} en una zona de entrada {zona.NivelEntrada} (Δ {delta:+0;-0;0}); la banda es [{DeltaNivelMinimo:+0;-0;0}, {DeltaNivelMaximo:+0;-0;0}]."));
        if (pasos <= PasosJuntoALlegada && delta > DeltaMaximoJuntoALlegada)
            hallazgos.Add(new HallazgoCoherencia(NivelAltoJuntoALlegada, zona.Id, clave,
                $"el jefe '{jefe.EncuentroId}' (Δ {delta:+0;-0;0}) está a {Pasos(pasos)} de una llegada; a {PasosJuntoALlegada} o menos, Δ no pasa de {DeltaMaximoJuntoALlegada:+0;-0;0}."));
        if (delta >= DeltaDuro && pasos < PasosMinimosDuro)
            hallazgos.Add(new HallazgoCoherencia(NivelDuroCerca, zona.Id, clave,
                $"el jefe '{jefe.EncuentroId}' (Δ {delta:+0;-0;0}) está a {Pasos(pasos)} de una llegada; con Δ {DeltaDuro:+0} o más hacen falta {PasosMinimosDuro}."));
    }

    // Número de pasos, con el plural que toca.
    private static string Pasos(int n) => n == 1 ? "1 paso" : $"{n} pasos";

    // Número de casillas, con el plural que toca.
    private static string Casillas(int n) => n == 1 ? "1 casilla" : $"{n} casillas";

    /// <summary>
    /// Pasos mínimos desde los orígenes hasta cada casilla, con la misma
    /// regla de movimiento con la que anda el jugador.
    /// </summary>
    public static int[] PasosDesde(ZonaParaCoherencia zona, IEnumerable<(int, int)> origenes)
    {
        // origenes is enumerated once and must not be null.
        ArgumentNullException.ThrowIfNull(zona);
        var desde = new int[zona.Ancho * zona.Alto];
        Array.Fill(desde, int.MaxValue);
        var cola = new Queue<(int, int)>();
        foreach (var (ox, oy) in origenes)
            if (zona.Transitable(ox, oy) && desde[oy * zona.Ancho + ox] != 0)
            {
                desde[oy * zona.Ancho + ox] = 0;
                cola.Enqueue((ox, oy));
            }

        while (cola.TryDequeue(out var casilla))
        {
            var pos = new Posicion(casilla.Item1, casilla.Item2, zona.Piso);
            var desdeAqui = desde[casilla.Item2 * zona.Ancho + casilla.Item1] + 1;
            foreach (var dir in Direcciones.Todas)
                if (ReglasMovimiento.Comprobar(zona.Colision, pos, dir, null) == ReglasMovimiento.Resultado.Permitido)
                {
                    var siguiente = pos.Desplazar(dir);
                    // The index assumes ReglasMovimiento only permits moves that land inside the
                    // zone.
                    var indice = siguiente.Y * zona.Ancho + siguiente.X;
                    // Moves cost one step and the queue is taken in order, so each tile gets its
                    // shortest count the first time it is lowered.
                    if (desde[indice] > desdeAqui)
                    {
                        desde[indice] = desdeAqui;
                        cola.Enqueue((siguiente.X, siguiente.Y));
                    }
                }
        }
        return desde;
    }
}

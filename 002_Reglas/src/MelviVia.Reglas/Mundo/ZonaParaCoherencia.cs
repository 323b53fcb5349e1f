namespace MelviVia.Reglas.Mundo;

using System.Text.Json;

/// <summary>Zona con su colisión y sus capas leídas de su JSON, para el validador de coherencia. No juega: solo se lee y se mira.</summary>
public sealed partial class ZonaParaCoherencia
{
    /// <summary>Enlaces de la zona, con los campos justos para la coherencia.</summary>
    public IReadOnlyList<EnlaceCoherencia> Enlaces { get; init; } = Array.Empty<EnlaceCoherencia>();
    /// <summary>Cada aparición de la zona, con sus puntos y su radio de territorio.</summary>
    public IReadOnlyList<AparicionCoherencia> Apariciones { get; init; } = Array.Empty<AparicionCoherencia>();
    /// <summary>Cada puerta exterior (casa o patio) colocada en la zona: su casilla, nada más.</summary>
    public IReadOnlyList<(int X, int Y)> PuertasVivienda { get; init; } = Array.Empty<(int, int)>();

    /// <summary>Tipo de zona; "region" si el JSON no lo dice.</summary>
    public string Tipo { get; init; } = "region";

    public required string Id { get; init; }
    public required sbyte Piso { get; init; }
    public required int NivelEntrada { get; init; }
    public required MapaZona Colision { get; init; }
    public required (int X, int Y) Entrada { get; init; }
    public UbicacionZona Ubicacion { get; init; }

    public int Ancho => Colision.Ancho;
    public int Alto => Colision.Alto;

    /// <summary>El material de cada casilla, por filas: índice = <c>y * Ancho + x</c>, igual que <see cref="MapaZona"/>. <c>null</c> en las casillas donde ningún tramo de terreno llega.</summary>
    public IReadOnlyList<string?> Terreno { get; init; } = Array.Empty<string?>();

    /// <summary>Para cada casilla, si su pieza de terreno es de transición. Mismo índice que <see cref="Terreno"/>.</summary>
    public IReadOnlyList<bool> TerrenoDeTransicion { get; init; } = Array.Empty<bool>();

    /// <summary>Para cada casilla, si la cubre alguna pieza colocada. Mismo índice que <see cref="Terreno"/>.</summary>
    public IReadOnlyList<bool> Cubiertas { get; init; } = Array.Empty<bool>();

    /// <summary>Los muros del plano visual compilado, con su casilla. Vacío si no hay capas o no hay catálogo.</summary>
    public IReadOnlyList<MuroEnCasilla> Muros { get; init; } = Array.Empty<MuroEnCasilla>();

    /// <summary>Las piezas colocadas en las capas de elementos, en orden de lectura.</summary>
    public IReadOnlyList<PiezaColocadaCoherencia> Piezas { get; init; } = Array.Empty<PiezaColocadaCoherencia>();

    public JefeCoherencia? Jefe { get; init; }

    public static ZonaParaCoherencia Leer(JsonElement raiz, CatalogoPiezasVisuales catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        var id = raiz.GetProperty("id").GetString()!;
        // The checked cast throws OverflowException when "piso" falls outside the sbyte range of
        // -128 to 127, so an out-of-range floor is never silently truncated.
        var piso = checked((sbyte)raiz.GetProperty("piso").GetInt32());
        string[] mapa = MapaAutor.Expandir(raiz.GetProperty("mapa"));
        var hayVisual = raiz.TryGetProperty("visual", out var visual);
        if (hayVisual)
        {
            // The collision is composed from the visual before MapaZona is built, so Ancho, Alto
            // and every per-tile array below follow the composed map.
            mapa = ComposicionColisionZona.Componer(mapa, visual, catalogo);
        }
        var colision = new MapaZona(id, piso, mapa, null);
        var ancho = colision.Ancho;
        var alto = colision.Alto;
        // All three arrays share the index y * ancho + x, as MapaZona does. A 20×10 zone has 200
        // entries, and tile (3, 2) sits at 43.
        var terreno = new string?[ancho * alto];
        var transicion = new bool[ancho * alto];
        var cubiertas = new bool[ancho * alto];
        IReadOnlyList<MuroEnCasilla> muros = Array.Empty<MuroEnCasilla>();
        var piezas = new List<PiezaColocadaCoherencia>();

        if (hayVisual && visual.TryGetProperty("capas", out var capas))
        {
            foreach (var capa in capas.EnumerateArray())
            {
                if (capa.GetProperty("tipo").GetString() == "terreno")
                {
                    PintarTerreno(capa, catalogo, terreno, transicion, ancho, alto);
                }
                else if (!capa.TryGetProperty("tejado", out _) && capa.TryGetProperty("elementos", out var elementos))
                {
                    foreach (var elemento in elementos.EnumerateArray())
                    {
                        var pieza = Cubrir(elemento, catalogo, cubiertas, ancho, alto);
                        // Cubrir can return null. Those elements are left out of Piezas, though
                        // they may already have marked tiles in the cover array.
                        if (pieza is not null)
                        {
                            piezas.Add(pieza);
                        }
                    }
                }
            }
            // This is a reference comparison against the shared empty catalog. A different empty
            // instance still goes on to compile the plan.
            if (!ReferenceEquals(catalogo, CatalogoPiezasVisuales.Vacio))
            {
                // Walls are only computed when the visual has "capas". Otherwise Muros stays
                // empty.
                muros = CoherenciaMuros.MurosDelPlano(CompiladorPlanoVisualZona.Compilar(visual, colision, catalogo, null, null, null), catalogo);
            }
        }

        return new ZonaParaCoherencia
        {
            Id = id,
            Piso = piso,
            NivelEntrada = raiz.GetProperty("nivelEntrada").GetInt32(),
            Tipo = raiz.TryGetProperty("tipo", out var tipo) ? tipo.GetString() ?? "region" : "region",
            Colision = colision,
            Entrada = Punto(raiz.GetProperty("entrada")),
            Ubicacion = UbicacionZona.Leer(raiz),
            Enlaces = raiz.TryGetProperty("enlaces", out var enlaces)
                ? enlaces.EnumerateArray().Select(e => new EnlaceCoherencia(
                    e.GetProperty("desde").GetProperty("x").GetInt32(),
                    e.GetProperty("desde").GetProperty("y").GetInt32(),
                    e.GetProperty("zonaDestino").GetString(),
                    e.GetProperty("hasta").GetProperty("x").GetInt32(),
                    e.GetProperty("hasta").GetProperty("y").GetInt32(),
                    e.TryGetProperty("barco", out var barco) && barco.GetBoolean(),
                    e.TryGetProperty("modo", out var modo)
                        ? modo.GetString() switch
                        {
                            "usar" => ModoEnlace.Usar,
                            "caer" => ModoEnlace.Caer,
                            _ => ModoEnlace.Pisar,
                        }
                        : ModoEnlace.Pisar)).ToArray()
                : Array.Empty<EnlaceCoherencia>(),
            Apariciones = raiz.TryGetProperty("apariciones", out var apariciones)
                ? apariciones.EnumerateArray().Select(a =>
                {
                    var puntos = a.TryGetProperty("puntos", out var lista)
                        ? lista.EnumerateArray().Select(Punto).ToArray()
                        : Array.Empty<(int X, int Y)>();
                    // When "radioTerritorio" is missing, the territory radius is 6.
                    var radio = a.TryGetProperty("radioTerritorio", out var r) ? r.GetInt32() : 6;
                    return new AparicionCoherencia(a.GetProperty("criaturaId").GetString(), puntos, radio);
                }).ToArray()
                : Array.Empty<AparicionCoherencia>(),
            PuertasVivienda = raiz.TryGetProperty("puertasVivienda", out var puertas)
                ? puertas.EnumerateArray().Select(p => Punto(p.GetProperty("desde"))).ToArray()
                : Array.Empty<(int, int)>(),
            Terreno = Array.AsReadOnly(terreno),
            TerrenoDeTransicion = Array.AsReadOnly(transicion),
            Cubiertas = Array.AsReadOnly(cubiertas),
            Muros = muros,
            Piezas = piezas,
            Jefe = raiz.TryGetProperty("jefeDeMundo", out var jefe)
                ? new JefeCoherencia(
                    jefe.GetProperty("encuentroId").GetString(),
                    jefe.GetProperty("aparicion").GetProperty("x").GetInt32(),
                    jefe.GetProperty("aparicion").GetProperty("y").GetInt32())
                : null,
        };
    }

    /// <summary>
    /// The check always uses this zone's own floor.
    /// </summary>
    public bool Transitable(int x, int y) => Colision.EsTransitable(new Posicion(x, y, Piso));

    public bool Dentro(int x, int y) => x >= 0 && y >= 0 && x < Ancho && y < Alto;

    public string? MaterialEn(int x, int y)
    {
        if (!Dentro(x, y))
        {
            return null;
        }
        // An empty Terreno means the zone was not filled from Leer, so every tile reads as having
        // no material.
        return Terreno.Count != 0 ? Terreno[y * Ancho + x] : null;
    }

    /// <summary>
    /// Without cover data, every tile counts as uncovered.
    /// </summary>
    public bool Cubierta(int x, int y) => Dentro(x, y) && Cubiertas.Count != 0 && Cubiertas[y * Ancho + x];

    /// <summary>Lee <c>x</c> e <c>y</c> de un punto del JSON.</summary>
    private static (int X, int Y) Punto(JsonElement punto) =>
        (punto.GetProperty("x").GetInt32(), punto.GetProperty("y").GetInt32());

    /// <summary>Pinta los tramos de una capa de terreno: cada casilla recibe el material de su pieza de la paleta y si es de transición. Los tramos fuera de la zona se saltan.</summary>
    private static void PintarTerreno(JsonElement capa, CatalogoPiezasVisuales catalogo, string?[] terreno, bool[] transicion, int ancho, int alto)
    {
        var paleta = capa.GetProperty("paleta").EnumerateArray()
            .Select(p => PiezaDe(p.GetProperty("pieza").GetString(), catalogo)).ToArray();
        var material = paleta.Select(p => p.Material).ToArray();
        var transicionDePaleta = paleta.Select(p => p.Transicion).ToArray();

        foreach (var t in capa.GetProperty("tramos").EnumerateArray())
        {
            var (indice, x, y) = (t[0].GetInt32(), t[1].GetInt32(), t[2].GetInt32());
            // A span of three numbers paints a single tile, and a fourth number gives the run
            // length. For example, [2, 5, 3, 4] paints palette entry 2 on x = 5 to 8 of row 3. A
            // run length of zero or less paints nothing.
            var cuantos = t.GetArrayLength() == 4 ? t[3].GetInt32() : 1;
            // A bad palette index or a row outside the zone drops the whole span.
            if (indice < 0 || indice >= material.Length || y < 0 || y >= alto)
            {
                continue;
            }
            for (var i = 0; i < cuantos; i++)
            {
                // Only the columns that fall outside the zone are dropped, so a span crossing an
                // edge is clipped rather than discarded.
                if (x + i < 0 || x + i >= ancho) continue;
                // Later spans and later terrain layers overwrite earlier ones on the same tile.
                terreno[y * ancho + x + i] = material[indice];
                transicion[y * ancho + x + i] = transicionDePaleta[indice];
            }
        }
    }
}

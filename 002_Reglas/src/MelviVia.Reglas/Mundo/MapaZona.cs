namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Mapa de una zona en un piso, repartido en chunks.
/// </summary>
/// <remarks>
/// El plano se guarda una sola vez como texto aplanado: la consulta de una casilla es un
/// acceso a posicion.
/// </remarks>
public sealed class MapaZona
{
    /// <summary>
    /// Lado maximo de un mapa: 2048 x 2048 casillas.
    /// </summary>
    public const int LadoMaximo = 2048;

    /// <summary>
    /// Tamaño maximo de un fichero de mapa: 32 megaoctetos.
    /// </summary>
    public const int MaximoBytesFichero = 32 * 1024 * 1024;

    // Casillas maximas de un plano que se envia entero en un mensaje.
    public const int MaximoCasillasEnUnMensaje = 4096;

    /// <summary>
    /// ¿Cabe un plano de estas proporciones en un mensaje de texto?
    /// </summary>
    public static bool CabeEnUnMensaje(int ancho, int alto) => (long)ancho * alto <= MaximoCasillasEnUnMensaje;

    /// <summary>
    /// After Terreno every cell is one of these three. Adornments below map onto them.
    /// </summary>
    public const char Suelo = '.';
    public const char Bloqueado = '#';
    public const char Agua = '~';

    // Adornos visuales permitidos en el mapa. Solo afectan al color al pintar:
    // Terreno los normaliza al terreno sobre el que están (.#~), así que son
    // invisibles para la lógica de movimiento.
    public const char Arbol = 'A';
    public const char Matorral = 'm';
    public const char RocaSuelta = 'r';
    public const char Flores = 'f';
    public const char Camino = 'c';
    public const char Antorcha = 't';
    public const char Barril = 'b';

    private readonly Dictionary<CoordenadaChunk, ChunkMapa> _chunks;
    private readonly char[] _casillas;
    private PlanoVisualZona? _visual;

    // Las antorchas de cada chunk, en su orden por filas.
    private readonly Dictionary<CoordenadaChunk, (int X, int Y)[]> _antorchasPorChunk = [];

    /// <summary>
    /// Normaliza un caracter de mapa a terreno transitable/bloqueado.
    /// Los adornos se comportan exactamente como el terreno sobre el que están.
    /// </summary>
    public static char Terreno(char c) => c switch
    {
        Arbol or Barril or Antorcha => Bloqueado,
        Camino or Flores or Matorral or RocaSuelta => Suelo,
        _ => c
    };

    /// <summary>
    /// Todas las antorchas del mapa ordenadas por fila y luego por columna. Se calcula a partir
    /// de las antorchas de cada chunk y se guarda hasta que estas cambian.
    /// </summary>
    public IReadOnlyList<(int X, int Y)> Antorchas =>
        _antorchas ??= Array.AsReadOnly(_antorchasPorChunk.Values.SelectMany(p => p).OrderBy(p => p.Y).ThenBy(p => p.X).ToArray());

    private IReadOnlyList<(int X, int Y)>? _antorchas;

    // El plano visual de cada chunk cargado; solo existe en un mapa progresivo.
    private readonly Dictionary<CoordenadaChunk, PlanoVisualZona>? _planosPorChunk;

    /// <summary>
    /// El plano visual que corresponde al chunk indicado. Un mapa completo tiene un solo
    /// plano para todo: a un chunk cargado con los trozos se le pinta el suyo, y uno sin
    /// plano propio se pinta vacio del todo.
    /// </summary>
    public PlanoVisualZona PlanoDelChunk(CoordenadaChunk chunk) =>
        _planosPorChunk is null ? Visual : _planosPorChunk.GetValueOrDefault(chunk, PlanoVisualZona.Vacio);

    /// <summary>
    /// Identificador estable del mapa, independiente del fichero. Los chunks guardan
    /// este id.
    /// </summary>
    public string Id { get; }

    public int Ancho { get; }
    public int Alto { get; }
    public sbyte Piso { get; }

    /// <summary>
    /// La capa visual del mapa. Sin plano propio es la vacia; en un mapa progresivo es la
    /// union de los planos de los chunks cargados.
    /// </summary>
    public PlanoVisualZona Visual
    {
        // Recomputed as the union of loaded plans whenever AplicarChunk or OlvidarChunk clears it.
        // Non-progressive maps always set it when constructed.
        get => _visual ??= PlanoVisualZona.Unir(_planosPorChunk!.Values);
        private set => _visual = value;
    }

    /// <summary>
    /// Todos los chunks del mapa. Son la unidad natural de consulta y de envio.
    /// </summary>
    public IReadOnlyCollection<ChunkMapa> Chunks => [.. _chunks.Values];

    /// <summary>
    /// Referencias entre chunks del mapa.
    /// </summary>
    public IReadOnlyList<ReferenciaChunkMapa> ReferenciasChunks { get; }

    /// <summary>
    /// Coordenadas de los chunks que hay en memoria ahora mismo, por piso y fila. En un mapa
    /// suelto es la malla entera; en uno progresivo solo lo que se ha cargado.
    /// </summary>
    public IReadOnlyList<CoordenadaChunk> CoordenadasChunksCargados =>
        _coordenadasCargadas ??= Array.AsReadOnly((_planosPorChunk is null ? _chunks.Keys.AsEnumerable() : _planosPorChunk.Keys.AsEnumerable())
            .OrderBy(c => c.Piso).ThenBy(c => c.Y).ThenBy(c => c.X).ToArray());

    private IReadOnlyList<CoordenadaChunk>? _coordenadasCargadas;

    public bool ChunkCargado(CoordenadaChunk coordenada) =>
        _planosPorChunk is null ? _chunks.ContainsKey(coordenada) : _planosPorChunk.ContainsKey(coordenada);

    public bool EsProgresivo => _planosPorChunk is not null;

    public MapaZona(string id, sbyte piso, IReadOnlyList<string> filas, PlanoVisualZona? visual = null)
        : this(id, piso, filas, visual, null, null) { }

    /// <param name="contenidoAdicionalPorChunk">
    /// Contenido extra por chunk, por su coordenada; se entrega al chunk al construirlo.
    /// </param>
    public MapaZona(
        string id,
        sbyte piso,
        IReadOnlyList<string> filas,
        PlanoVisualZona? visual,
        IReadOnlyDictionary<CoordenadaChunk, IReadOnlyList<string>>? contenidoAdicionalPorChunk,
        IReadOnlyList<ReferenciaChunkMapa>? referenciasChunks)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(filas);

        if (filas.Count == 0) throw new ArgumentException("El mapa no tiene filas.", nameof(filas));

        Id = id;
        Piso = piso;
        Alto = filas.Count;
        // Width comes from the first row, and every row is held to it below.
        Ancho = filas[0].Length;

        if (Ancho == 0) throw new ArgumentException("Las filas del mapa estan vacias.", nameof(filas));

        // Cada dimension por separado.
        if (Alto > LadoMaximo) throw new ArgumentException(
            $"El mapa mide {Alto} filas y el maximo es {LadoMaximo}.", nameof(filas));
        if (Ancho > LadoMaximo) throw new ArgumentException(
            $"El mapa mide {Ancho} columnas y el maximo es {LadoMaximo}.", nameof(filas));

        // Filas irregulares y caracteres desconocidos se rechazan antes del repartido.
        for (var y = 0; y < Alto; y++)
        {
            if (filas[y].Length != Ancho) throw new ArgumentException(
                $"La fila {y} mide {filas[y].Length} y se esperaban {Ancho}. Un mapa irregular esconde errores de edicion.",
                nameof(filas));

            for (var x = 0; x < Ancho; x++)
            {
                var c = filas[y][x];

                // The check runs after normalizing, so adornments pass and any other character is
                // rejected.
                if (Terreno(c) is not (Bloqueado or Suelo or Agua))
                    throw new ArgumentException($"Caracter '{c}' desconocido en ({x},{y}).", nameof(filas));
            }
        }

        // Repartido en chunks de tamaño fijo, con el borde recortado al mapa. Los
        // chunks del borde salen más pequeños en vez de inventar columnas fuera
        // del mapa: así nada puede mirar lo que el mapa no tiene.
        var chunks = new Dictionary<CoordenadaChunk, ChunkMapa>();

        // A 70-wide map gives chunk origins 0, 32 and 64, and the last chunk is 6 columns wide.
        for (var origenY = 0; origenY < Alto; origenY += ChunkMapa.Lado)
            for (var origenX = 0; origenX < Ancho; origenX += ChunkMapa.Lado)
            {
                var coordenada = new CoordenadaChunk(origenX / ChunkMapa.Lado, origenY / ChunkMapa.Lado, piso);
                var anchoChunk = Math.Min(ChunkMapa.Lado, Ancho - origenX);
                var altoChunk = Math.Min(ChunkMapa.Lado, Alto - origenY);

                var filasChunk = Enumerable.Range(origenY, altoChunk)
                    .Select(y => filas[y].Substring(origenX, anchoChunk))
                    .ToArray();

                IReadOnlyList<string>? extraChunk = null;
                // A coordinate with no entry leaves extraChunk null, and the chunk hashes with no
                // extra content.
                contenidoAdicionalPorChunk?.TryGetValue(coordenada, out extraChunk);
                chunks.Add(coordenada, new ChunkMapa(id, coordenada, filasChunk, ChunkMapa.VersionInicial, ChunkMapa.VersionEsquemaActual, extraChunk));
            }

        _chunks = chunks;

        // Una sola copia del plano, aplanada: la consulta por casilla indexa este array.
        _casillas = new char[Ancho * Alto];

        // Raw characters, adornments included, are stored. CasillaEn normalizes on read and
        // AdornoEn does not.
        for (var y = 0; y < Alto; y++)
            filas[y].CopyTo(0, _casillas, y * Ancho, Ancho);

        // Las antorchas de cada chunk, en orden por filas, calculadas una sola vez.
        foreach (var coord in chunks.Keys)
            IndexarAntorchas(coord);

        ReferenciasChunks = Array.AsReadOnly((referenciasChunks ?? Array.Empty<ReferenciaChunkMapa>()).ToArray());

        // Se valida sobre los descriptores ya construidos.
        var errores = ValidadorChunksMapa.Validar(
            id, Ancho, Alto, piso,
            chunks.Values.Select(c => c.Descriptor),
            ReferenciasChunks);

        if (errores.Count > 0)
            throw new ArgumentException(string.Join(" | ", errores), nameof(filas));

        // The plan is validated against this map before it is kept. An invalid plan throws and the
        // map is never returned.
        var vis = visual ?? PlanoVisualZona.Vacio;
        vis.ValidarEnMapa(this);
        Visual = vis;
    }

    /// <summary>
    /// El mismo mapa con otro plano visual. Comparte las casillas y los chunks
    /// (registros inmutables) y nunca muta al mapa original.
    /// </summary>
    public MapaZona ConVisual(PlanoVisualZona visual)
    {
        ArgumentNullException.ThrowIfNull(visual);
        // Las casillas de un progresivo no son sitio estable donde anclar un plano suelto.
        if (_planosPorChunk is not null)
            throw new InvalidOperationException("Un mapa progresivo no comparte sus casillas.");

        return new MapaZona(this, visual);
    }

    /// <summary>
    /// The copy shares the arrays of origen and leaves _planosPorChunk null, so it is never
    /// progressive. The cached lists are rebuilt lazily.
    /// </summary>
    private MapaZona(MapaZona origen, PlanoVisualZona visual)
    {
        Id = origen.Id;
        Piso = origen.Piso;
        Ancho = origen.Ancho;
        Alto = origen.Alto;
        _chunks = origen._chunks;
        _casillas = origen._casillas;
        _antorchasPorChunk = origen._antorchasPorChunk;
        ReferenciasChunks = origen.ReferenciasChunks;

        visual.ValidarEnMapa(this);
        Visual = visual;
    }

    public bool Contiene(Posicion p) =>
        p.Piso == Piso && p.X >= 0 && p.Y >= 0 && p.X < Ancho && p.Y < Alto;

    /// <summary>
    /// A position off this map or floor is never walkable.
    /// </summary>
    public bool EsTransitable(Posicion p) =>
        Contiene(p) && Terreno(_casillas[p.Y * Ancho + p.X]) == Suelo;

    /// <summary>
    /// La casilla ya normalizada a terreno (adornos convertidos al bloqueado/suelo
    /// sobre el que están): la ve la lógica, no el render.
    /// </summary>
    public char CasillaEn(Posicion p) => Contiene(p) ? Terreno(_casillas[p.Y * Ancho + p.X]) : Bloqueado;

    /// <summary>
    /// El carácter crudo, con sus adornos. Para pintar y para anunciar.
    /// </summary>
    public char AdornoEn(Posicion p) => Contiene(p) ? _casillas[p.Y * Ancho + p.X] : Bloqueado;

    /// <summary>
    /// Devuelve el chunk que cubre la posición dada. Es la operación que usaría un
    /// mapa demasiado grande para caber entero en una entrega.
    /// </summary>
    public ChunkMapa ObtenerChunk(Posicion posicion)
    {
        if (!Contiene(posicion))
            throw new ArgumentOutOfRangeException(nameof(posicion), posicion, $"La posicion no pertenece al mapa '{Id}'.");

        // In a progressive map, a position whose chunk is not loaded throws KeyNotFoundException
        // from the dictionary.
        return _chunks[CoordenadaChunk.Desde(posicion)];
    }

    public bool TryObtenerChunk(CoordenadaChunk coordenada, out ChunkMapa? chunk) =>
        _chunks.TryGetValue(coordenada, out chunk);

    // Sin chunks hasta que lleguen: mientras tanto cada casilla es el bloqueado y no hay plano visual.
    private MapaZona(string id, sbyte piso, int ancho, int alto)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        if (ancho < 1 || ancho > LadoMaximo)
            throw new ArgumentOutOfRangeException(nameof(ancho), ancho, $"El ancho del mapa debe estar entre 1 y {LadoMaximo}.");
        if (alto < 1 || alto > LadoMaximo)
            throw new ArgumentOutOfRangeException(nameof(alto), alto, $"El alto del mapa debe estar entre 1 y {LadoMaximo}.");

        Id = id;
        Piso = piso;
        Ancho = ancho;
        Alto = alto;
        // Every cell starts blocked until its chunk arrives.
        _casillas = new char[ancho * alto];
        Array.Fill(_casillas, Bloqueado);
        _chunks = [];
        // A non-null _planosPorChunk is what marks the map progressive.
        _planosPorChunk = [];
        ReferenciasChunks = Array.AsReadOnly(Array.Empty<ReferenciaChunkMapa>());
        Visual = PlanoVisualZona.Vacio;
    }

    /// <summary>
    /// Mapa en blanco que se rellena trozo a trozo con <see cref="AplicarChunk"/>.
    /// Lo casillas que aun no han llegado estan bloqueadas: la lógica jamas ve un
    /// suelo inventado en el hueco.
    /// </summary>
    public static MapaZona Progresivo(string id, sbyte piso, int ancho, int alto) =>
        new(id, piso, ancho, alto);

    /// <summary>
    /// Pinta un trozo en su sitio. <paramref name="filas"/> son las casillas del trozo a
    /// partir de su origen; el trozo tiene que caber dentro del mapa.
    /// </summary>
    public void AplicarChunk(CoordenadaChunk coordenada, IReadOnlyList<string> filas, PlanoVisualZona plano)
    {
        // Everything is checked before anything is written, so a rejected piece leaves the map as
        // it was.
        ExigirTrozoAplicable(coordenada, filas, plano);

        var planosCargados = _planosPorChunk!;
        // Only the rows and lengths given are written. Cells the piece does not cover keep what
        // they had.
        EscribirFilas(coordenada, filas);
        // Rebuilt from the map array and cropped to the border. The version is always
        // VersionInicial, so the same cells give the same hash.
        _chunks[coordenada] = ConstruirChunkDesdeCasillas(coordenada);
        // La lista de coordenadas cargadas solo se invalida si el trozo es nuevo.
        if (!planosCargados.ContainsKey(coordenada)) _coordenadasCargadas = null;
        planosCargados[coordenada] = plano;

        IndexarAntorchas(coordenada);
        // The union of plans is rebuilt on the next Visual read.
        _visual = null;
    }

    /// <summary>
    /// Olvida un trozo: el hueco se vacia y sus antorchas dejan de estar.
    /// </summary>
    public void OlvidarChunk(CoordenadaChunk coordenada)
    {
        var planosCargados = _planosPorChunk ?? throw new InvalidOperationException("Solo un mapa progresivo olvida trozos sueltos.");

        // A coordinate not loaded is a no-op.
        if (!planosCargados.Remove(coordenada)) return;

        _chunks.Remove(coordenada);
        _coordenadasCargadas = null;

        var origenX = coordenada.OrigenX;
        var origenY = coordenada.OrigenY;

        // The chunk area is reset to blocked, clipped to the map border.
        for (var y = origenY; y < Math.Min(origenY + ChunkMapa.Lado, Alto); y++)
            for (var x = origenX; x < Math.Min(origenX + ChunkMapa.Lado, Ancho); x++)
                _casillas[(y * Ancho) + x] = Bloqueado;

        if (_antorchasPorChunk.Remove(coordenada)) _antorchas = null;

        _visual = null;
    }

    // El chunk con las casillas que tiene ahora el mapa, recortado al borde.
    private ChunkMapa ConstruirChunkDesdeCasillas(CoordenadaChunk coordenada)
    {
        // A chunk at origin 64 of a 70-wide map is 6 columns wide.
        var anchoChunk = Math.Min(ChunkMapa.Lado, Ancho - coordenada.OrigenX);
        var altoChunk = Math.Min(ChunkMapa.Lado, Alto - coordenada.OrigenY);

        var filasChunk = Enumerable.Range(coordenada.OrigenY, altoChunk)
            .Select(y => new string(_casillas, (y * Ancho) + coordenada.OrigenX, anchoChunk))
            .ToArray();

        return new ChunkMapa(Id, coordenada, filasChunk, ChunkMapa.VersionInicial, ChunkMapa.VersionEsquemaActual, null);
    }

    // Las antorchas del chunk en orden por filas, con su posicion dentro del mapa.
    private void IndexarAntorchas(CoordenadaChunk coordenada)
    {
        var donde = new List<(int, int)>();

        // This compares raw characters, since torches are adornments that Terreno would turn into
        // Bloqueado.
        for (var py = coordenada.OrigenY; py < Math.Min(coordenada.OrigenY + ChunkMapa.Lado, Alto); py++)
            for (var px = coordenada.OrigenX; px < Math.Min(coordenada.OrigenX + ChunkMapa.Lado, Ancho); px++)
                if (_casillas[(py * Ancho) + px] == Antorcha) donde.Add((px, py));

        // Si las antorchas del chunk no cambiaron, la lista guardada sigue valiendo.
        if (_antorchasPorChunk.TryGetValue(coordenada, out var antes) && donde.SequenceEqual(antes)) return;

        // Chunks without torches keep no entry, so forgetting one leaves the cache alone.
        if (donde.Count == 0)
        {
            if (_antorchasPorChunk.Remove(coordenada)) _antorchas = null;
        }
        else
        {
            _antorchasPorChunk[coordenada] = donde.ToArray();
            _antorchas = null;
        }
    }

    // Valida el trozo y que el plano pertenezca al chunk.
    public void ExigirTrozoAplicable(CoordenadaChunk coordenada, IReadOnlyList<string> filas, PlanoVisualZona plano)
    {
        ArgumentNullException.ThrowIfNull(plano);
        ExigirTrozoAplicable(coordenada, filas);
        plano.ValidarPropiedadDeChunk(coordenada, Ancho, Alto);
    }

    public void ExigirTrozoAplicable(CoordenadaChunk coordenada, IReadOnlyList<string> filas)
    {
        ArgumentNullException.ThrowIfNull(filas);

        if (_planosPorChunk is null)
            throw new InvalidOperationException("Solo un mapa progresivo recibe trozos sueltos.");

        if (coordenada.Piso != Piso)
            throw new ArgumentException($"El trozo es del piso {coordenada.Piso} y el mapa del {Piso}.", nameof(coordenada));

        var origenX = coordenada.OrigenX;
        var origenY = coordenada.OrigenY;

        // The origin must lie inside the map, so negative chunk coordinates are rejected.
        if (origenX < 0 || origenY < 0 || origenX >= Ancho || origenY >= Alto)
            throw new ArgumentOutOfRangeException(nameof(coordenada), coordenada, $"El trozo cae fuera del mapa '{Id}'.");

        // An empty list passes and writes nothing. Rows may be shorter than the chunk; only
        // overflow past the map is rejected.
        for (var y = 0; y < filas.Count; y++)
        {
            if (origenY + y >= Alto)
                throw new ArgumentException($"El trozo {coordenada} desborda el alto del mapa '{Id}'.", nameof(filas));

            var fila = filas[y];

            if (origenX + fila.Length > Ancho)
                throw new ArgumentException($"El trozo {coordenada} desborda el ancho del mapa '{Id}'.", nameof(filas));

            foreach (var c in fila)
                if (Terreno(c) is not (Bloqueado or Suelo or Agua))
                    throw new ArgumentException($"Caracter '{c}' desconocido en el trozo {coordenada}.", nameof(filas));
        }
    }

    private void EscribirFilas(CoordenadaChunk coordenada, IReadOnlyList<string> filas)
    {
        var origenX = coordenada.OrigenX;
        var origenY = coordenada.OrigenY;

        for (var y = 0; y < filas.Count; y++)
        {
            var fila = filas[y];
            // Row y of the piece lands at global row origenY + y, from column origenX.
            fila.CopyTo(0, _casillas, ((origenY + y) * Ancho) + origenX, fila.Length);
        }
    }
}

public sealed record ResumenParidadTile(string Sha256, int Celdas, int Chunks);

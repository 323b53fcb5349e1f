using System.Collections.Frozen;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Estado visual inmutable del fotograma ya resuelto. Combina rejilla,
/// plano, snapshot y vecindad para ver todos los lugares con la misma
/// versión del mundo.
/// </summary>
public sealed class EstadoFotogramaMundo
{
    // FrozenSet/FrozenDictionary son el contrato de "no mutable tras
    // construir": los contratos de dibujo devuelven tipos del BCL pero,
    // internamente, son estructuras optimizadas para lookup rápido.
    private readonly FrozenSet<(int X, int Y)> _terrenoConsumido;
    /// <summary>
    /// This is a mutable dictionary, but it is never exposed. It is only read through ActorDe.
    /// </summary>
    private readonly FrozenSet<int> _indicesPropsConsumidos;
    private readonly Dictionary<long, ActorFotograma> _actoresPorId;

    /// <param name="terrenoConsumido">
    /// Tiles del plano que el instante sustituye por colores de
    /// gameplay: huele a sangre, tile amarillo de spawn, resplandor de
    /// antorcha o aldaba encendida.
    /// </param>
    /// <param name="indicesPropsConsumidos">
    /// Props del plano que por la misma razón se omiten del dibujo
    /// genérico de props.
    /// </param>
    /// <param name="actores">
    /// Actores visibles. Si llegara repetido un Id, se conserva un solo
    /// actor y gana la copia propia del cliente.
    /// </param>
    /// <param name="objetosSuelo">
    /// Items o huesos visibles en el suelo.
    /// </param>
    /// <param name="estadosCombate">
    /// Telegrafías, daños y canalizaciones activos: el dibujo pregunta
    /// a este estado, no al flanco de eventos entre fotogramas
    /// previos.
    /// </param>
    /// <param name="antorchas">
    /// Antorchas actualmente encendidas y visibles.
    /// </param>
    /// <param name="telegrafias">
    /// Manchas rojas de ataque instantáneo telegrafiado.
    /// </param>
    /// <param name="danos">
    /// Rastros de daño: textos, reflejos, electricidad y bloqueo de
    /// energía.
    /// </param>
    /// <param name="canalizaciones">
    /// Pilones de restauración con arco y fracción de carga.
    /// </param>
    /// <param name="burbujas">
    /// Burbuja de chat sobre su actor en el instante capturado.
    /// </param>
    public EstadoFotogramaMundo(
        ulong fotograma,
        ulong ahoraMs,
        PuntoCamara origen,
        RejillaVisibleMundo rejilla,
        PlanoVisualZona plano,
        VecindadTerrenoZona vecindad,
        RegionCasillas cubierta,
        IReadOnlySet<(int X, int Y)>? terrenoConsumido = null,
        IReadOnlySet<int>? indicesPropsConsumidos = null,
        IReadOnlyList<ActorFotograma>? actores = null,
        IReadOnlyList<ObjetoSueloVista>? objetosSuelo = null,
        IReadOnlyList<EstadoCombateFotograma>? estadosCombate = null,
        IReadOnlyList<(int X, int Y)>? antorchas = null,
        IReadOnlyList<TelegrafiaFotograma>? telegrafias = null,
        IReadOnlyList<DanoFotograma>? danos = null,
        IReadOnlyList<CanalizacionFotograma>? canalizaciones = null,
        IReadOnlyList<BurbujaFotograma>? burbujas = null,
        long idPropio = 0)
        : this(
            fotograma,
            ahoraMs,
            origen,
            rejilla ?? throw new ArgumentNullException(nameof(rejilla)),
            plano ?? throw new ArgumentNullException(nameof(plano)),
            vecindad ?? throw new ArgumentNullException(nameof(vecindad)),
            cubierta,
            (terrenoConsumido ?? (IReadOnlySet<(int, int)>)new HashSet<(int, int)>()).ToFrozenSet(),
            (indicesPropsConsumidos ?? (IReadOnlySet<int>)new HashSet<int>()).ToFrozenSet(),
            SinIdsRepetidos(actores ?? Array.Empty<ActorFotograma>()),
            (objetosSuelo ?? Array.Empty<ObjetoSueloVista>()).ToArray(),
            (estadosCombate ?? Array.Empty<EstadoCombateFotograma>()).ToArray(),
            (antorchas ?? Array.Empty<(int, int)>()).ToArray(),
            (telegrafias ?? Array.Empty<TelegrafiaFotograma>()).ToArray(),
            (danos ?? Array.Empty<DanoFotograma>()).ToArray(),
            (canalizaciones ?? Array.Empty<CanalizacionFotograma>()).ToArray(),
            (burbujas ?? Array.Empty<BurbujaFotograma>()).ToArray(),
            idPropio,
            OrigenColecciones.Propias)
    {
    }

    /// <summary>
    /// Construcción interna del interpolador: sus colecciones nunca se
    /// exponen a otro emisor y se reutilizan cada fotograma. Así evita
    /// copias y LINQ en cada tick; los caminos públicos siguen copiando
    /// y validando en el constructor.
    /// </summary>
    internal static EstadoFotogramaMundo DesdeColeccionesPropias(
        ulong fotograma,
        ulong ahoraMs,
        PuntoCamara origen,
        RejillaVisibleMundo rejilla,
        PlanoVisualZona plano,
        VecindadTerrenoZona vecindad,
        RegionCasillas cubierta,
        FrozenSet<(int X, int Y)> terrenoConsumido,
        FrozenSet<int> indicesPropsConsumidos,
        ActorFotograma[] actores,
        ObjetoSueloVista[] objetosSuelo,
        EstadoCombateFotograma[] estadosCombate,
        (int X, int Y)[] antorchas,
        TelegrafiaFotograma[] telegrafias,
        DanoFotograma[] danos,
        CanalizacionFotograma[] canalizaciones,
        BurbujaFotograma[] burbujas,
        long idPropio = 0)
    {
        // The arrays and sets are wrapped, not copied, so this state views the very arrays the
        // caller passed. Only nulls are rejected. Repeated actor ids are resolved in place inside
        // the caller's actores array.
        return new EstadoFotogramaMundo(
            fotograma,
            ahoraMs,
            origen,
            ExigirPropia(rejilla, nameof(rejilla)),
            ExigirPropia(plano, nameof(plano)),
            ExigirPropia(vecindad, nameof(vecindad)),
            cubierta,
            ExigirPropia(terrenoConsumido, nameof(terrenoConsumido)),
            ExigirPropia(indicesPropsConsumidos, nameof(indicesPropsConsumidos)),
            ExigirPropia(actores, nameof(actores)),
            ExigirPropia(objetosSuelo, nameof(objetosSuelo)),
            ExigirPropia(estadosCombate, nameof(estadosCombate)),
            ExigirPropia(antorchas, nameof(antorchas)),
            ExigirPropia(telegrafias, nameof(telegrafias)),
            ExigirPropia(danos, nameof(danos)),
            ExigirPropia(canalizaciones, nameof(canalizaciones)),
            ExigirPropia(burbujas, nameof(burbujas)),
            idPropio,
            OrigenColecciones.Propias);
    }

    /// <summary>
    /// The discarded trailing argument keeps this signature apart from the public constructor, so
    /// the public `: this(...)` chain can only bind here.
    /// </summary>
    private EstadoFotogramaMundo(
        ulong fotograma,
        ulong ahoraMs,
        PuntoCamara origen,
        RejillaVisibleMundo rejilla,
        PlanoVisualZona plano,
        VecindadTerrenoZona vecindad,
        RegionCasillas cubierta,
        FrozenSet<(int X, int Y)> terrenoConsumido,
        FrozenSet<int> indicesPropsConsumidos,
        ActorFotograma[] actores,
        ObjetoSueloVista[] objetosSuelo,
        EstadoCombateFotograma[] estadosCombate,
        (int X, int Y)[] antorchas,
        TelegrafiaFotograma[] telegrafias,
        DanoFotograma[] danos,
        CanalizacionFotograma[] canalizaciones,
        BurbujaFotograma[] burbujas,
        long idPropio,
        OrigenColecciones _)
    {
        Fotograma = fotograma;
        AhoraMs = ahoraMs;
        Origen = origen;
        Rejilla = rejilla;
        Plano = plano;
        Vecindad = vecindad;
        Cubierta = cubierta;
        _terrenoConsumido = terrenoConsumido;
        _indicesPropsConsumidos = indicesPropsConsumidos;
        // The public path already ran SinIdsRepetidos, so this pass finds no repeats and keeps the
        // same array. It still builds the id lookup for both paths.
        var (actoresUnicos, actoresPorId) = PrepararActoresPropios(actores);
        Actores = Array.AsReadOnly(actoresUnicos);
        _actoresPorId = actoresPorId;
        ObjetosSuelo = Array.AsReadOnly(objetosSuelo);
        EstadosCombate = Array.AsReadOnly(estadosCombate);
        Antorchas = Array.AsReadOnly(antorchas);
        Telegrafias = Array.AsReadOnly(telegrafias);
        Danos = Array.AsReadOnly(danos);
        Canalizaciones = Array.AsReadOnly(canalizaciones);
        Burbujas = Array.AsReadOnly(burbujas);
        // If several distinct ids are marked EsPropio, the first in drawing order is Propio.
        Propio = Actores.FirstOrDefault(actor => actor.EsPropio);
        // An explicit idPropio wins. Zero means "not given", so the id falls back to Propio's, or
        // stays 0 when there is no own actor.
        IdPropio = idPropio != 0
            ? idPropio
            : Propio?.Id ?? 0;
    }

    private static T ExigirPropia<T>(T valor, string nombre) where T : class =>
        valor ?? throw new ArgumentNullException(nombre);

    /// <summary>
    /// Primera imagen de cada identidad, relevada por la copia propia
    /// si esta llega después, en el mismo orden de aparición. Compacta
    /// el arreglo recibido en la misma pasada y solo lo recorta cuando
    /// hay repetidos.
    /// </summary>
    private static (ActorFotograma[] Actores, Dictionary<long, ActorFotograma> PorId) PrepararActoresPropios(
        ActorFotograma[] actores)
    {
        var porId = new Dictionary<long, ActorFotograma>(actores.Length);
        var completados = 0;
        for (var i = 0; i < actores.Length; i++)
        {
            ref readonly var actor = ref actores[i];
            if (!porId.TryGetValue(actor.Id, out var ya))
            {
                // The write index completados never passes i, so compacting in place never
                // overwrites an element not yet read.
                actores[completados++] = actor;
                porId.Add(actor.Id, actor);
                continue;
            }

            // Una copia repetida que no es la propia no cambia nada.
            if (!actor.EsPropio || ya.EsPropio)
            {
                continue;
            }

            // La copia propia releva a la anterior en su posición para
            // no cambiar el orden del dibujo, y se actualiza la
            // búsqueda para que Propio la lea.
            for (var lugar = 0; lugar < completados; lugar++)
            {
                if (actores[lugar].Id == actor.Id)
                {
                    actores[lugar] = actor;
                    break;
                }
            }

            porId[actor.Id] = actor;
        }

        // With no repeats, the same array is returned without allocating. For example, [A, B,
        // A(own), C] compacts to [A(own), B, C]. Then completados is 3 and a 3-element copy is
        // returned.
        if (completados == actores.Length)
        {
            return (actores, porId);
        }

        var recortados = new ActorFotograma[completados];
        Array.Copy(actores, recortados, completados);

        return (recortados, porId);
    }

    /// <summary>
    /// Primera imagen de cada identidad, relevada por la copia propia
    /// si esta llega después, en el mismo orden de aparición: el
    /// constructor público recibe la colección del emisor, que no debe
    /// mutar ni compartir con este estado.
    /// </summary>
    private static ActorFotograma[] SinIdsRepetidos(IReadOnlyList<ActorFotograma> actores)
    {
        // This applies the same rule as PrepararActoresPropios, but it writes into a new list so
        // the caller's collection is never touched.
        var posicionPorId = new Dictionary<long, int>();
        var unicos = new List<ActorFotograma>(actores.Count);
        foreach (var actor in actores)
        {
            if (!posicionPorId.TryGetValue(actor.Id, out var ya))
            {
                posicionPorId[actor.Id] = unicos.Count;
                unicos.Add(actor);
                continue;
            }

            // Una copia repetida que no es la propia no cambia nada.
            if (!actor.EsPropio || unicos[ya].EsPropio)
            {
                continue;
            }

            // La copia propia gana en la posición ya prometida al
            // consumidor.
            unicos[ya] = actor;
        }

        // A fresh array is returned even without repeats, so this state never shares storage with
        // the caller.
        return [.. unicos];
    }

    public ulong Fotograma { get; }
    public ulong AhoraMs { get; }
    public PuntoCamara Origen { get; }
    public RejillaVisibleMundo Rejilla { get; }
    public PlanoVisualZona Plano { get; }
    public VecindadTerrenoZona Vecindad { get; }
    public RegionCasillas Cubierta { get; }

    /// <summary>
    /// Tiles del plano que el instante sustituye por colores de
    /// gameplay, comparados por valor de coordenada en una colección
    /// que no se deja mutar.
    /// </summary>
    public IReadOnlySet<(int X, int Y)> TerrenoConsumido => _terrenoConsumido;

    /// <summary>
    /// Props del plano que el instante omite del dibujo genérico y
    /// dibuja como pintura de gameplay (antorchas, aldabas), por valor
    /// del índice, como <see cref="TerrenoConsumido"/>.
    /// </summary>
    public IReadOnlySet<int> IndicesPropsConsumidos => _indicesPropsConsumidos;
    public IReadOnlyList<ActorFotograma> Actores { get; }
    public ActorFotograma? Propio { get; }
    public long IdPropio { get; }
    public IReadOnlyList<ObjetoSueloVista> ObjetosSuelo { get; }
    public IReadOnlyList<EstadoCombateFotograma> EstadosCombate { get; }

    /// <summary>
    /// Antorchas visibles del cálculo único del fotograma: las que
    /// están encendidas, de donde salen el halo del mapa y el halo del
    /// aire sobre ellas.
    /// </summary>
    public IReadOnlyList<(int X, int Y)> Antorchas { get; }

    /// <summary>
    /// Telegrafías visibles de las que pintan mancha: la mancha que el
    /// jugador observa se sostiene mientras dura el aviso, no un
    /// fotograma.
    /// </summary>
    public IReadOnlyList<TelegrafiaFotograma> Telegrafias { get; }

    /// <summary>
    /// Rastros de daño visibles: textos relampagueantes, reflejos,
    /// cadena eléctrica y bloqueo de energía.
    /// </summary>
    public IReadOnlyList<DanoFotograma> Danos { get; }

    /// <summary>
    /// Pilones de restauración en curso y sus telegrafías visuales de
    /// reinicio.
    /// </summary>
    public IReadOnlyList<CanalizacionFotograma> Canalizaciones { get; }

    /// <summary>
    /// Burbujas de chat visuales y sus ciclos de vida.
    /// </summary>
    public IReadOnlyList<BurbujaFotograma> Burbujas { get; }

    /// <summary>
    /// True exactly when the cell is in TerrenoConsumido. Cells are compared by coordinate value.
    /// </summary>
    public bool TerrenoEsTile(int x, int y)
    {
        return _terrenoConsumido.Contains((x, y));
    }

    public bool PropEsTile(int indice)
    {
        return _indicesPropsConsumidos.Contains(indice);
    }

    public VecindadTerrenoCelda VecindadDe(int x, int y) => Vecindad.En(x, y);

    /// <summary>
    /// Actor visible por su identidad estable. La indirección se
    /// resuelve dentro del estado interpolado: el dibujo solo consume
    /// la identidad y la posición prometida de cada instancia.
    /// </summary>
    public ActorFotograma? ActorDe(long id) =>
        _actoresPorId.TryGetValue(id, out var actor) ? actor : null;

    /// <summary>
    /// Reparto de una región entre las superficies de gameplay sobre el
    /// terreno y los props: las celdas de terreno por fila y columna,
    /// luego los props por índice.
    /// Un tile del terreno que el instante sustituye (antorcha
    /// encendida, baldosa de regreso) va a <see cref="RepartoSuperficiesMundo.TerrenoTile"/>;
    /// el resto, a
    /// <see cref="RepartoSuperficiesMundo.TerrenoFallback"/>, donde
    /// vuelve a jugar el patrón.
    /// </summary>
    public RepartoSuperficiesMundo RepartirEn(RegionCasillas region)
    {
        var tiles = new List<(int, int)>();
        var patrones = new List<(int, int)>();
        // Sorting by Y and then X gives row-major order regardless of the order of Plano.Terreno.
        // Repeated cells keep the plan's order because OrderBy is stable.
        foreach (var celda in Plano.Terreno
                     .Where(celda => region.Contiene(celda.X, celda.Y))
                     .OrderBy(celda => celda.Y)
                     .ThenBy(celda => celda.X))
        {
            (TerrenoEsTile(celda.X, celda.Y) ? tiles : patrones).Add((celda.X, celda.Y));
        }

        var propsTile = new List<int>();
        var propsPintura = new List<int>();
        for (var i = 0; i < Plano.Props.Count; i++)
        {
            var prop = Plano.Props[i];
            // Prop positions are fractional. Floor picks the containing cell, so (3.7, -0.2) falls
            // in (3, -1), whereas a plain cast would truncate -0.2 to 0.
            if (!region.Contiene((int)Math.Floor(prop.X), (int)Math.Floor(prop.Y)))
            {
                continue;
            }

            (PropEsTile(i) ? propsTile : propsPintura).Add(i);
        }

        return new RepartoSuperficiesMundo(
            tiles.AsReadOnly(),
            patrones.AsReadOnly(),
            propsTile.AsReadOnly(),
            propsPintura.AsReadOnly());
    }

    /// <summary>
    /// The single member only serves as the value of the signature-separating argument of the
    /// private constructor.
    /// </summary>
    private enum OrigenColecciones : byte
    {
        Propias = 0,
    }
}

using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Recuerda qué pistas ya vio cada personaje y cuál se le pondría delante ahora.</summary>
public sealed class GestorPistas
{
    public const ulong MinimoVisibleMs = 2500;
    public const ulong MaximoVisibleMs = 20_000;
    public const ulong PausaEntreAvisosMs = 1500;

    private readonly HashSet<Pista> _vistas;
    private EstadoPistas _alMostrar;
    private ulong _visibleDesdeMs;
    private ulong? _cerradaEnMs;
    private ulong? _esperaDesdeMs;

    public GestorPistas(IEnumerable<Pista> vistas)
    {
        ArgumentNullException.ThrowIfNull(vistas);
        // Copies into a private set, so later changes to the caller's collection have no effect
        // and duplicates collapse.
        _vistas = [..vistas];
    }

    /// <summary>La que se está mostrando.</summary>
    public Pista? Visible { get; private set; }
    public IReadOnlySet<Pista> Vistas => _vistas;
    public int Version { get; private set; }

    /// <summary>Una pista lleva el tiempo mínimo por delante aunque se cumpla antes: si no, con un
    /// movimiento el recuadro de "muévete" encadenaría todos sus pasos de golpe.</summary>
    public Pista? Actualizar(EstadoPistas estado, ulong ahoraMs)
    {
        // Out of the world, the visible hint is dropped without being marked seen, so it can
        // appear again later with a fresh timer.
        if (!estado.EnMundo)
        {
            Visible = null;
            return null;
        }

        if (estado.DialogoAbierto)
        {
            // Ni ganan ni agotan tiempo mientras hay un diálogo delante.
            _esperaDesdeMs ??= ahoraMs;
            return null;
        }

        // El tiempo pasado detrás del diálogo no cuenta ni para la pista visible ni para la pausa.
        if (_esperaDesdeMs is { } desdeEspera)
        {
            // If the clock goes backwards, the wait counts as zero instead of wrapping the
            // unsigned subtraction.
            ulong enEspera = ahoraMs >= desdeEspera ? ahoraMs - desdeEspera : 0;
            // Moves the start forward by the wait. Shown at 1000 with a dialog from 2000 to 5000,
            // the start becomes 4000, so at 5000 it has been shown for 1000.
            _visibleDesdeMs += enEspera;
            if (_cerradaEnMs is { } cerrada)
                _cerradaEnMs = cerrada + enEspera;
            _esperaDesdeMs = null;
        }

        if (Visible is { } actual)
        {
            ulong mostrada = ahoraMs >= _visibleDesdeMs ? ahoraMs - _visibleDesdeMs : 0;
            // && binds before ||. The hint stays under the minimum, or while unfulfilled and under
            // the maximum, so it always closes by MaximoVisibleMs.
            if (mostrada < MinimoVisibleMs || !Cumplida(actual, estado, _alMostrar) && mostrada < MaximoVisibleMs)
                return actual;
            Cerrar(ahoraMs);
        }

        // Pause after a close before the next hint appears.
        if (_cerradaEnMs is { } cerradaEn && ahoraMs >= cerradaEn && ahoraMs - cerradaEn < PausaEntreAvisosMs)
            return null;

        // Enum declaration order is the priority: the first unseen hint that applies wins.
        foreach (Pista pista in Enum.GetValues<Pista>())
            if (!_vistas.Contains(pista) && Aplica(pista, estado))
            {
                Visible = pista;
                // Snapshot for Cumplida, so counters like Pasos are measured from the moment the
                // hint appeared.
                _alMostrar = estado;
                _visibleDesdeMs = ahoraMs;
                return pista;
            }

        return null;
    }

    /// <summary>Da por vista la pista que se estuviera mostrando.</summary>
    public void Descartar(ulong ahoraMs)
    {
        if (Visible is not null)
            Cerrar(ahoraMs);
    }

    /// <summary>
    /// Gives, for example, "pista.moverse.tactil".
    /// </summary>
    public static string Clave(Pista pista, bool tactil)
        => "pista." + NombresPista[pista] + "." + (tactil ? "tactil" : "teclado");

    public static IReadOnlyList<string> Nombres(IEnumerable<Pista> pistas)
        => [.. pistas.Select(p => NombresPista[p])];

    public static IReadOnlyList<Pista> DesdeNombres(IEnumerable<string> nombres)
    {
        // Throws if two hints share a name, so names must stay unique.
        Dictionary<string, Pista> porNombre = NombresPista.ToDictionary(par => par.Value, par => par.Key, StringComparer.Ordinal);
        // Unknown names are skipped without error.
        return [.. nombres.Where(porNombre.ContainsKey).Select(n => porNombre[n])];
    }

    private void Cerrar(ulong ahoraMs)
    {
        // Only call with a visible hint.
        _vistas.Add(Visible!.Value);
        Visible = null;
        _cerradaEnMs = ahoraMs;
        // Increases once per hint marked seen, so callers can tell when Vistas changed.
        Version++;
    }

    /// <summary>
    /// The half-tile margin excludes a tile cut by the view edge: with a half view of 8, only up to
    /// 7.5.
    /// </summary>
    public static bool EnVista(Posicion yo, Posicion otra, float mediaVistaX, float mediaVistaY)
        => otra.Piso == yo.Piso
           && Math.Abs(otra.X - yo.X) <= mediaVistaX - 0.5f
           && Math.Abs(otra.Y - yo.Y) <= mediaVistaY - 0.5f;

    /// <summary>Una criatura que de verdad se puede fijar: viva, cerca y a la vista.</summary>
    public static bool CriaturaFijableCerca(IEnumerable<(Posicion Posicion, int Vida, bool Muerta)> criaturas,
        Posicion yo, int radio, Func<Posicion, bool> enVista)
        => criaturas.Any(c => !c.Muerta && c.Vida > 0 && c.Posicion.Piso == yo.Piso && yo.DistanciaEn(c.Posicion) <= radio && enVista(c.Posicion));

    /// <summary>El que pide la pista es el más cercano: con varios alrededor no se sabe cuál
    /// interesa.</summary>
    public static bool NpcConEncargoCerca(IEnumerable<(Posicion Posicion, bool ConEncargo)> npcs, Posicion yo, int radio)
        => npcs.Where(n => n.Posicion.Piso == yo.Piso && yo.DistanciaEn(n.Posicion) <= radio)
            .OrderBy(n => yo.DistanciaEn(n.Posicion)).Select(n => n.ConEncargo).FirstOrDefault();

    private static bool Aplica(Pista pista, EstadoPistas estado) => pista switch
    {
        Pista.EsquivarTelegrafia => estado.TelegrafiaALaVista,
        Pista.Recuperarse => estado.VidaBaja,
        Pista.Moverse => true,
        Pista.Equiparse => estado.EquipoSinPoner,
        Pista.HablarConNpc => estado.NpcCerca && !estado.ConEncargo,
        Pista.FijarObjetivo => estado.CriaturaCerca && !estado.ObjetivoFijado,
        Pista.UsarHabilidad => estado.ObjetivoFijado,
        Pista.AbrirBolsa => estado.BotinesRecibidos > 0 && !estado.BolsaAbierta,
        Pista.VerDiario => estado.ConEncargo && estado.DiariosAbiertos == 0,
        _ => false,
    };

    /// <summary>Falsa mientras la situación que la causó sigue dándose.</summary>
    private static bool Cumplida(Pista pista, EstadoPistas estado, EstadoPistas alMostrar) => pista switch
    {
        Pista.EsquivarTelegrafia => !estado.TelegrafiaALaVista,
        Pista.Recuperarse => !estado.VidaBaja,
        Pista.Moverse => estado.Pasos - alMostrar.Pasos >= 3,
        Pista.Equiparse => !estado.EquipoSinPoner,
        Pista.HablarConNpc => estado.ConEncargo,
        Pista.FijarObjetivo => estado.ObjetivoFijado,
        Pista.UsarHabilidad => estado.HabilidadesUsadas > alMostrar.HabilidadesUsadas,
        Pista.AbrirBolsa => estado.BolsaAbierta,
        Pista.VerDiario => estado.DiariosAbiertos > alMostrar.DiariosAbiertos,
        _ => true,
    };

    /// <summary>
    /// Every Pista needs an entry, or Clave and Nombres throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<Pista, string> NombresPista = new Dictionary<Pista, string>
    {
        [Pista.EsquivarTelegrafia] = "esquivar_telegrafia",
        [Pista.Recuperarse] = "recuperarse",
        [Pista.Moverse] = "moverse",
        [Pista.Equiparse] = "equiparse",
        [Pista.HablarConNpc] = "hablar_npc",
        [Pista.FijarObjetivo] = "fijar_objetivo",
        [Pista.UsarHabilidad] = "usar_habilidad",
        [Pista.AbrirBolsa] = "abrir_bolsa",
        [Pista.VerDiario] = "ver_diario",
    };
}

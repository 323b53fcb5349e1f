/*
 * Keeps the combat states currently applied, with at most one instance per state type, and decides
 * whether each new application is refused, stacked, refreshed or created. Aplicar first removes an
 * expired instance of the same type, then checks that type's immunity, then the control family's
 * diminishing returns (100%, 50% and 25% of the duration inside a 15-second window), and finally
 * stacks, refreshes or inserts. Actualizar, driven by the caller's current time, emits
 * damage-over-time pulses up to each expiry and closes expired states. Expiry, early removal and
 * dispelling all grant type and family immunity through ConcederInmunidad.
 */
namespace MelviVia.Reglas.Combate;

/// <summary>Instancia mutable de un estado ya aplicado.</summary>
public sealed class EstadoCombateActivo
{
    /// <summary>
    /// Starts at one stack, with the first pulse one interval after application; with no interval,
    /// long.MaxValue keeps the pulse loop in Actualizar from ever running. Example: applied at 1000
    /// with a 500 interval, the first pulse is due at 1500.
    /// </summary>
    internal EstadoCombateActivo(
        DefinicionEstadoCombate definicion,
        long fuenteId,
        long ahoraMs,
        int duracionEfectivaMs,
        bool concedeInmunidadDeFamilia,
        int inmunidadDeFamiliaMs)
    {
        Definicion = definicion;
        FuenteId = fuenteId;
        AplicadoEnMs = ahoraMs;
        // The duration arrives already reduced by diminishing returns and the boss cap.
        ExpiraEnMs = ahoraMs + duracionEfectivaMs;
        Acumulaciones = 1;
        ProximoTickMs = definicion.IntervaloTickMs > 0
            ? ahoraMs + definicion.IntervaloTickMs
            : long.MaxValue;
        ConcedeInmunidadDeFamilia = concedeInmunidadDeFamilia;
        InmunidadDeFamiliaMs = inmunidadDeFamiliaMs;
    }

    public DefinicionEstadoCombate Definicion { get; }
    /// <summary>La fuente puede desaparecer con su duración en curso.</summary>
    public long FuenteId { get; internal set; }
    public long AplicadoEnMs { get; internal set; }
    public long ExpiraEnMs { get; internal set; }
    public int Acumulaciones { get; internal set; }
    public long ProximoTickMs { get; internal set; }
    /// <summary>
    /// Set when this application completed the diminishing sequence or was against a boss;
    /// ConcederInmunidad reads it when the state ends.
    /// </summary>
    internal bool ConcedeInmunidadDeFamilia { get; set; }
    internal int InmunidadDeFamiliaMs { get; set; }

    /// <summary>Magnitud actual: la potencia por las acumulaciones, sin mezclar estados.</summary>
    public int Intensidad => Definicion.Potencia * Acumulaciones;

    /// <summary>
    /// Returns 0 once expired and clamps very distant expiries to int.MaxValue.
    /// </summary>
    public int RestanteMs(long ahoraMs)
        => (int)Math.Clamp(ExpiraEnMs - ahoraMs, 0, int.MaxValue);
}

/// <summary>
/// Aplicado false with Inmune true means an immunity blocked it; Aplicado false with Inmune false
/// means the stack cap was reached, and Estado then holds the unchanged existing instance.
/// </summary>
public readonly record struct ResultadoAplicacionEstado(
    bool Aplicado,
    bool Inmune,
    int DuracionEfectivaMs,
    EstadoCombateActivo? Estado);

/// <summary>
/// Cantidad is the state's Intensidad at the moment the pulse is generated.
/// </summary>
public readonly record struct PulsoEstado(
    TipoEstadoCombate Tipo,
    long FuenteId,
    int Cantidad,
    TipoDano TipoDano);

/// <summary>
/// FuenteId is 0 if the source was unlinked before the state ended.
/// </summary>
public readonly record struct EstadoFinalizado(
    TipoEstadoCombate Tipo,
    long FuenteId);

public sealed record ResultadoActualizacionEstados(
    IReadOnlyList<PulsoEstado> Pulsos,
    IReadOnlyList<EstadoFinalizado> Finalizados);

/// <summary>
/// Aplica, acumula y actualiza estados. El tiempo llega siempre como magnitud: esta
/// colección no lee relojes y el tick del núcleo es quien la convoca.
/// </summary>
public sealed class ColeccionEstadosCombate
{
    public const int VentanaRendimientosMs = 15_000;
    public const int InmunidadRendimientosPveMs = 4_000;
    public const int InmunidadRendimientosPvpMs = 8_000;
    public const int DuracionControlJefeMaximaMs = 2_000;
    public const int InmunidadControlJefeMs = 8_000;

    /// <summary>
    /// Duration percentage for the first, second and third application of a family inside the
    /// window; the array length is the number of applications allowed before family immunity.
    /// </summary>
    private static readonly int[] PorcentajesRendimiento = [100, 50, 25];

    /// <summary>
    /// Expired instances stay here until Actualizar or a reapplication of the same type removes
    /// them, so the read methods filter by ExpiraEnMs.
    /// </summary>
    private readonly Dictionary<TipoEstadoCombate, EstadoCombateActivo> _activos = [];
    /// <summary>
    /// Time before which each type cannot be reapplied.
    /// </summary>
    private readonly Dictionary<TipoEstadoCombate, long> _inmunidades = [];
    /// <summary>
    /// Created on demand by HistorialDe.
    /// </summary>
    private readonly Dictionary<FamiliaControl, HistorialControl> _controles = [];

    /// <summary>
    /// May include expired instances that have not been removed yet; ActivosEn filters them out.
    /// </summary>
    public IReadOnlyCollection<EstadoCombateActivo> Activos => _activos.Values;

    /// <summary>Una fuente retirada, como un proyectil, no apaga su efecto ya presente sobre el objetivo.</summary>
    public void DesvincularFuente(long fuenteId)
    {
        foreach (EstadoCombateActivo estado in _activos.Values)
        {
            if (estado.FuenteId == fuenteId)
            {
                // 0 marks a departed source; later pulses and finish records carry 0 unless a new
                // application sets another source.
                estado.FuenteId = 0;
            }
        }
    }

    public IEnumerable<EstadoCombateActivo> ActivosEn(long ahoraMs)
        => _activos.Values.Where(e => e.ExpiraEnMs > ahoraMs);

    public bool Tiene(TipoEstadoCombate tipo, long ahoraMs)
        => _activos.TryGetValue(tipo, out EstadoCombateActivo? estado)
           && estado.ExpiraEnMs > ahoraMs;

    public int IntensidadDe(TipoEstadoCombate tipo, long ahoraMs)
    {
        if (!_activos.TryGetValue(tipo, out EstadoCombateActivo? estado) || estado.ExpiraEnMs <= ahoraMs)
        {
            return 0;
        }

        return estado.Intensidad;
    }

    /// <summary>
    /// Predicts Aplicar without changing anything. A closed window counts as no history, three
    /// applications inside an open window refuse, and an expired instance counts as absent.
    /// </summary>
    public bool PuedeAplicar(DefinicionEstadoCombate definicion, long ahoraMs)
    {
        Validar(definicion);
        if (_inmunidades.GetValueOrDefault(definicion.Tipo) > ahoraMs)
        {
            return false;
        }

        FamiliaControl familia = ReglasEstadosCombate.FamiliaDe(definicion.Tipo);
        if (familia != FamiliaControl.Ninguna
            && _controles.TryGetValue(familia, out HistorialControl? control)
            && control.ReiniciaEnMs > ahoraMs
            && (control.InmuneHastaMs > ahoraMs || control.Aplicaciones >= PorcentajesRendimiento.Length))
        {
            return false;
        }

        if (!_activos.TryGetValue(definicion.Tipo, out EstadoCombateActivo? activo)
            || activo.ExpiraEnMs <= ahoraMs)
        {
            return true;
        }

        // Refresh modes always accept; stacking accepts only below the cap.
        return definicion.Acumulacion != ModoAcumulacionEstado.Acumular
               || activo.Acumulaciones < definicion.MaximoAcumulaciones;
    }

    public ResultadoAplicacionEstado Aplicar(
        DefinicionEstadoCombate definicion,
        long fuenteId,
        long ahoraMs,
        bool esPvp,
        bool esJefe)
    {
        Validar(definicion);
        // Removal comes before the immunity check, so the immunity earned by the expired instance
        // can refuse this very application; its pending pulses are dropped.
        RetirarVencidoSinPulsos(definicion.Tipo, ahoraMs, esJefe);
        if (_inmunidades.GetValueOrDefault(definicion.Tipo) > ahoraMs)
        {
            return new ResultadoAplicacionEstado(false, true, 0, null);
        }

        FamiliaControl familia = ReglasEstadosCombate.FamiliaDe(definicion.Tipo);
        int duracion = definicion.DuracionMs;
        bool concedeInmunidadDeFamilia = false;
        int inmunidadDeFamiliaMs = 0;
        if (familia != FamiliaControl.Ninguna)
        {
            HistorialControl historial = HistorialDe(familia);
            if (historial.InmuneHastaMs > ahoraMs)
            {
                return new ResultadoAplicacionEstado(false, true, 0, null);
            }

            // A closed window restarts the sequence at 100%.
            if (ahoraMs >= historial.ReiniciaEnMs)
            {
                historial.Aplicaciones = 0;
            }

            // Reached only when the third application's state is still running; family immunity
            // then starts now instead of at that state's end.
            if (historial.Aplicaciones >= PorcentajesRendimiento.Length)
            {
                historial.InmuneHastaMs = ahoraMs + IntervaloInmunidad(esPvp, esJefe);
                historial.ReiniciaEnMs = historial.InmuneHastaMs;
                historial.Aplicaciones = 0;
                return new ResultadoAplicacionEstado(false, true, 0, null);
            }

            // Example: 3000 ms gives 1500 on the second application and 750 on the third; Max
            // keeps tiny durations positive, as in 3 ms at 25%, which becomes 1.
            duracion = Math.Max(1, duracion * PorcentajesRendimiento[historial.Aplicaciones] / 100);
            historial.Aplicaciones++;
            historial.ReiniciaEnMs = ahoraMs + VentanaRendimientosMs;
            // The third application marks its state to grant family immunity when it ends.
            concedeInmunidadDeFamilia = historial.Aplicaciones == PorcentajesRendimiento.Length;
            inmunidadDeFamiliaMs = IntervaloInmunidad(esPvp, esJefe);
            // Against a boss the history still advances, the duration is capped at 2000 ms, and at
            // least 8000 ms of family immunity always follows.
            if (esJefe)
            {
                duracion = Math.Min(duracion, DuracionControlJefeMaximaMs);
                concedeInmunidadDeFamilia = true;
                inmunidadDeFamiliaMs = Math.Max(inmunidadDeFamiliaMs, InmunidadControlJefeMs);
            }
        }

        // Any instance found here is unexpired because of the earlier removal.
        if (_activos.TryGetValue(definicion.Tipo, out EstadoCombateActivo? activo))
        {
            if (definicion.Acumulacion == ModoAcumulacionEstado.Acumular)
            {
                // At the cap, neither duration nor source changes, although the family history
                // above already counted this attempt.
                if (activo.Acumulaciones >= definicion.MaximoAcumulaciones)
                {
                    return new ResultadoAplicacionEstado(false, false, duracion, activo);
                }

                // Stacking raises Intensidad and takes the new source but keeps the expiry and
                // pulse schedule.
                activo.Acumulaciones++;
                activo.FuenteId = fuenteId;
            }
            else
            {
                // Refreshing never shortens: with an expiry of 5000, a current time of 2000 and a
                // 1500 duration, the expiry stays 5000.
                activo.ExpiraEnMs = Math.Max(activo.ExpiraEnMs, ahoraMs + duracion);
                activo.AplicadoEnMs = ahoraMs;
                activo.FuenteId = fuenteId;
            }

            // Flags only accumulate, so a boss or third application on an existing instance
            // persists until it ends.
            activo.ConcedeInmunidadDeFamilia |= concedeInmunidadDeFamilia;
            activo.InmunidadDeFamiliaMs = Math.Max(activo.InmunidadDeFamiliaMs, inmunidadDeFamiliaMs);
            return new ResultadoAplicacionEstado(true, false, duracion, activo);
        }

        EstadoCombateActivo nuevo = new(
            definicion, fuenteId, ahoraMs, duracion, concedeInmunidadDeFamilia, inmunidadDeFamiliaMs);
        _activos[definicion.Tipo] = nuevo;
        return new ResultadoAplicacionEstado(true, false, duracion, nuevo);
    }

    /// <summary>
    /// Genera los pulsos de los daños prolongados hasta el tiempo actual y cierra los
    /// estados caducados desde el vencimiento real, no desde este tick: así el gameplay
    /// clásico depende de la duración y no del módulo en que caiga el tick.
    /// </summary>
    public ResultadoActualizacionEstados Actualizar(long ahoraMs, bool esJefe)
    {
        List<PulsoEstado> pulsos = [];
        List<EstadoFinalizado> finalizados = [];

        // Iterates over a copy because expired entries are removed inside the loop.
        foreach (EstadoCombateActivo estado in _activos.Values.ToList())
        {
            // Pulses stop at expiry. Example: applied at 0 with a 1000 interval and expiry at
            // 3500, an update at 10000 yields pulses at 1000, 2000 and 3000 only.
            long hastaMs = Math.Min(ahoraMs, estado.ExpiraEnMs);
            if (ReglasEstadosCombate.EsDanoProlongado(estado.Definicion.Tipo)
                && estado.Definicion.IntervaloTickMs > 0)
            {
                // Catches up every missed pulse when updates are far apart, each using the current
                // Intensidad.
                while (estado.ProximoTickMs <= hastaMs)
                {
                    pulsos.Add(new PulsoEstado(
                        estado.Definicion.Tipo,
                        estado.FuenteId,
                        estado.Intensidad,
                        estado.Definicion.TipoDano));
                    estado.ProximoTickMs += estado.Definicion.IntervaloTickMs;
                }
            }

            // Immunity counts from the real expiry: expiring at 3500 with 2000 ms of immunity, an
            // update at 4000 still gives immunity until 5500.
            if (ahoraMs >= estado.ExpiraEnMs)
            {
                _activos.Remove(estado.Definicion.Tipo);
                ConcederInmunidad(estado, estado.ExpiraEnMs, esJefe);
                finalizados.Add(new EstadoFinalizado(estado.Definicion.Tipo, estado.FuenteId));
            }
        }

        return new ResultadoActualizacionEstados(pulsos, finalizados);
    }

    /// <summary>
    /// Retira un estado ya vencido antes de reaplicarlo, sin generar sus pulsos pendientes,
    /// y concede la inmunidad desde su vencimiento.
    /// </summary>
    private void RetirarVencidoSinPulsos(TipoEstadoCombate tipo, long ahoraMs, bool esJefe)
    {
        // Uses the same rule as Actualizar: a state expires when the time reaches ExpiraEnMs.
        if (!_activos.TryGetValue(tipo, out EstadoCombateActivo? estado)
            || ahoraMs < estado.ExpiraEnMs)
        {
            return;
        }

        _activos.Remove(tipo);
        ConcederInmunidad(estado, estado.ExpiraEnMs, esJefe);
    }

    /// <summary>Retira estados según la disipación del ataque recibido (p. ej. un crítico).</summary>
    public IReadOnlyList<EstadoFinalizado> Disipar(
        TipoDisipacionEstado disipacion,
        long ahoraMs,
        bool esJefe)
    {
        if (disipacion == TipoDisipacionEstado.Ninguna)
        {
            return [];
        }

        List<EstadoFinalizado> retirados = [];
        // Copies the matches before removing them from the dictionary.
        foreach (EstadoCombateActivo estado in _activos.Values.Where(
                     e => Coincide(disipacion, e.Definicion.Tipo)).ToList())
        {
            _activos.Remove(estado.Definicion.Tipo);
            // A dispelled state grants immunity from the dispel time, not from its scheduled
            // expiry.
            ConcederInmunidad(estado, ahoraMs, esJefe);
            retirados.Add(new EstadoFinalizado(estado.Definicion.Tipo, estado.FuenteId));
        }

        return retirados;
    }

    /// <summary>
    /// Also erases immunities and diminishing histories, so every type and family starts over.
    /// </summary>
    public void Limpiar()
    {
        _activos.Clear();
        _inmunidades.Clear();
        _controles.Clear();
    }

    /// <summary>
    /// Type immunity takes the later end, so it never shortens an existing one. Family immunity
    /// applies against bosses always, and otherwise only when the state was flagged.
    /// </summary>
    private void ConcederInmunidad(EstadoCombateActivo estado, long desdeMs, bool esJefe)
    {
        if (estado.Definicion.InmunidadMs > 0)
        {
            _inmunidades[estado.Definicion.Tipo] = Math.Max(
                _inmunidades.GetValueOrDefault(estado.Definicion.Tipo),
                desdeMs + estado.Definicion.InmunidadMs);
        }

        FamiliaControl familia = ReglasEstadosCombate.FamiliaDe(estado.Definicion.Tipo);
        if (familia == FamiliaControl.Ninguna || (!esJefe && !estado.ConcedeInmunidadDeFamilia))
        {
            return;
        }

        HistorialControl historial = HistorialDe(familia);
        // Example: against a boss, a state carrying 4000 ms still grants 8000 ms.
        int duracion = esJefe
            ? Math.Max(estado.InmunidadDeFamiliaMs, InmunidadControlJefeMs)
            : estado.InmunidadDeFamiliaMs;
        historial.InmuneHastaMs = Math.Max(historial.InmuneHastaMs, desdeMs + duracion);
        // Matching the reset time to the immunity end makes the next application after immunity
        // start again at 100%.
        historial.ReiniciaEnMs = historial.InmuneHastaMs;
        historial.Aplicaciones = 0;
    }

    private HistorialControl HistorialDe(FamiliaControl familia)
    {
        if (_controles.TryGetValue(familia, out HistorialControl? historial))
        {
            return historial;
        }

        historial = new HistorialControl();
        _controles[familia] = historial;
        return historial;
    }

    /// <summary>
    /// Boss takes precedence over PvP: a PvP boss case gets 8000 ms from the boss constant.
    /// </summary>
    private static int IntervaloInmunidad(bool esPvp, bool esJefe)
        => esJefe ? InmunidadControlJefeMs
            : esPvp ? InmunidadRendimientosPvpMs
            : InmunidadRendimientosPveMs;

    /// <summary>
    /// Unlisted dispel kinds match nothing.
    /// </summary>
    private static bool Coincide(TipoDisipacionEstado disipacion, TipoEstadoCombate tipo)
        => disipacion switch
        {
            TipoDisipacionEstado.DanoProlongado => ReglasEstadosCombate.EsDanoProlongado(tipo),
            TipoDisipacionEstado.Movimiento => ReglasEstadosCombate.FamiliaDe(tipo) == FamiliaControl.Movimiento,
            TipoDisipacionEstado.Interrupcion => ReglasEstadosCombate.FamiliaDe(tipo) == FamiliaControl.Interrupcion,
            TipoDisipacionEstado.Debilitamiento => ReglasEstadosCombate.EsDebilitamiento(tipo),
            TipoDisipacionEstado.Perjudicial => ReglasEstadosCombate.EsPerjudicial(tipo),
            _ => false,
        };

    /// <summary>
    /// Runs before any change in both Aplicar and PuedeAplicar, so invalid definitions throw
    /// without altering state.
    /// </summary>
    private static void Validar(DefinicionEstadoCombate definicion)
    {
        if (definicion.DuracionMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(definicion), "La duración de un estado debe ser positiva.");
        }

        if (definicion.MaximoAcumulaciones <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(definicion), "El máximo de acumulaciones debe ser positivo.");
        }

        if (definicion.InmunidadMs < 0 || definicion.Potencia < 0 || definicion.IntervaloTickMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(definicion), "Las cifras de un estado no pueden ser negativas.");
        }

        if (ReglasEstadosCombate.EsDanoProlongado(definicion.Tipo) && definicion.IntervaloTickMs <= 0)
        {
            throw new ArgumentException(
                "Un daño prolongado necesita un intervalo de pulso.",
                nameof(definicion));
        }
    }

    /// <summary>
    /// Counts applications in the current window, and stores when that window closes and when
    /// family immunity ends.
    /// </summary>
    private sealed class HistorialControl
    {
        public int Aplicaciones { get; set; }
        public long ReiniciaEnMs { get; set; }
        public long InmuneHastaMs { get; set; }
    }
}

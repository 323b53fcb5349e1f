/*
 * Mirrors a guild on the client and queues per-rank withdrawal-limit queries so that at most one
 * is in flight at a time. PedirLimites queues a rank, and EnviarSiguiente sends the head of the
 * queue through the caller's delegate and records the mark it returns. The caller matches replies
 * with EsMarcaDeLimites, then calls FinalizarConsultaLimites to release the next query, or
 * Reprogramar to put the current rank back in the queue. RecibirDatos stores incoming snapshots
 * and discards limit replies that don't match the query in flight. RecibirResultado sets the guild
 * id or clears the view after operations.
 */
using System.Collections.ObjectModel;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>Réplica cliente del gremio y de la consulta de límites por rango.</summary>
public sealed class EstadoGremioCliente
{
    /// <summary>
    /// Cached limit lists per rank id, exposed read-only through LimitesPorRangoGremio.
    /// </summary>
    private readonly Dictionary<long, IReadOnlyList<VistaLimiteRetiradaGremio>>
        _limitesPorRango = [];
    private readonly Queue<long> _rangosPendientes = [];
    /// <summary>
    /// Guild id the in-flight query was sent for; 0 when none is in flight.
    /// </summary>
    private long _gremioEnCurso;
    /// <summary>
    /// True only between a successful send and its finalization, rescheduling or a reset; limit
    /// replies are accepted only while it holds.
    /// </summary>
    private bool _consultaVigente;

    /// <summary>Envía la consulta de límites de un rango del gremio y devuelve
    /// su marca, o null si no se pudo enviar.</summary>
    public delegate long? EnviarLimites(long gremioId, long rangoId);

    public IReadOnlyList<VistaRangoGremio> RangosGremio { get; internal set; } =
        [];
    public IReadOnlyList<VistaLimiteRetiradaGremio> LimitesGremio { get; private set; } = [];
    public IReadOnlyDictionary<long, IReadOnlyList<VistaLimiteRetiradaGremio>> LimitesPorRangoGremio { get; }
    public IReadOnlyList<VistaExistenciaAlmacenGremio> ExistenciasGremio { get; private set; } = [];
    public IReadOnlyList<VistaInvitacionGremio> InvitacionesGremio { get; internal set; } = [];
    public VistaFichaGremio? FichaGremio { get; internal set; }
    public ResultadoOperacionGremioProtocolo? UltimoResultadoGremio { get; private set; }
    public MotivoOperacionGremio? UltimoMotivoGremio { get; private set; }
    public long GremioId { get; internal set; }
    public long RangoLimitesGremioId { get; private set; }
    public long RangoEnCurso { get; private set; }
    internal long MarcaEnCurso { get; private set; }
    public EstadoGremioCliente() => LimitesPorRangoGremio =
        new ReadOnlyDictionary<long, IReadOnlyList<VistaLimiteRetiradaGremio>>(_limitesPorRango);

    internal IReadOnlyList<long> Abrir(long gremioId)
    {
        // Reopening the same guild collects every rank id that is cached, queued, in flight for
        // this guild or selected, and drops zeros and duplicates. For example, cache {3}, queue
        // [5], in flight 3 and selected 7 give [3, 5, 7]. Switching guild returns an empty list
        // instead.
        long[] pendientes = GremioId != gremioId ? [] : _limitesPorRango.Keys
            .Concat(_rangosPendientes)
            .Append(_gremioEnCurso == gremioId ? RangoEnCurso : 0)
            .Append(RangoLimitesGremioId)
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
        // Only a guild change wipes the view; a same-guild reopen keeps the queue and
        // RangoEnCurso.
        if (GremioId != gremioId) VaciarVista();
        // With the query no longer current, RecibirDatos discards a reply to a query sent before
        // the reopen.
        _consultaVigente = false;
        LimitesGremio = [];
        _limitesPorRango.Clear();
        GremioId = gremioId;
        return pendientes;
    }

    internal void PedirLimites(long rangoId, EnviarLimites enviar)
    {
        // Ignores non-positive ids, the rank already in flight and ranks already queued, so
        // repeated requests add no duplicates; in those cases the selected rank is left unchanged.
        if (rangoId <= 0 || (_consultaVigente && RangoEnCurso == rangoId) ||
            _rangosPendientes.Contains(rangoId))
            return;
        // The latest requested rank becomes the selected one whose limits are published in
        // LimitesGremio.
        RangoLimitesGremioId = rangoId;
        _rangosPendientes.Enqueue(rangoId);
        EnviarSiguiente(enviar);
    }

    private void EnviarSiguiente(EnviarLimites enviar)
    {
        // Una sola consulta en curso; la siguiente sale al finalizar esta.
        if (RangoEnCurso > 0 || _rangosPendientes.Count == 0) return;
        long rangoId = _rangosPendientes.Peek();
        // When the delegate returns null, the rank stays at the head of the queue and nothing is
        // marked in flight; Reanudar retries it later.
        if (enviar(GremioId, rangoId) is not { } marca) return;
        MarcaEnCurso = marca;
        // Dequeueing only after a successful send keeps the rank that was sent the same as the one
        // Peek returned.
        RangoEnCurso = _rangosPendientes.Dequeue();
        _gremioEnCurso = GremioId;
        _consultaVigente = true;
    }

    /// <summary>Reintenta enviar la siguiente consulta pendiente.</summary>
    internal void Reanudar(EnviarLimites enviar) => EnviarSiguiente(enviar);

    /// <summary>
    /// A zero mark means no query is in flight, so a reply carrying mark 0 never matches.
    /// </summary>
    internal bool EsMarcaDeLimites(long marca) => MarcaEnCurso != 0 && MarcaEnCurso == marca;

    internal void FinalizarConsultaLimites(EnviarLimites enviar)
    {
        // In-flight state must be cleared before EnviarSiguiente, because it sends only when
        // RangoEnCurso is 0.
        MarcaEnCurso = 0;
        RangoEnCurso = 0;
        _gremioEnCurso = 0;
        _consultaVigente = false;
        EnviarSiguiente(enviar);
    }

    internal void Reprogramar()
    {
        MarcaEnCurso = 0;
        // Puts the interrupted rank back at the tail of the queue unless it is already queued;
        // nothing is sent here, so Reanudar or a later request has to trigger the send.
        if (_consultaVigente && RangoEnCurso > 0 && !_rangosPendientes.Contains(RangoEnCurso))
            _rangosPendientes.Enqueue(RangoEnCurso);
        RangoEnCurso = 0;
        _gremioEnCurso = 0;
        _consultaVigente = false;
    }

    internal void RecibirDatos(DatosGremio datos)
    {
        // A refusal only records its motive and clears the last result; the stored snapshots stay
        // as they were.
        if (datos.Motivo != MotivoOperacionGremio.Permitida)
        {
            UltimoResultadoGremio = null;
            UltimoMotivoGremio = datos.Motivo;
            return;
        }
        switch (datos)
        {
            case DatosFichaGremio { Ficha: { } ficha }:
                FichaGremio = ficha;
                GremioId = ficha.Id;
                break;
            case DatosRangosGremio { Rangos: var rangos }:
                RangosGremio = rangos;
                // Removes cached limits for ranks that are no longer in the list; ToList collects
                // the ids first, so the dictionary isn't modified while it is being enumerated.
                foreach (long id in _limitesPorRango.Keys
                    .Where(id => rangos.All(r => r.Id != id)).ToList())
                    _limitesPorRango.Remove(id);
                // The selected rank is kept only if it still exists; otherwise the selection and
                // the published limits are cleared.
                if (RangoLimitesGremioId > 0 &&
                    rangos.Any(r => r.Id == RangoLimitesGremioId))
                    break;
                RangoLimitesGremioId = 0;
                LimitesGremio = [];
                break;
            case DatosLimitesGremio { Limites: var limites }:
                // Respuesta que no corresponde a la consulta en curso: se descarta.
                if (!_consultaVigente || _gremioEnCurso != GremioId ||
                    limites.Any(l => l.RangoId != RangoEnCurso ||
                        l.GremioId != _gremioEnCurso))
                    break;
                if (RangoEnCurso > 0)
                {
                    _limitesPorRango[RangoEnCurso] = limites;
                    // Only the selected rank's limits also replace LimitesGremio; other ranks just
                    // fill the cache.
                    if (RangoLimitesGremioId == RangoEnCurso)
                        LimitesGremio = limites;
                }
                break;
            case DatosExistenciasGremio { Existencias: var existencias }:
                ExistenciasGremio = existencias;
                break;
            case DatosInvitacionesGremio { Invitaciones: var invitaciones }:
                InvitacionesGremio = invitaciones;
                break;
        }
    }

    internal void RecibirResultado(ResultadoOperacionGremioProtocolo resultado)
    {
        UltimoResultadoGremio = resultado;
        UltimoMotivoGremio = resultado.Motivo;
        if (resultado.Motivo != MotivoOperacionGremio.Permitida) return;
        switch (resultado.Operacion)
        {
            case OperacionGremio.Crear:
            case OperacionGremio.AceptarInvitacion:
                GremioId = resultado.GremioId;
                break;
            case OperacionGremio.Salir:
            case OperacionGremio.Disolver:
                // Leaving or dissolving clears the guild view but keeps the invitations and the
                // recorded result.
                VaciarVista();
                break;
        }
    }

    internal void VaciarVista()
    {
        // RangoEnCurso and MarcaEnCurso are left as they are. With the query no longer current its
        // reply is discarded, and EnviarSiguiente stays blocked until FinalizarConsultaLimites or
        // Reprogramar runs.
        _consultaVigente = false;
        GremioId = RangoLimitesGremioId = 0;
        _rangosPendientes.Clear();
        FichaGremio = null;
        RangosGremio = [];
        LimitesGremio = [];
        _limitesPorRango.Clear();
        ExistenciasGremio = [];
    }

    /// <summary>Abandona la instantánea de una conexión sustituida.</summary>
    internal void Olvidar()
    {
        // Besides the guild view, also drops the invitations and the last result and motive.
        VaciarVista();
        InvitacionesGremio = [];
        UltimoResultadoGremio = null;
        UltimoMotivoGremio = null;
    }
}

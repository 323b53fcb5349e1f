/*
 * Keeps the client's copy of housing state built from server replies, and pairs each reply with
 * the request that caused it through two FIFO queues: one for interior and entry requests, one for
 * deposit requests. Callers enqueue with the Anotar methods when they send a request. Entries
 * leave the queues either through RetirarPorMarca or when matching data arrives in RecibirDatos,
 * which throws if a reply does not match the request at the head. A denied reply clears only the
 * field it answered, while an allowed one stores the new value. RecibirResultado applies operation
 * outcomes, and Reiniciar empties everything, including both queues.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Estado de vivienda recibido del servidor: ficha, permisos, depósito, pago,
/// interior y resultados de operaciones.
/// </summary>
public sealed class EstadoViviendaCliente
{
    /// <summary>FIFO de comprobación para localizar la respuesta de cada petición.</summary>
    private readonly Queue<(long ViviendaId, bool Entrada, long Marca)> _consultasInterior = new();
    /// <summary>
    /// Records whether each deposit request was for a guild deposit and for which guild, so the
    /// reply's kind can be checked and DepositoEsGremio and DepositoGremioId can be set from the
    /// request rather than from the reply.
    /// </summary>
    private readonly Queue<(bool EsGremio, long GremioId, long Marca)> _consultasDeposito = new();

    public IReadOnlyList<VistaVivienda> ViviendasPropias { get; private set; } = Array.Empty<VistaVivienda>();
    public IReadOnlyList<VistaViviendaPublica> ViviendasGremio { get; private set; } = Array.Empty<VistaViviendaPublica>();
    public VistaViviendaPublica? FichaVivienda { get; private set; }
    public IReadOnlyList<VistaPermisoVivienda> PermisosVivienda { get; private set; } = Array.Empty<VistaPermisoVivienda>();
    public IReadOnlyList<VistaExistenciaDepositoVivienda> DepositoVivienda { get; private set; } = Array.Empty<VistaExistenciaDepositoVivienda>();
    public VistaInteriorVivienda? InteriorVivienda { get; private set; }
    public VistaEstadoPagoVivienda? EstadoPagoVivienda { get; private set; }
    public ResultadoOperacionViviendaProtocolo? UltimoResultadoVivienda { get; private set; }
    public MotivoOperacionVivienda? UltimoMotivoVivienda { get; private set; }
    public long ViviendaId { get; internal set; }
    public long DepositoGremioId { get; private set; }
    public bool DepositoEsGremio { get; private set; }

    public bool DentroVivienda { get; internal set; }
    public long ViviendaHabitadaId { get; private set; }
    /// <summary>
    /// Holds the house id of the first queued entry request, or 0 when none is queued, because
    /// FirstOrDefault on a queue with no entry request yields a default tuple whose ViviendaId is
    /// 0.
    /// </summary>
    public long EntradaPendiente { get; internal set; }

    internal void AnotarConsultaInterior(long viviendaId, long marca) =>
        _consultasInterior.Enqueue((viviendaId, Entrada: false, marca));

    /// <summary>
    /// Queues an interior request flagged as an entry, so that a successful reply marks the player
    /// as inside and a denial produces an Entrar result.
    /// </summary>
    internal void AnotarEntrada(long viviendaId, long marca)
    {
        _consultasInterior.Enqueue((viviendaId, Entrada: true, marca));
        EntradaPendiente = viviendaId;
    }

    internal void AnotarConsultaDeposito(bool esGremio, long gremioId, long marca) =>
        _consultasDeposito.Enqueue((esGremio, gremioId, marca));

    /// <summary>
    /// Retira la consulta que está en cabeza de cada cola si su marca coincide.
    /// </summary>
    internal void RetirarPorMarca(long marca)
    {
        // Only the head of each queue is compared, so a marca that matches an element further back
        // removes nothing. The same marca is tested against both queues, so one call can drop an
        // entry from each.
        if (_consultasInterior.TryPeek(out var cabeza) && cabeza.Marca == marca)
        {
            _consultasInterior.Dequeue();
            // Recomputed after every dequeue so the pending entry always follows whatever entry
            // request is still queued.
            EntradaPendiente = _consultasInterior.FirstOrDefault(c => c.Entrada).ViviendaId;
        }
        if (_consultasDeposito.TryPeek(out var deposito) && deposito.Marca == marca)
        {
            _consultasDeposito.Dequeue();
        }
    }

    internal void RecibirDatos(DatosVivienda datos)
    {
        if (datos is DatosDepositoPersonalVivienda or DatosDepositoGremioVivienda)
        {
            // Deposit data that arrives with no pending deposit request is dropped before its
            // motive is recorded, so it leaves every field untouched.
            if (!_consultasDeposito.TryPeek(out var pendienteDeposito))
            {
                return; // Ajena o ya descartada.
            }
            // The request said guild or personal, and the reply's type must agree: for example, a
            // pending personal request answered with DatosDepositoGremioVivienda throws.
            if (pendienteDeposito.EsGremio != datos is DatosDepositoGremioVivienda)
            {
                throw new ProtocoloMalFormadoException("Depósito de vivienda no correlacionado.");
            }
            _consultasDeposito.Dequeue();
            DepositoEsGremio = pendienteDeposito.EsGremio;
            DepositoGremioId = pendienteDeposito.GremioId;
        }

        (long ViviendaId, bool Entrada, long Marca)? entrada = null;
        // Interior data with an empty queue still falls through and is applied, with no entry flag
        // set. A reply with a null Interior still consumes the head of the queue without any id
        // check.
        if (datos is DatosInteriorVivienda interior && _consultasInterior.TryPeek(out var pendiente))
        {
            // Sin interior no hay id que comparar con la consulta pendiente.
            if (interior.Interior is { } interiorRecibido && interiorRecibido.ViviendaId != pendiente.ViviendaId)
            {
                throw new ProtocoloMalFormadoException("Interior de vivienda no correlacionado.");
            }
            entrada = _consultasInterior.Dequeue();
            EntradaPendiente = _consultasInterior.FirstOrDefault(c => c.Entrada).ViviendaId;
        }
        UltimoMotivoVivienda = datos.Motivo;
        if (datos.Motivo != MotivoOperacionVivienda.Permitida)
        {
            // On a denial, only a dequeued entry request produces an Entrar result carrying the
            // denial motive and the requested house id. Any other denial sets the last result to
            // null so that an older result is not shown.
            UltimoResultadoVivienda = entrada is { Entrada: true } fallo
                ? new(OperacionVivienda.Entrar, datos.Motivo, fallo.ViviendaId, 0, 0, Guid.Empty, null, 0, 0, 0)
                : null;
            OlvidarNegada(datos);
            return;
        }

        switch (datos)
        {
            // Each pattern requires a non-null payload, so an allowed reply with a null ficha,
            // interior or payment state changes nothing.
            case DatosFichaVivienda { Vivienda: { } ficha }:
                FichaVivienda = ficha;
                ViviendaId = ficha.Id;
                break;
            case DatosViviendasPropias propias:
                ViviendasPropias = propias.Viviendas;
                break;
            case DatosViviendasGremio gremio:
                ViviendasGremio = gremio.Viviendas;
                break;
            case DatosPermisosVivienda permisos:
                PermisosVivienda = permisos.Permisos;
                break;
            case DatosDepositoPersonalVivienda { Existencias: var propio }:
                DepositoVivienda = propio;
                break;
            case DatosDepositoGremioVivienda { Existencias: var existencias }:
                DepositoVivienda = existencias;
                break;
            case DatosInteriorVivienda { Interior: { } viviendaInterior }:
                InteriorVivienda = viviendaInterior;
                ViviendaId = viviendaInterior.ViviendaId;
                // Only a reply to an entry request marks the player as inside. A plain interior
                // request only refreshes InteriorVivienda and ViviendaId.
                if (entrada is { Entrada: true })
                {
                    DentroVivienda = true;
                    ViviendaHabitadaId = viviendaInterior.ViviendaId;
                    UltimoResultadoVivienda = new(
                        OperacionVivienda.Entrar,
                        MotivoOperacionVivienda.Permitida,
                        viviendaInterior.ViviendaId,
                        0,
                        0,
                        Guid.Empty,
                        null,
                        0,
                        0,
                        0);
                }
                break;
            case DatosEstadoPagoVivienda { Estado: { } estadoPago }:
                EstadoPagoVivienda = estadoPago;
                break;
        }
    }

    internal void RecibirResultado(ResultadoOperacionViviendaProtocolo resultado)
    {
        UltimoResultadoVivienda = resultado;
        UltimoMotivoVivienda = resultado.Motivo;
        // A denied exit because the player is not in a house means the server sees them outside,
        // so local interior state is dropped before the early return for denials.
        if (resultado.Operacion == OperacionVivienda.Salir &&
            resultado.Motivo == MotivoOperacionVivienda.NoEstaEnVivienda)
        {
            OlvidarInterior();
        }
        if (resultado.Motivo != MotivoOperacionVivienda.Permitida)
        {
            return;
        }
        switch (resultado.Operacion)
        {
            case OperacionVivienda.AdquirirPersonal:
                ViviendaId = resultado.ViviendaId;
                break;
            // Renouncing clears the ficha, payment state and permissions only when the result
            // refers to the currently tracked house. ViviendaId itself is kept.
            case OperacionVivienda.Renunciar when ViviendaId == resultado.ViviendaId:
                FichaVivienda = null;
                EstadoPagoVivienda = null;
                PermisosVivienda = Array.Empty<VistaPermisoVivienda>();
                break;
            case OperacionVivienda.Salir:
                OlvidarInterior();
                break;
        }
    }

    /// <summary>
    /// Una negativa no deja en pantalla el dato anterior como si fuera el actual:
    /// se borra solo lo que esa misma respuesta venía a responder.
    /// </summary>
    private void OlvidarNegada(DatosVivienda datos)
    {
        switch (datos)
        {
            case DatosFichaVivienda:
                FichaVivienda = null;
                break;
            case DatosViviendasGremio:
                ViviendasGremio = Array.Empty<VistaViviendaPublica>();
                break;
            case DatosViviendasPropias:
                ViviendasPropias = Array.Empty<VistaVivienda>();
                break;
            case DatosPermisosVivienda:
                PermisosVivienda = Array.Empty<VistaPermisoVivienda>();
                break;
            case DatosEstadoPagoVivienda:
                EstadoPagoVivienda = null;
                break;
            case DatosDepositoPersonalVivienda or DatosDepositoGremioVivienda:
                DepositoVivienda = Array.Empty<VistaExistenciaDepositoVivienda>();
                break;
        }
    }

    /// <summary>
    /// Dequeues nothing, so a queued entry request still shows as pending after leaving.
    /// </summary>
    private void OlvidarInterior()
    {
        DentroVivienda = false;
        ViviendaHabitadaId = 0;
        InteriorVivienda = null;
        EntradaPendiente = _consultasInterior.FirstOrDefault(c => c.Entrada).ViviendaId;
    }

    internal void Reiniciar()
    {
        // The interior queue is cleared before OlvidarInterior runs, so the EntradaPendiente it
        // recomputes comes out as 0.
        _consultasInterior.Clear();
        OlvidarInterior();
        ViviendasPropias = Array.Empty<VistaVivienda>();
        ViviendasGremio = Array.Empty<VistaViviendaPublica>();
        FichaVivienda = null;
        PermisosVivienda = Array.Empty<VistaPermisoVivienda>();
        DepositoVivienda = Array.Empty<VistaExistenciaDepositoVivienda>();
        EstadoPagoVivienda = null;
        UltimoResultadoVivienda = null;
        UltimoMotivoVivienda = null;
        ViviendaId = 0;
        DepositoGremioId = 0;
        DepositoEsGremio = false;
        _consultasDeposito.Clear();
    }
}

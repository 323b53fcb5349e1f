/*
 * Payment and compliance snapshot for one dwelling: paid-through date, breach start, last warning
 * and warning count, with an optional consequence date.
 */
namespace MelviVia.Reglas.Protocolo;

public sealed record VistaEstadoPagoVivienda(
    long ViviendaId,
    TipoViviendaProtocolo Tipo,
    DateTimeOffset? MantenimientoPagadoHasta,
    EstadoCumplimientoViviendaProtocolo EstadoCumplimiento,
    DateTimeOffset? IncumplimientoDesde,
    DateTimeOffset? UltimoAvisoEn,
    int AvisosEmitidos,
    DateTimeOffset? ConsecuenciaNoAntesDe = null);

/*
 * Two immutable protocol records for housing data: one shapes a dwelling's interior view, the
 * other a deposited item linked to its origin dwelling.
 */
using MelviVia.Reglas.Vivienda;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Placements come as two lists, ordinary and orphaned.
/// </summary>
public sealed record VistaInteriorVivienda(
    long ViviendaId,
    string PlantillaId,
    int Piso,
    IReadOnlyList<string> Mapa,
    CasillaVivienda Entrada,
    CasillaVivienda SalidaSegura,
    IReadOnlyList<VistaColocacionVivienda> Colocaciones,
    IReadOnlyList<VistaColocacionHuerfanaVivienda> ColocacionesHuerfanas
);

/// <summary>
/// Both owner ids are nullable, and the record itself does not require either one to be set.
/// </summary>
public sealed record VistaExistenciaDepositoVivienda(
    long Id,
    long ViviendaOrigenId,
    Guid ViviendaIdentidad,
    long? PropietarioPersonajeId,
    long? PropietarioGremioId,
    string ObjetoId,
    long Cantidad,
    long? PiezaId,
    short? Variacion,
    int? Durabilidad,
    int? DurabilidadMaxima,
    short Mejora,
    short FallosMejora,
    DateTimeOffset ObtenidoEn,
    DateTimeOffset PerdidoEn
);

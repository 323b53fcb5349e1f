/*
 * Carries one placed housing item: item state such as quantity, durability and upgrades, plus its
 * zone position and placement details.
 */
using MelviVia.Reglas.Vivienda;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Being a positional record, equality compares every field, timestamps included.
/// </summary>
public sealed record VistaColocacionVivienda(
    long Id,
    Guid Identidad,
    long ViviendaId,
    string ObjetoId,
    long Cantidad,
    long? PiezaId,
    short? Variacion,
    int? Durabilidad,
    int? DurabilidadMaxima,
    short Mejora,
    short FallosMejora,
    DateTimeOffset ObtenidoEn,
    string ZonaId,
    int PosX,
    int PosY,
    CategoriaColocacionVivienda Categoria,
    int OcupacionCasilla,
    bool BloqueaPaso,
    bool EmiteLuz,
    long ColocadaPorPersonajeId,
    DateTimeOffset ColocadaEn);

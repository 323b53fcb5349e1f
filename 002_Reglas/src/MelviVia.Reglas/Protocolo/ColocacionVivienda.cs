/*
 * Immutable request records for moving and for picking up a placement, both deriving from
 * PeticionColocacionVivienda and carrying a Motivo string.
 */
using MelviVia.Reglas.Vivienda;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// A move states the whole target: zone, grid coordinates, occupancy and both flags.
/// </summary>
public sealed record PeticionMoverColocacionVivienda(
    long ViviendaId,
    long ColocacionId,
    CategoriaColocacionVivienda Categoria,
    string ZonaId,
    int PosX,
    int PosY,
    int OcupacionCasilla,
    bool BloqueaPaso,
    bool EmiteLuz,
    string Motivo) : PeticionColocacionVivienda;

public sealed record PeticionRecogerColocacionVivienda(long ColocacionId, long Cantidad, string Motivo) : PeticionColocacionVivienda;

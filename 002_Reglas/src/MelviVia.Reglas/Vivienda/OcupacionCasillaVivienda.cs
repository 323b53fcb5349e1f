/*
 * Describes one footprint cell: the integer capacity it consumes, an exclusivity flag and an
 * optional zone Id.
 */
namespace MelviVia.Reglas.Vivienda;

public readonly record struct OcupacionCasillaVivienda(
    CasillaVivienda Casilla,
    int ConsumoCapacidad,
    bool Excluyente,
    string? ZonaId = null);

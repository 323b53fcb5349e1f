/*
 * Describes a layout as a set of cells, a per-cell zone map, and two integer caps,
 * ColocacionesMaximas and LucesMaximas.
 */
using System.Collections.Generic;

namespace MelviVia.Reglas.Vivienda;

public sealed record PlantillaColocacionVivienda(
    IReadOnlySet<CasillaVivienda> CasillasTransitables,
    IReadOnlyDictionary<CasillaVivienda, ZonaCasillaVivienda> Zonas,
    int ColocacionesMaximas,
    int LucesMaximas);

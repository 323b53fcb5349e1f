/*
 * Describes one placement: an Id, a category, its footprint of cell occupations, and an EmiteLuz
 * flag defaulting to false.
 */
using System.Collections.Generic;

namespace MelviVia.Reglas.Vivienda;

public sealed record ColocacionVivienda(
    string Id,
    CategoriaColocacionVivienda Categoria,
    IReadOnlyList<OcupacionCasillaVivienda> Huella,
    bool EmiteLuz = false);

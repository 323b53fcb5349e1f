/*
 * Describes a zone as an Id, an integer Capacidad and the set of allowed placement categories.
 */
using System.Collections.Generic;

namespace MelviVia.Reglas.Vivienda;

public sealed record ZonaCasillaVivienda(
    string Id,
    int Capacidad,
    IReadOnlySet<CategoriaColocacionVivienda> CategoriasPermitidas);

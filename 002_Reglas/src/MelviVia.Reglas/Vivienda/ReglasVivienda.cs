/*
 * Checks housing placements against a template and works out the grace state of a non-compliance.
 * ValidarColocacion tests one candidate against those already placed and returns the first failing
 * reason, in a fixed order: template, candidate shape, repeated id, count and light limits, then
 * per cell walkability, zone, category, exclusivity and capacity. ValidarConstruccion feeds a
 * sequence through it, so each placement is judged only against the ones before it. EvaluarGracia
 * stands apart and maps timestamps and a policy to a state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviVia.Reglas.Vivienda;

public static class ReglasVivienda
{
    public static MotivoColocacionVivienda ValidarColocacion(
        PlantillaColocacionVivienda plantilla,
        IReadOnlyCollection<ColocacionVivienda> colocadas,
        ColocacionVivienda candidata)
    {
        ArgumentNullException.ThrowIfNull(plantilla);
        ArgumentNullException.ThrowIfNull(colocadas);
        ArgumentNullException.ThrowIfNull(candidata);

        // Example: a template with 3 maximum placements and 4 maximum lights is rejected before
        // the candidate is examined.
        if (plantilla.ColocacionesMaximas < 1 || plantilla.LucesMaximas < 0 || plantilla.LucesMaximas > plantilla.ColocacionesMaximas)
        {
            return MotivoColocacionVivienda.PlantillaInvalida;
        }

        // No cell may be listed twice, so the per-cell loop below checks each cell once.
        if (string.IsNullOrWhiteSpace(candidata.Id)
            || candidata.Huella == null
            || candidata.Huella.Count == 0
            || candidata.Huella.Any(o => o.ConsumoCapacidad <= 0)
            || candidata.Huella.Select(o => o.Casilla).Distinct().Count() != candidata.Huella.Count)
        {
            return MotivoColocacionVivienda.ColocacionInvalida;
        }

        if (colocadas.Any(c => c.Id == candidata.Id))
        {
            return MotivoColocacionVivienda.IdentificadorRepetido;
        }

        // Only existing placements are counted: with a maximum of 5 and 5 already placed, the
        // candidate would be the sixth.
        if (colocadas.Count >= plantilla.ColocacionesMaximas)
        {
            return MotivoColocacionVivienda.LimiteColocacionesSuperado;
        }

        // The candidate is included: with LucesMaximas 2, two lit placements plus a lit candidate
        // give 3 > 2.
        if (colocadas.Count(c => c.EmiteLuz) + (candidata.EmiteLuz ? 1 : 0) > plantilla.LucesMaximas)
        {
            return MotivoColocacionVivienda.LimiteLucesSuperado;
        }

        foreach (var ocupacion in candidata.Huella)
        {
            if (!plantilla.CasillasTransitables.Contains(ocupacion.Casilla))
            {
                return MotivoColocacionVivienda.CasillaNoTransitable;
            }

            if (!plantilla.Zonas.TryGetValue(ocupacion.Casilla, out var zona))
            {
                return MotivoColocacionVivienda.FueraDeZona;
            }

            // A null ZonaId accepts whatever zone the cell maps to.
            if (ocupacion.ZonaId != null && ocupacion.ZonaId != zona.Id)
            {
                return MotivoColocacionVivienda.FueraDeZona;
            }

            if (!zona.CategoriasPermitidas.Contains(candidata.Categoria))
            {
                return MotivoColocacionVivienda.CategoriaNoPermitida;
            }

            var ocupaciones = colocadas.SelectMany(c => c.Huella)
                .Where(o => o.Casilla == ocupacion.Casilla)
                .ToList();
            // An exclusive occupation on either side forbids sharing the cell.
            if (ocupaciones.Any(o => o.Excluyente || ocupacion.Excluyente))
            {
                return MotivoColocacionVivienda.Colision;
            }

            // Capacity is per cell: zone capacity 3, existing occupations 1 and 1, and a candidate
            // using 2 give 4 > 3.
            if (ocupaciones.Sum(o => o.ConsumoCapacidad) + ocupacion.ConsumoCapacidad > zona.Capacidad)
            {
                return MotivoColocacionVivienda.CapacidadSuperada;
            }
        }

        return MotivoColocacionVivienda.Valida;
    }

    public static MotivoColocacionVivienda ValidarConstruccion(
        PlantillaColocacionVivienda plantilla,
        IEnumerable<ColocacionVivienda> colocaciones)
    {
        ArgumentNullException.ThrowIfNull(colocaciones);
        // The first placement is checked against an empty list, and an empty sequence returns
        // Valida without touching the template.
        var aceptadas = new List<ColocacionVivienda>();
        foreach (var colocacion in colocaciones)
        {
            var motivo = ValidarColocacion(plantilla, aceptadas, colocacion);
            if (motivo != MotivoColocacionVivienda.Valida)
            {
                return motivo;
            }
            aceptadas.Add(colocacion);
        }
        return MotivoColocacionVivienda.Valida;
    }

    public static ResultadoGraciaVivienda EvaluarGracia(
        DateTimeOffset? incumplimientoDesde,
        DateTimeOffset? ultimoAvisoEn,
        DateTimeOffset ahora,
        PoliticaGraciaVivienda politica)
    {
        if (!politica.EsValida)
        {
            throw new ArgumentOutOfRangeException(nameof(politica));
        }
        if (incumplimientoDesde == null)
        {
            return new ResultadoGraciaVivienda(EstadoGraciaVivienda.AlDia, false, false, false);
        }
        if (ahora < incumplimientoDesde.Value)
        {
            throw new ArgumentOutOfRangeException(nameof(ahora));
        }
        if (ultimoAvisoEn.HasValue && (ultimoAvisoEn.Value < incumplimientoDesde.Value || ultimoAvisoEn.Value > ahora))
        {
            throw new ArgumentOutOfRangeException(nameof(ultimoAvisoEn));
        }

        // Example: with TiempoHastaAviso 24h and GraciaTrasAviso 48h, the state is AntesDelAviso
        // before hour 24, EnGracia from hour 24 and Consecuencia from hour 72.
        var inicioAvisos = incumplimientoDesde.Value + politica.TiempoHastaAviso;
        if (ahora < inicioAvisos)
        {
            return new ResultadoGraciaVivienda(EstadoGraciaVivienda.AntesDelAviso, false, false, false);
        }

        var consecuencia = inicioAvisos + politica.GraciaTrasAviso;
        if (ahora >= consecuencia)
        {
            return new ResultadoGraciaVivienda(EstadoGraciaVivienda.Consecuencia, false, true, true);
        }

        // With IntervaloAvisos 12h and a last notice 10h ago, puedeAvisar is false.
        var puedeAvisar = ultimoAvisoEn == null || ahora - ultimoAvisoEn.Value >= politica.IntervaloAvisos;
        return new ResultadoGraciaVivienda(EstadoGraciaVivienda.EnGracia, puedeAvisar, false, false);
    }
}

/*
 * Two immutable records carry a dwelling's data; the public record repeats the first ten fields of
 * the full record in the same order, and the full record adds six activity, maintenance and
 * compliance fields.
 */
using System;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Leaves out the activity, maintenance and compliance fields.
/// </summary>
public sealed record VistaViviendaPublica(
    long Id,
    Guid Identidad,
    string PlantillaId,
    string PuertaId,
    UsoViviendaProtocolo Uso,
    TipoViviendaProtocolo Tipo,
    long? PropietarioPersonajeId,
    long? PropietarioGremioId,
    string NombrePropietario,
    DateTimeOffset CreadaEn);

/// <summary>
/// Value equality compares all sixteen positional values, nullable timestamps and warning count
/// included.
/// </summary>
public sealed record VistaVivienda(
    long Id,
    Guid Identidad,
    string PlantillaId,
    string PuertaId,
    UsoViviendaProtocolo Uso,
    TipoViviendaProtocolo Tipo,
    long? PropietarioPersonajeId,
    long? PropietarioGremioId,
    string NombrePropietario,
    DateTimeOffset CreadaEn,
    DateTimeOffset UltimaActividadEn,
    DateTimeOffset? MantenimientoPagadoHasta,
    EstadoCumplimientoViviendaProtocolo EstadoCumplimiento,
    DateTimeOffset? IncumplimientoDesde,
    DateTimeOffset? UltimoAvisoEn,
    int AvisosEmitidos);

/*
 * Immutable positional records with value-based equality. VistaFichaGremio nests a read-only list
 * of VistaMiembroGremio; the other records stand alone.
 */
using System;
using System.Collections.Generic;
using MelviVia.Reglas.Gremios;

namespace MelviVia.Reglas.Protocolo;

public sealed record ResultadoOperacionGremioProtocolo(
    OperacionGremio Operacion,
    MotivoOperacionGremio Motivo,
    long GremioId);

public sealed record VistaMiembroGremio(
    long PersonajeId,
    string NombrePersonaje,
    long RangoId,
    string NombreRango,
    DateTimeOffset IngresoEn);

/// <summary>
/// Record equality compares Miembros with the list's own Equals. For a List&lt;T&gt; that is
/// reference equality, so two sheets holding equal members in separate lists are unequal.
/// </summary>
public sealed record VistaFichaGremio(
    long Id,
    Guid Identidad,
    string Nombre,
    DateTimeOffset CreadoEn,
    long LiderPersonajeId,
    IReadOnlyList<VistaMiembroGremio> Miembros);

public sealed record VistaRangoGremio(
    long GremioId,
    long Id,
    string Nombre,
    PermisosRangoGremio Permisos,
    DateTimeOffset CreadoEn);

public sealed record VistaLimiteRetiradaGremio(
    long GremioId,
    long RangoId,
    string ObjetoId,
    long CantidadMaxima,
    TimeSpan Periodo);

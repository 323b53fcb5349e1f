/*
 * Immutable result pairing an operation and its reason with optional ids, a remaining count, a
 * date and a position.
 */
using System;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Omitted fields stay zero, an empty Guid or null.
/// </summary>
public sealed record ResultadoOperacionViviendaProtocolo(
    OperacionVivienda Operacion,
    MotivoOperacionVivienda Motivo,
    long ViviendaId = 0,
    long ColocacionId = 0,
    long CantidadRestante = 0,
    Guid Identidad = default,
    DateTimeOffset? MantenimientoPagadoHasta = null,
    int Piso = 0,
    int PosX = 0,
    int PosY = 0);

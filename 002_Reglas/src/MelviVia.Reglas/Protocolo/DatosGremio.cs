using System;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Item del almacén gremial en la respuesta.</summary>
public sealed record VistaExistenciaAlmacenGremio(
    long Id,
    long GremioId,
    string ObjetoId,
    long Cantidad,
    long? PiezaId,
    string Vinculacion,
    short? Variacion,
    int? Durabilidad,
    int? DurabilidadMaxima,
    short Mejora,
    short FallosMejora,
    DateTimeOffset ObtenidoEn,
    DateTimeOffset DepositadoEn);

/// <summary>Invitación en curso para un personaje.</summary>
public sealed record VistaInvitacionGremio(
    long GremioId,
    Guid IdentidadGremio,
    string NombreGremio,
    long InvitadoPorPersonajeId,
    string NombreInvitador,
    long RangoId,
    string NombreRango,
    DateTimeOffset CreadaEn,
    DateTimeOffset CaducaEn);

/// <summary>
/// Cuerpo de los paquetes de gremio. Jerarquía abstracta cuyo subtipo se indica en `Tipo`,
/// junto con el motivo del resultado de la operación.
/// </summary>
public abstract record DatosGremio(
    TipoDatosGremio Tipo,
    MotivoOperacionGremio Motivo) : IEquatable<DatosGremio>;

/// <summary>Respuesta con la ficha de un gremio y el motivo del resultado.</summary>
public sealed record DatosFichaGremio(
    MotivoOperacionGremio MotivoResultado,
    VistaFichaGremio? Ficha) : DatosGremio(TipoDatosGremio.Ficha, MotivoResultado);

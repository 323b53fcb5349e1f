namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Petición de un cliente sobre el gremio de su personaje.
/// </summary>
public abstract record PeticionGremio;

/// <param name="Consulta">Lo que pide el cliente al abrir la información.</param>
/// <param name="GremioId">El gremio consultado.</param>
public sealed record PeticionConsultaGremio(
    ConsultaGremio Consulta,
    long GremioId) : PeticionGremio;

/// <summary>Pide las invitaciones pendientes del personaje.</summary>
public sealed record PeticionInvitacionesGremio : PeticionGremio;

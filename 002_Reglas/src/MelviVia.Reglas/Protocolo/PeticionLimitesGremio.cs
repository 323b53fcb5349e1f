namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Solicita los límites del gremio indicado para un rango.
/// </summary>
public sealed record PeticionLimitesGremio(
    long GremioId,
    long RangoId) : PeticionGremio;

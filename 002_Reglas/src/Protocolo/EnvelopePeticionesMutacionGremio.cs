namespace MelviVia.Reglas.Protocolo;

public sealed record PeticionEliminarRangoGremio(long GremioId, long RangoId, string Motivo) : PeticionGremio;

public sealed record PeticionConfigurarLimiteGremio(
    AccionConfiguracionLimiteGremio Accion,
    long GremioId,
    long RangoId,
    MelviVia.Reglas.Gremios.LimiteRetiradaGremio Limite,
    string Motivo) : PeticionGremio;

public sealed record PeticionQuitarLimiteGremio(
    long GremioId,
    long RangoId,
    string ObjetoId,
    string Motivo) : PeticionGremio;

public sealed record PeticionTransferenciaAlmacenGremio(
    AccionTransferenciaAlmacenGremio Accion,
    long GremioId,
    long ExistenciaId,
    long Cantidad,
    string Motivo) : PeticionGremio;

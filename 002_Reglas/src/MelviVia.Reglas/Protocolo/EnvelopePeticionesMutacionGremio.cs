/*
 * Immutable positional records, each deriving from PeticionGremio, describe one mutation request
 * on a Gremio by its ids, any payload and a free-text Motivo. Where several operations share a
 * shape, an Accion enum field selects which one applies.
 */
namespace MelviVia.Reglas.Protocolo;

public sealed record PeticionEliminarRangoGremio(long GremioId, long RangoId, string Motivo) : PeticionGremio;

/// <summary>
/// Accion selects the configuration operation, applied with Limite to the rango RangoId.
/// </summary>
public sealed record PeticionConfigurarLimiteGremio(
    AccionConfiguracionLimiteGremio Accion,
    long GremioId,
    long RangoId,
    MelviVia.Reglas.Gremios.LimiteRetiradaGremio Limite,
    string Motivo) : PeticionGremio;

/// <summary>
/// The limit to remove is identified by ObjetoId within RangoId, not by a whole
/// LimiteRetiradaGremio.
/// </summary>
public sealed record PeticionQuitarLimiteGremio(
    long GremioId,
    long RangoId,
    string ObjetoId,
    string Motivo) : PeticionGremio;

/// <summary>
/// One shape serves every AccionTransferenciaAlmacenGremio value, with ExistenciaId and Cantidad as
/// the payload.
/// </summary>
public sealed record PeticionTransferenciaAlmacenGremio(
    AccionTransferenciaAlmacenGremio Accion,
    long GremioId,
    long ExistenciaId,
    long Cantidad,
    string Motivo) : PeticionGremio;

/// <summary>
/// Unlike the other requests, it carries no GremioId, only the Nombre.
/// </summary>
public sealed record PeticionCrearGremio(string Nombre, string Motivo) : PeticionGremio;

public sealed record PeticionAccionGremio(AccionGremio Accion, long GremioId, string Motivo) : PeticionGremio;

public sealed record PeticionAccionMiembroGremio(
    AccionMiembroGremio Accion,
    long GremioId,
    long MiembroId,
    string Motivo) : PeticionGremio;

/// <summary>
/// Accion selects the operation applied to the MiembroId and RangoId pair.
/// </summary>
public sealed record PeticionAsignacionRangoGremio(
    AccionAsignacionRangoGremio Accion,
    long GremioId,
    long MiembroId,
    long RangoId,
    string Motivo) : PeticionGremio;

/// <summary>
/// It has no RangoId, because the rango is created here with its Nombre and Permisos.
/// </summary>
public sealed record PeticionCrearRangoGremio(
    long GremioId,
    string Nombre,
    MelviVia.Reglas.Gremios.PermisosRangoGremio Permisos,
    string Motivo) : PeticionGremio;

public sealed record PeticionCambiarNombreRangoGremio(
    long GremioId,
    long RangoId,
    string Nombre,
    string Motivo) : PeticionGremio;

public sealed record PeticionCambiarPermisosRangoGremio(
    long GremioId,
    long RangoId,
    MelviVia.Reglas.Gremios.PermisosRangoGremio Permisos,
    string Motivo) : PeticionGremio;

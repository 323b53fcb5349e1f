namespace MelviVia.Reglas.Protocolo;

/// <summary>Pide conceder, cambiar o retirar un permiso sobre una vivienda.</summary>
public sealed record PeticionGestionarPermisoVivienda(
    AccionGestionPermisoVivienda Accion,
    long ViviendaId,
    SolicitudPermisoViviendaProtocolo Permiso,
    string Motivo) : PeticionVivienda;

/// <summary>Base de las peticiones sobre el depósito de objetos que quedaron en una vivienda.</summary>
public abstract record PeticionDepositoVivienda : PeticionVivienda;

/// <summary>
/// Lists the deposit of the identity making the request, so it carries no id.
/// </summary>
public sealed record PeticionListarDepositoPersonalVivienda : PeticionDepositoVivienda;

public sealed record PeticionListarDepositoGremioVivienda(long GremioId) : PeticionDepositoVivienda;

/// <summary>
/// Takes Cantidad units out of one deposit entry; Motivo travels as given.
/// </summary>
public sealed record PeticionRecuperarDepositoVivienda(
    long DepositoId,
    long Cantidad,
    string Motivo) : PeticionDepositoVivienda;

/// <summary>Base de las consultas de vivienda; cada una nombra la identidad que consulta.</summary>
public abstract record PeticionConsultaVivienda : PeticionVivienda;

public sealed record PeticionFichaVivienda(long ViviendaId) : PeticionConsultaVivienda;

/// <summary>
/// Without an id, it asks about the homes of the identity that makes the query.
/// </summary>
public sealed record PeticionViviendasPropias : PeticionConsultaVivienda;

public sealed record PeticionViviendasGremio(long GremioId) : PeticionConsultaVivienda;

public sealed record PeticionInteriorVivienda(long ViviendaId) : PeticionConsultaVivienda;

public sealed record PeticionEstadoPagoVivienda(long ViviendaId) : PeticionConsultaVivienda;

public sealed record PeticionPermisosVivienda(long ViviendaId) : PeticionConsultaVivienda;

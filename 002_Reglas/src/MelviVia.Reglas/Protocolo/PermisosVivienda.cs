/*
 * Immutable permission query naming a subject through nullable character and guild ids, a scope, a
 * zone, an optional placement and an action.
 */
namespace MelviVia.Reglas.Protocolo;

public sealed record SolicitudPermisoViviendaProtocolo(
    long? SujetoPersonajeId,
    long? SujetoGremioId,
    AlcancePermisoViviendaProtocolo Alcance,
    string ZonaId,
    long? ColocacionId,
    AccionPermisoViviendaProtocolo Accion);

/*
 * Immutable record of one housing permission grant: optional character or guild subject, scope,
 * zone, optional placement, action, grantor and time.
 */
namespace MelviVia.Reglas.Protocolo;

public sealed record VistaPermisoVivienda(
    long Id,
    long ViviendaId,
    long? SujetoPersonajeId,
    long? SujetoGremioId,
    AlcancePermisoViviendaProtocolo Alcance,
    string ZonaId,
    long? ColocacionId,
    AccionPermisoViviendaProtocolo Accion,
    long ConcedidoPorPersonajeId,
    DateTimeOffset ConcedidoEn);

namespace MelviVia.Reglas.Social;

/// <summary>Mensaje de chat ya aceptado: remitente, canal, texto, instante y destinatario privado.</summary>
public sealed record MensajeChat(
    long CuentaId,
    string Nombre,
    CanalChat Canal,
    string Texto,
    DateTimeOffset Momento,
    long DestinatarioId,
    string DestinatarioNombre);

/// <summary>Instantánea social del jugador: preferencias, amigos y solicitudes recibidas.</summary>
public sealed record EstadoSocial(
    PreferenciasSociales Preferencias,
    IReadOnlyList<VistaAmigo> Amigos,
    IReadOnlyList<VistaSolicitudAmistad> SolicitudesRecibidas);

/// <summary>Amigo visible según las preferencias de visibilidad que él eligió.</summary>
public sealed record VistaAmigo(
    long CuentaId,
    string Nombre,
    bool EnLinea,
    string UbicacionClave,
    ActividadSocial Actividad,
    long PersonajeId,
    int Nivel,
    string Vocacion,
    long UltimaConexionUnixMs,
    string GremioNombre,
    string Nota);

/// <summary>Solicitud de amistad pendiente de respuesta.</summary>
public sealed record VistaSolicitudAmistad(long CuentaId, string Nombre, long SolicitadaEnUnixMs);

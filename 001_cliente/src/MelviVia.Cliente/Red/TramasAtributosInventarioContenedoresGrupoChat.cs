namespace MelviVia.Cliente.Red;

using MelviVia.Reglas.Social;

/// <summary>Vista actualizada de un contenedor.</summary>
internal sealed record TramaContenedor(MelviVia.Reglas.Protocolo.VistaContenedor Vista)
    : TramaDelServidor(MelviVia.Reglas.Protocolo.TipoMensaje.Contenedor);

/// <summary>El servidor confirma que un movimiento de items entre contenedores se ejecutó.</summary>
internal sealed record TramaMovimientoContenedorConfirmado(
    MelviVia.Reglas.Protocolo.ConfirmacionMovimientoContenedor Confirmacion
) : TramaDelServidor(MelviVia.Reglas.Protocolo.TipoMensaje.MovimientoContenedorConfirmado);

/// <summary>Estado del grupo del receptor (completo o vacío=null si no tiene).</summary>
internal sealed record TramaEstadoGrupo(MelviVia.Reglas.Protocolo.VistaGrupo? Grupo)
    : TramaDelServidor(MelviVia.Reglas.Protocolo.TipoMensaje.EstadoGrupo);

/// <summary>Alguien invitó al jugador a su grupo.</summary>
internal sealed record TramaInvitacionGrupo(long DeQuien, string Nombre)
    : TramaDelServidor(MelviVia.Reglas.Protocolo.TipoMensaje.InvitacionGrupo);

/// <summary>Mensaje de chat entrante.</summary>
internal sealed record TramaDijo(CanalChat Canal, long Quien, string Nombre, string Texto)
    : TramaDelServidor(MelviVia.Reglas.Protocolo.TipoMensaje.Dijo);

/// <summary>Un mensaje de chat llegó desde el servidor (estructura completa).</summary>
internal sealed record TramaChatRecibido(MelviVia.Reglas.Social.MensajeChat Mensaje)
    : TramaDelServidor(MelviVia.Reglas.Protocolo.TipoMensaje.MensajeChatRecibido);

/// <summary>Lista de cuentas bloqueadas por el jugador.</summary>
internal sealed record TramaBloqueados(IReadOnlyList<long> Cuentas)
    : TramaDelServidor(MelviVia.Reglas.Protocolo.TipoMensaje.Bloqueados);

/// <summary>El servidor confirmó que la denuncia se levantó (id devuelto).</summary>
internal sealed record TramaDenunciaRecibida(long DenunciaId)
    : TramaDelServidor(MelviVia.Reglas.Protocolo.TipoMensaje.DenunciaRecibida);

using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

/// <summary>Mensaje de chat tal como lo muestra el cliente.</summary>
public sealed record MensajeChatVista(
    CanalChat Canal,
    long Quien,
    string Nombre,
    string Texto,
    DateTimeOffset Momento,
    long DestinatarioId,
    string DestinatarioNombre,
    ulong RecibidoMs = 0);

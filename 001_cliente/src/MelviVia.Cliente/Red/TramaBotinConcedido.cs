namespace MelviVia.Cliente.Red;

using Protocolo = MelviVia.Reglas.Protocolo;

/// <summary>Botín concedido como ítem propio del personaje: id del objeto y cantidad.</summary>
internal sealed record TramaBotinConcedido(string ObjetoId, long Cantidad)
    : TramaDelServidor(Protocolo.TipoMensaje.BotinConcedido);

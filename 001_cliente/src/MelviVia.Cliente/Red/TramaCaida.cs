namespace MelviVia.Cliente.Red;

using Protocolo = MelviVia.Reglas.Protocolo;

/// <summary>Caída del personaje: la trama aporta la clave del aviso, la experiencia perdida
/// y, si lo hay, el vencedor.</summary>
internal sealed record TramaCaida(string AvisoClave, long ExperienciaPerdida, string Vencedor)
    : TramaDelServidor(Protocolo.TipoMensaje.Caida);

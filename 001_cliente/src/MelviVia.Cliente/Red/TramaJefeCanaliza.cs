namespace MelviVia.Cliente.Red;

using Protocolo = MelviVia.Reglas.Protocolo;

/// <summary>Jefe arranca una canalización. <see cref="Milisegundos"/> es el periodo en ms.
/// <para><see cref="Plazo"/>: plazo del servidor asociado a la canalización.</para></summary>
internal sealed record TramaJefeCanaliza(long Id, string AvisoClave, int Milisegundos,
    Protocolo.PlazoServidor Plazo = default)
    : TramaDelServidor(Protocolo.TipoMensaje.JefeCanaliza);

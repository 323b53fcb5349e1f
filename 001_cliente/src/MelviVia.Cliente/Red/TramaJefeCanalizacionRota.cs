namespace MelviVia.Cliente.Red;

using Protocolo = MelviVia.Reglas.Protocolo;

/// <summary>Canalización de jefe interrumpida.</summary>
internal sealed record TramaJefeCanalizacionRota(long Id)
    : TramaDelServidor(Protocolo.TipoMensaje.JefeCanalizacionRota);

namespace MelviVia.Cliente.Red;

using Protocolo = MelviVia.Reglas.Protocolo;

/// <summary>Jefe ha pasado a la fase siguiente: id del jefe, clave de su nombre y clave
/// del aviso.</summary>
internal sealed record TramaJefeCambiaFase(long Id, string NombreClave, string AvisoClave)
    : TramaDelServidor(Protocolo.TipoMensaje.JefeCambiaFase);

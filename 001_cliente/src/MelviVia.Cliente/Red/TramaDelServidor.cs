using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>Base de toda trama ya decodificada que llega del servidor: su tipo de mensaje.</summary>
internal abstract record TramaDelServidor(TipoMensaje Tipo);

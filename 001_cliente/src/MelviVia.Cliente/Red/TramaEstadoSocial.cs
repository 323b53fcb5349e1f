using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El estado social — rango, facción, casta, la escala específica de la
/// facción y la lista de acciones disponibles — todo bajo
/// el único tipo de mensaje del servidor sin retorno de la rebanada: la
/// respuesta a <see cref="TipoMensaje.PedirAmigos"/> y el
/// difusión fire-and-forget posterior a <see cref="TipoMensaje.RealizarAccionSocial"/>
/// tienen la misma forma.
/// El receptor del difusión posterior es el usuario cuya cadena de plantillas
/// contiene el evento — para un evento restringido a un punto, el que
/// está en ese punto; para un masivo (una actualización de temporada),
/// todo usuario conectado. Sin valor por revelar del peer — el estado vigente del
/// propio usuario se conoce ya por login o aceptación de hermandad.
/// </summary>
internal sealed record TramaEstadoSocial(EstadoSocial Estado)
    : TramaDelServidor(TipoMensaje.EstadoSocial);

/// <summary>
/// Confirmación del éxito de una acción social — el
/// cliente deshabilita el ícono afectado y espera la actualización del
/// estado (la <see cref="TramaEstadoSocial"/> siguiente por la sintaxis
/// normalizada de plantillas que el servidor garantiza, sin una simulación
/// del siguiente estado local — no hay fórmula de la escala en el
/// cliente que duplicar).
/// </summary>
/// <param name="Clave">Clave de la acción confirmada.</param>
internal sealed record TramaAccionSocialConfirmada(string Clave)
    : TramaDelServidor(TipoMensaje.AccionSocialConfirmada);

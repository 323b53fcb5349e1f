using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La solicitud del servidor al cliente para confirmar una interacción
/// (<see cref="TipoMensaje.ConfirmacionInteraccionRequerida"/>) — el diálogo con el NPC
/// (cabecera, cuerpo, selector Aceptar/Rechazar)
/// cuando la interacción del punto o de la hermandad lleva uno compuesto
/// por el mapa; <c>TextoDialogo</c> ausente mantiene la confirmación
/// genérica y, en el encargo de hermandad, el texto concatenado del evento.
/// </summary>
/// <param name="Solicitud">
/// La interacción puesta en pausa, su origen (el punto o el premio del
/// evento) y el diálogo compuesto, si lo hay.
/// </param>
internal sealed record TramaConfirmacionInteraccion(SolicitudConfirmacionInteraccion Solicitud)
    : TramaDelServidor(TipoMensaje.ConfirmacionInteraccionRequerida);

/// <summary>
/// El resultado de una interacción completada del lado del servidor —
/// qué se ganó, el objeto con la sorpresa revelada y el estado social
/// actualizado, si el avance cruzó de chapa.
/// </summary>
/// <param name="Resultado">
/// El bien y la sorpresa revelada, el estado social que sigue — el visible
/// o la versión con el rango secreto, según <c>AvisarPromocionEnRangoSecreto</c>
/// del resultado — y el efecto narrativo o de progresión resuelto — texto
/// y/u objetos otorgados.
/// </param>
internal sealed record TramaInteraccionCompletada(ResultadoInteraccion Resultado)
    : TramaDelServidor(TipoMensaje.InteraccionCompletada);

using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El estado del examen de grado en curso — el mensaje
/// <see cref="TipoMensaje.Examen"/> — la
/// respuesta a <c>INICIAR_INTERACCION</c> cuando el punto es la academia de
/// la facción del usuario y el usuario no ha cerrado ya su progresión.
/// La respuesta vacía (el usuario no
/// tiene casta de la progresión vigente) llega con todas las preguntas en
/// null y la diana intacta.
/// </summary>
/// <param name="Vista">
/// La vista del examen en curso — la cadena secreta de preguntas, con cuál
/// aparece cada diana, cuál pide veracidad u opciones, y la puntuación
/// asignada por la respuesta correcta.
/// </param>
internal sealed record TramaExamen(VistaExamen Vista)
    : TramaDelServidor(TipoMensaje.Examen);

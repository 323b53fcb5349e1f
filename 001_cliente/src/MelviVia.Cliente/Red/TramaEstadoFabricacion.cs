using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El estado de fabricación del comercio vigente por el elaborador
/// — la respuesta a <see cref="TipoMensaje.ConsultarFabricacion"/>
/// y la difusión fire-and-forget tras cada toque ejecutado con éxito;
/// ocupado, también en el rechazo por ocupado de un toque — el resultado
/// en firme para <see cref="TipoMensaje.SolicitarEstadoOcupado"/>, sin el
/// rechazo vacío que el encargo oficial deja en el punto.
/// </summary>
/// <param name="Vista">
/// Lo vigente de cada elaboración — estado, progreso hacia el afinamiento
/// y demás; además, con más precisión la modificación aplicada en el
/// reparto de una elaboración llegando a su fase final, para la
/// notificación, como nota al pie y no como componente del
/// reporte en el orden de la tupla.
/// </param>
internal sealed record TramaEstadoFabricacion(VistaFabricacion Vista)
    : TramaDelServidor(TipoMensaje.EstadoFabricacion);

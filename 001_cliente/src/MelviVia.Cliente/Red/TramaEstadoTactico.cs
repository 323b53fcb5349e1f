using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La consulta del estado de configuraciones tácticas guardadas de un usuario
/// — la respuesta a la consulta al entrar a una zona poscombate
/// (gestión plena o difusión de eventos pasivos); la misma respuesta llega
/// fire-and-forget tras el alta o la baja de una configuración,
/// igual que la propia de los eventos pasivos.
/// El reconocimiento de activa y el no dar descripción al que no la tiene
/// no están aquí — llegan por el estado ambiental (la habilidad launch-ready
/// y el estado del usuario).
/// </summary>
/// <param name="Tactica">
/// El estado vigente de las tácticas propias para la pantalla de
/// configuración.
/// </param>
internal sealed record TramaEstadoTactico(ConfiguracionTactica Tactica)
    : TramaDelServidor(TipoMensaje.EstadoTactico);

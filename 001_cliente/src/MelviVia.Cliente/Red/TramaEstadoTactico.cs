using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La consulta del estado de configuraciones tácticas guardadas de un usuario
/// (<c>10.99</c>) — la respuesta a la consulta al entrar a una zona poscombate
/// (gestión plena o difusión de eventos pasivos, ver
/// <c>SERVIDOR/DIRECTIVO_POSCOMBATE_ACCESO.md</c>); la misma respuesta llega
/// fire-and-forget tras el alta o la baja de una configuración
/// (<c>10.61</c>), igual que la propia de los eventos pasivos.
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

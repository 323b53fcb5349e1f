using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El servidor cambió la apariencia de una entidad ya visible.
/// </summary>
internal sealed record TramaAparienciaCambiada(
    long Id,
    AparienciaPersonaje Apariencia)
    : TramaDelServidor(TipoMensaje.AparienciaCambiada);

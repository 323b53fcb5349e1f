/*
 * Carries a ConfirmacionFabricacion payload as a TramaDelServidor tagged
 * TipoMensaje.ResultadoFabricacion.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaResultadoFabricacion(ConfirmacionFabricacion Resultado) : TramaDelServidor(TipoMensaje.ResultadoFabricacion);

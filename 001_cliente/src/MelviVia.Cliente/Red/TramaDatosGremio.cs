/*
 * Carries a DatosGremio payload as a TramaDelServidor tagged TipoMensaje.DatosGremio.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaDatosGremio(DatosGremio Datos) : TramaDelServidor(TipoMensaje.DatosGremio);

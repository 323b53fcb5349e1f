/*
 * Carries a DatosVivienda payload as a TramaDelServidor tagged TipoMensaje.DatosVivienda.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaDatosVivienda(DatosVivienda Datos) : TramaDelServidor(TipoMensaje.DatosVivienda);

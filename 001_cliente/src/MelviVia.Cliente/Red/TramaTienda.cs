/*
 * Carries a VistaTienda payload as a TramaDelServidor tagged TipoMensaje.Tienda.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaTienda(VistaTienda Vista) : TramaDelServidor(TipoMensaje.Tienda);

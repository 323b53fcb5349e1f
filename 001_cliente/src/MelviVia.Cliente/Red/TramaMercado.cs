/*
 * Carries a VistaMercado payload as a TramaDelServidor tagged TipoMensaje.Mercado.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaMercado(VistaMercado Vista) : TramaDelServidor(TipoMensaje.Mercado);

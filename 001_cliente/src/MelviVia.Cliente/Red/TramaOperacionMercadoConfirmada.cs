/*
 * Carries a ConfirmacionMercado payload as a TramaDelServidor tagged
 * TipoMensaje.OperacionMercadoConfirmada.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaOperacionMercadoConfirmada(ConfirmacionMercado Confirmacion) : TramaDelServidor(TipoMensaje.OperacionMercadoConfirmada);

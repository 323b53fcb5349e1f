/*
 * Carries a ResultadoOperacionViviendaProtocolo payload as a TramaDelServidor tagged
 * TipoMensaje.ResultadoOperacionVivienda.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaResultadoVivienda(ResultadoOperacionViviendaProtocolo Resultado) : TramaDelServidor(TipoMensaje.ResultadoOperacionVivienda);

/*
 * Carries a ResultadoOperacionGremioProtocolo payload as a TramaDelServidor tagged
 * TipoMensaje.ResultadoOperacionGremio.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaResultadoGremio(ResultadoOperacionGremioProtocolo Resultado) : TramaDelServidor(TipoMensaje.ResultadoOperacionGremio);

/*
 * Holds one entity Id like TramaEntidadDesaparece; only its TipoMensaje.EntidadMuere tag tells the
 * two apart.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaEntidadMuere(
    long Id)
    : TramaDelServidor(TipoMensaje.EntidadMuere);

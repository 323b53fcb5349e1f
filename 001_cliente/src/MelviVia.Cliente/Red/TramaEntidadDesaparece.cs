/*
 * Immutable record holding one entity Id, handed to TramaDelServidor with the
 * TipoMensaje.EntidadDesaparece tag.
 */
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaEntidadDesaparece(
    long Id)
    : TramaDelServidor(TipoMensaje.EntidadDesaparece);

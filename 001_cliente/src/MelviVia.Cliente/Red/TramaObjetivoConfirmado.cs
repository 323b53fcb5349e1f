using System.Collections.Immutable;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>Confirmación de un objetivo fijado (0x82).</summary>
internal sealed record TramaObjetivoConfirmado(ConfirmacionObjetivo Resultado)
    : TramaDelServidor(TipoMensaje.ObjetivoConfirmado);

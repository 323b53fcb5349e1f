using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Destino común de los mensajes del cliente.
/// </summary>
internal interface IEmisorTramas
{
    bool Enviar(EscritorBinario mensaje);
}

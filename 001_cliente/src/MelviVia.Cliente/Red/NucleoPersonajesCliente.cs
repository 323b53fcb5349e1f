using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El ciclo de personajes del cliente: lo que reclama la peticion en vuelo. La peticion en vuelo es unica:
/// pedir otra mientras hay una en <see cref="Pendiente"/> es un error.
/// </summary>
internal sealed class NucleoPersonajesCliente
{
    internal PeticionPersonajes? Pendiente { get; private set; }

    // El id a marcar como vigente cuando llegue la respuesta a una seleccion; 0 cuando no hay nada que
    // adelantar (una recuperacion).
    internal long SeleccionPendiente { get; private set; }

    /// <summary>Manda la peticion y deja este proposito esperando su lista; una segunda hasta entonces es un cliente corrupto.</summary>
    internal bool Pedir(EscritorBinario mensaje, PeticionPersonajes proposito, IEmisorTramas emisor, long personajeId = 0)
    {
        ArgumentNullException.ThrowIfNull(mensaje);
        ArgumentNullException.ThrowIfNull(emisor);

        // A second request while one is in flight throws before anything is sent, so nothing
        // reaches the emitter.
        if (Pendiente is not null)
            throw new InvalidOperationException(
                $"ya hay una peticion de personajes pendiente: {Pendiente}.");

        // Pendiente is only set after a successful send. A failed send leaves no request waiting
        // and returns false.
        if (!emisor.Enviar(mensaje))
            return false;

        Pendiente = proposito;
        // Only a selection keeps the character id. Any other purpose resets it to 0, so a stale id
        // is never carried forward.
        SeleccionPendiente = proposito == PeticionPersonajes.Seleccion ? personajeId : 0L;

        return true;
    }

    /// <summary>
    /// La lista que ha llegado. Recibir una lista sin haber pedido ninguna es un servidor corrupto y se rompe
    /// contra su contrato.
    /// </summary>
    internal PeticionPersonajes RecibirLista()
    {
        // Only a pending Lista or Creacion is answered by a list. A pending Seleccion, or no
        // request at all, throws and leaves Pendiente as it was.
        if (Pendiente is not (PeticionPersonajes.Lista or PeticionPersonajes.Creacion))
            throw new InvalidOperationException(
                $"una lista no responde a la peticion pendiente {Pendiente?.ToString() ?? "ninguna"}.");

        PeticionPersonajes proposito = Pendiente.Value;

        Pendiente = null;

        return proposito;
    }

    /// <summary>
    /// El mundo confirma la seleccion que esta en vuelo. Si el cliente ya estaba en el mundo y no hay nada
    /// en vuelo devuelve <c>false</c>; cualquier otra peticion que no sea una seleccion es un error.
    /// </summary>
    internal bool AutorizarEntradaMundo(bool yaEstabaEnMundo = false)
    {
        // A world confirmation with nothing in flight is tolerated only when the client was
        // already in the world.
        if (yaEstabaEnMundo && Pendiente is null)
            return false;

        if (Pendiente != PeticionPersonajes.Seleccion)
            throw new InvalidOperationException(
                $"el mundo no responde a la peticion pendiente {Pendiente?.ToString() ?? "ninguna"}.");

        Pendiente = null;
        SeleccionPendiente = 0;

        return true;
    }

    /// <summary>La peticion en vuelo se la lleva un rechazo suyo y se la devuelve a quien aplica.</summary>
    internal PeticionPersonajes? RecibirRechazo()
    {
        // Returns null when nothing was pending; the selection id is cleared either way.
        PeticionPersonajes? peticion = Pendiente;

        Pendiente = null;
        SeleccionPendiente = 0;

        return peticion;
    }

    /// <summary>Con la conexion perdida la respuesta no llegara: se olvida la peticion.</summary>
    internal void SocketCaido()
    {
        Pendiente = null;
        SeleccionPendiente = 0;
    }
}

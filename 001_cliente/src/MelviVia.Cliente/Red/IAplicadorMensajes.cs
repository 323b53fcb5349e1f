namespace MelviVia.Cliente.Red;

/// <summary>
/// Destino en el que se aplican las tramas decodificadas del servidor.
/// </summary>
internal interface IAplicadorMensajes
{
    void Aplicar(TramaDelServidor trama);
}

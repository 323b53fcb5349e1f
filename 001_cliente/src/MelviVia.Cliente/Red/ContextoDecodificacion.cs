using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El contexto que el cliente aplica al decodificar los mensajes del servidor.
/// </summary>
internal readonly record struct ContextoDecodificacion(
    MapaZona Mapa,
    // El id propio del jugador, para los mensajes que lo necesitan.
    long IdPropio = 0);

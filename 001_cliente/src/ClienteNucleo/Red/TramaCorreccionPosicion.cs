using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El servidor ha rechazado un movimiento del jugador: vuelve a su posición tile
/// autoritativa.
/// </summary>
internal sealed record TramaCorreccionPosicion(
    int X,
    int Y,
    Direccion Orientacion,
    long? Secuencia,
    int Aceleracion,
    long DuracionAceleracionMs,
    PlazoServidor Plazo)
    : TramaDelServidor(TipoMensaje.CorreccionPosicion);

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
    long? Secuencia = null,
    int Aceleracion = 0,
    long DuracionAceleracionMs = 0,
    PlazoServidor Plazo = default)
    : TramaDelServidor(TipoMensaje.CorreccionPosicion);

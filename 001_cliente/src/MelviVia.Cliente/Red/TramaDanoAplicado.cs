using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Trama de dominio que el servidor manda al cliente cuando ha resuelto un golpe.
/// </summary>
/// <param name="AtacanteId">Entidad que asestó el golpe.</param>
/// <param name="ObjetivoId">Entidad que lo ha recibido.</param>
/// <param name="Cantidad">Puntos de vida que ha perdido el objetivo.</param>
/// <param name="Afinidad">Qué tan bien acertó el atacante contra el objetivo.</param>
/// <param name="TipoGolpe">
/// Si el golpe es de cuerpo a cuerpo o del arma a distancia del personaje.
/// </param>
internal sealed record TramaDanoAplicado(
    long AtacanteId,
    long ObjetivoId,
    int Cantidad,
    Afinidad Afinidad,
    TipoDano TipoGolpe = TipoDano.Corte)
    : TramaDelServidor(TipoMensaje.DanoAplicado);

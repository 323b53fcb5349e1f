namespace MelviVia.Reglas.Progresion;

/// <summary>
/// Resultado de las reglas de progresión: nivel, vida y daño por segundo
/// del jugador.
/// </summary>
public sealed record PerfilJugador(int Nivel, int Vida, double DanoPorSegundo);

namespace MelviVia.Reglas.Progresion;

/// <summary>
/// Banda de combate objetivo (segundos). Una métrica por dirección, no un
/// promedio.
/// </summary>
public sealed record BandaCombate(
    double SegundosParaMatarMinimo,
    double SegundosParaMatarMaximo,
    double SegundosParaMorirMinimo);

/// <summary>
/// Both results are in seconds. Infinity marks combat that can never finish.
/// </summary>
public static class ReglasCurva
{
    /// <summary>
    /// Suelo absoluto de seguridad (segundos) para
    /// <see cref="SegundosParaMorir"/>.
    /// </summary>
    public const double SegundosParaMorirMinimoAbsoluto = 8.0;

    /// <summary>
    /// Segundos necesarios para derrotar a la criatura con un daño por
    /// segundo dado. Daño por segundo no positivo: no es posible matar y se
    /// informa infinito.
    /// </summary>
    public static double SegundosParaMatar(
        int vidaCriatura,
        double danoPorSegundoJugador)
    {
        // This guard also rejects negative damage, which would otherwise give a negative time
        // instead of "never".
        if (danoPorSegundoJugador <= 0)
        {
            return double.PositiveInfinity;
        }
        // The int is divided as a double. For example, 1000 life at 250 damage per second gives 4
        // seconds.
        return vidaCriatura / danoPorSegundoJugador;
    }

    /// <summary>
    /// Segundos que la criatura tarda en derrotar al jugador con un ataque de
    /// daño y recarga dados. Sin ataque válido, informa infinito.
    /// </summary>
    public static double SegundosParaMorir(
        int danoAtaque,
        int recargaMs,
        int vidaJugador)
    {
        if (danoAtaque <= 0 || recargaMs <= 0)
        {
            return double.PositiveInfinity;
        }
        // Multiplying by 1000.0 makes the product a double, so it cannot overflow int. For
        // example, 50 damage every 2000 ms gives 25 per second.
        var danoPorSegundo = danoAtaque * 1000.0 / recargaMs;
        return vidaJugador / danoPorSegundo;
    }
}

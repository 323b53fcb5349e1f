namespace MelviVia.Reglas.Combate;

/// <summary>Táctica elegida por el jugador: postura, movimiento en combate y modo seguro.</summary>
public sealed record ConfiguracionTactica(
    PosturaCombate Postura,
    ModoMovimientoCombate Movimiento,
    bool ModoSeguro)
{
    /// <summary>La táctica de un personaje que aún no eligió otra: equilibrada, quieta y segura.</summary>
    public static ConfiguracionTactica Predeterminada { get; } =
        new(PosturaCombate.Equilibrada, ModoMovimientoCombate.MantenerPosicion, true);
}

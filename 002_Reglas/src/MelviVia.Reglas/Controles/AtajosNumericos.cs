namespace MelviVia.Reglas.Controles;

/// <summary>A quién va dirigido un atajo numérico.</summary>
public enum AccionAtajoNumerico
{
    Ninguna,
    Habilidad,
    Equipar,
}

/// <param name="Indice">
/// Índice de la pieza para equipar o de la habilidad para usar. Con AccionAtajoNumerico.Ninguna
/// vale exactamente -1.
/// </param>
public readonly record struct ResolucionAtajoNumerico(AccionAtajoNumerico Accion, int Indice);

/// <summary>
/// Decisiones puras de los atajos numéricos. Ninguna de ellas toca la red.
/// </summary>
public static class AtajosNumericos
{
    /// <summary>Primera tecla que equipa pieza con la bolsa abierta en mundo.</summary>
    public const int PrimeraTeclaEquipar = 5;

    /// <summary>
    /// Tecla que mueve la pieza numerada <paramref name="posicion"/> (de 1 a 5; cualquier
    /// otra, ninguna). Empareja, y se ha de mantener así, con <see cref="Resolver"/>:
    /// misma asignación, distinto sentido.
    /// </summary>
    public static int? TeclaDePieza(int posicion)
    {
        if (posicion is < 1 or > 5) return null;
        // Position 1 gives key 5 and position 5 gives key 9.
        return PrimeraTeclaEquipar + posicion - 1;
    }

    /// <summary>
    /// En mundo, de 1 a 4 lanza la habilidad correspondiente; con la bolsa abierta en mundo,
    /// 5 a 9 equipan las cinco primeras piezas; con la bolsa abierta fuera de mundo, de 1 a 9
    /// equipan. En mundo con la bolsa cerrada, 5 y 6 también lanzan habilidad.
    /// </summary>
    public static ResolucionAtajoNumerico Resolver(int numero, bool enMundo, bool bolsaAbierta)
    {
        // In world, keys 1 to 4 always go to abilities, even with the bag open. So the bag can
        // only equip from key 5 while in world.
        if (enMundo && numero is >= 1 and <= 4) return new(AccionAtajoNumerico.Habilidad, numero - 1);
        // Keys 5 to 9 map to pieces 0 to 4, so key 7 equips index 2. This must stay the inverse of
        // TeclaDePieza, where position 3 gives key 7.
        if (enMundo && bolsaAbierta && numero is >= PrimeraTeclaEquipar and <= 9) return new(AccionAtajoNumerico.Equipar, numero - PrimeraTeclaEquipar);
        if (bolsaAbierta && numero is >= 1 and <= 9) return new(AccionAtajoNumerico.Equipar, numero - 1);
        // Reached in world only with the bag closed, because an open bag already took 5 to 9
        // above. Key 5 gives ability index 4 and key 6 gives index 5.
        if (enMundo && numero is 5 or 6) return new(AccionAtajoNumerico.Habilidad, numero - 1);
        return new(AccionAtajoNumerico.Ninguna, -1);
    }
}

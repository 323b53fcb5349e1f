namespace MelviVia.Reglas.Objetos;

// La mochila es equipo: de serie tiene pocas casillas y cada nivel añade una.
public static class ReglasMochila
{
    /// <summary>
    /// Capacidad is 7 + level, clamped. Level 1 and below give 8, and level 21 and above give 28.
    /// </summary>
    public const int CapacidadInicial = 8;
    public const int CapacidadMaxima = 28;

    /// <summary>Cada nivel de la mochila añade un hueco, entre la capacidad inicial y la máxima.</summary>
    public static int Capacidad(int nivel) =>
        Math.Clamp(CapacidadInicial - 1 + nivel, CapacidadInicial, CapacidadMaxima);

    /// <summary>
    /// Casillas que necesita un objeto nuevo: las monedas ninguna, cada pieza no apilable
    /// la suya (como mucho una más que la capacidad máxima) y una pila nueva una.
    /// </summary>
    public static int CasillasNecesarias(string objetoId, bool apilable, bool yaHayPila, long cantidad)
    {
        if (Monedero.EsMoneda(objetoId)) return 0;
        // Capping at one above the maximum still makes Cabe reject the item, and it keeps the cast
        // to int from overflowing on huge quantities.
        if (!apilable) return (int)Math.Min(cantidad, CapacidadMaxima + 1L);
        return yaHayPila ? 0 : 1;
    }

    /// <summary>Caben esas casillas además de las que ya se ven.</summary>
    public static bool Cabe(int ocupadas, int capacidad, int nuevas)
        => nuevas <= 0 || ocupadas + nuevas <= capacidad;
}

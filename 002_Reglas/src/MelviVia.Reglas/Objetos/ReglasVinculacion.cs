namespace MelviVia.Reglas.Objetos;

// Reglas de vinculación de los objetos: solo lo libre se puede comerciar.
public static class ReglasVinculacion
{
    public const string Libre = "libre";
    public const string AlPersonaje = "al_personaje";
    public const string ALaCuenta = "a_la_cuenta";

    // Tarifa fija de restauración, en centésimas del valor de referencia.
    public const int CosteRestauracionCentesimas = 120;

    /// <summary>
    /// The comparison is ordinal and exact: "Libre", null or any other text counts as bound and
    /// cannot be traded.
    /// </summary>
    public static bool PuedeComerciarse(string vinculacion) =>
        string.Equals(vinculacion, Libre, StringComparison.Ordinal);

    // Coste lineal en el nivel de mejora, nunca menor que 1.
    public static long CosteRestauracion(long valorReferencia, int mejora)
        => Math.Max(1, valorReferencia * CosteRestauracionCentesimas / 100 * (1 + mejora) / 2);
}

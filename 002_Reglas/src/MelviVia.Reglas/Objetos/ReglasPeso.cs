/*
 * Weight math: Total adds up weight times quantity with overflow checks, Capacidad grows from
 * level 2 onwards, and Penalizacion turns excess weight into a multiplier from 1 to 2.
 */
namespace MelviVia.Reglas.Objetos;

// Peso y penalización compartidos: cliente y servidor calculan desde la misma fórmula.
public static class ReglasPeso
{
    public const int CapacidadBase = 4000;
    public const int CapacidadPorNivel = 120;
    public const double PenalizacionMaxima = 1.0;

    public static int Total(IEnumerable<(int Peso, long Cantidad)> lineas)
    {
        long total = 0;
        foreach (var (peso, cantidad) in lineas)
            total = checked(total + peso * cantidad);
        return checked((int)total);
    }

    /// <summary>
    /// Levels 1 and below give 4000; level 3 gives 4000 + 2×120 = 4240.
    /// </summary>
    public static int Capacidad(int nivel) => CapacidadBase + Math.Max(0, nivel - 1) * CapacidadPorNivel;

    public static double Penalizacion(int pesoTotal, int capacidad)
    {
        if (capacidad <= 0 || pesoTotal <= capacidad) return 1;
        // Weight 5000 against capacity 4000 gives 0.25 excess and a multiplier of 1.25; any excess
        // of 100% or more caps at 2.0.
        var exceso = (double)(pesoTotal - capacidad) / capacidad;
        return 1.0 + Math.Min(PenalizacionMaxima, exceso);
    }

    public static bool Sobrecargado(int pesoTotal, int capacidad) => pesoTotal > capacidad;
}

/*
 * Shop price rules: a purchase price at 25% of a reference value, the 1 to 100 quantity range, and
 * an overflow-checked total.
 */
using System;

namespace MelviVia.Reglas.Tienda;

public static class ReglasTienda
{
    public const int PorcentajeCompra = 25;
    public const int CantidadMaxima = 100;
    public const int DistanciaMaxima = 4;

    /// <summary>
    /// Reference 10 gives 10*25/100 = 2; reference 3 gives 0 after integer division, raised to 1;
    /// zero or negative gives 0.
    /// </summary>
    public static long PrecioCompra(long valorReferencia)
        => valorReferencia > 0 ? Math.Max(1, valorReferencia * PorcentajeCompra / 100) : 0;

    public static bool CantidadValida(long cantidad)
        => cantidad >= 1 && cantidad <= CantidadMaxima;

    public static long? Importe(long precioUnitario, long cantidad)
    {
        try
        {
            // checked makes an overflowing product throw, reported as null instead of a wrapped
            // total.
            return checked(precioUnitario * cantidad);
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}

/*
 * Integer money rules for market orders: a percentage tax, the deposit held when an order is
 * placed, refunds of the unexecuted remainder, and checks on new orders. A buy order deposits its
 * gross amount, while a sell order deposits its quantity of units.
 */
using System;

namespace MelviVia.Reglas.Mercado;
public static class ReglasMercado
{
    public const int PorcentajeImpuesto = 5;
    public const int DiasVigencia = 7;
    public const int FactorMaximoSobreReferencia = 10;
    /// <summary>
    /// Uses decimal so that gross × 5 cannot overflow. The cast truncates, so a gross of 99 gives
    /// 4.95, which becomes a tax of 4 and a net of 95.
    /// </summary>
    public static long Impuesto(long bruto) => (long)(bruto * (decimal)PorcentajeImpuesto / 100);
    public static long CobroNeto(long cantidad, long precioUnitario)
    {
        var bruto = ImporteBruto(cantidad, precioUnitario);
        return bruto - Impuesto(bruto);
    }
    public static long DepositoDeCompra(long cantidad, long precioUnitario) => ImporteBruto(cantidad, precioUnitario);
    public static long DepositoDeVenta(long cantidad)
        => cantidad <= 0 ? throw new ArgumentOutOfRangeException(nameof(cantidad)) : cantidad;
    /// <summary>
    /// checked makes an overflowing product throw OverflowException instead of wrapping around.
    /// </summary>
    public static long ImporteBruto(long cantidad, long precioUnitario) => checked(cantidad * precioUnitario);

    public static long Devolucion(TipoOrden tipo, long restante, long precioUnitario)
        => tipo == TipoOrden.Venta ? DepositoDeVenta(restante) : DepositoDeCompra(restante, precioUnitario);

    /// <summary>
    /// Executed units must be between 1 and the remainder. For example, a remainder of 10 with 4
    /// executed leaves 6.
    /// </summary>
    public static long RestanteTrasEjecutar(long restante, long ejecutadas)
        => restante < 0 || ejecutadas <= 0 || ejecutadas > restante
            ? throw new ArgumentOutOfRangeException(nameof(ejecutadas))
            : restante - ejecutadas;
    public static MotivoOrden Comprobar(long cantidad, long precioUnitario, long valorReferencia)
    {
        if (cantidad <= 0) return MotivoOrden.CantidadInvalida;
        if (precioUnitario <= 0) return MotivoOrden.PrecioInvalido;
        // Checked before any multiplication, so Comprobar never overflows. precioUnitario is
        // already known to be positive here.
        if (cantidad > long.MaxValue / precioUnitario) return MotivoOrden.ImporteFueraDeRango;
        if (valorReferencia > 0)
        {
            var maximo = valorReferencia * (decimal)FactorMaximoSobreReferencia;
            // For a reference of 50 the allowed range is 5 to 500. For a reference of 5 the
            // minimum is 1, because 5/10 is 0.
            var minimo = Math.Max(1L, valorReferencia / 10);
            if (precioUnitario > maximo || precioUnitario < minimo) return MotivoOrden.PrecioFueraDeRango;
        }
        return MotivoOrden.Permitida;
    }
}

using System;

namespace MelviVia.Reglas.Objetos;

/// <summary>Las reglas de la durabilidad: el desgaste por uso y por la muerte del portador, el beneficio que da un
/// objeto desgastado y lo que cuesta repararlo. Con durabilidad cero el objeto no aporta beneficio.</summary>
public static class ReglasDurabilidad
{
    /// <summary>El desgaste de un golpe: una unidad.</summary>
    public const int DesgastePorGolpe = 1;

    /// <summary>El porcentaje que desgasta una muerte, sobre la durabilidad máxima del objeto.</summary>
    public const int PorcentajePorMuerte = 10;

    /// <summary>El multiplicador del desgaste en alto riesgo, en centésimas (200: el doble).</summary>
    public const int MultiplicadorAltoRiesgoCentesimas = 200;

    /// <summary>Lo que paga quien repara con la profesión de artesano, en centésimas de lo que costaría sin ella
    /// (65: el 65 %).</summary>
    public const int DescuentoArtesanoCentesimas = 65;

    /// <summary>Lo que cuesta reparar un objeto del todo roto, en centésimas del valor de referencia (30: el 30 %).</summary>
    public const int CosteTotalCentesimas = 30;

    /// <summary>Si una durabilidad aporta algo: cero aporta cero.</summary>
    public static bool AportaBeneficio(int durabilidad) => durabilidad > 0;

    /// <summary>De cuánto desgasta un uso: uno, y el doble si es de alto riesgo.</summary>
    public static int DesgastePorUso(bool altoRiesgo)
    {
        // A use wears one unit, scaled by the multiplier in hundredths with integer division: 200
        // gives 1 * 200 / 100 = 2, and 100 gives 1.
        const int base_ = 1;
        int multiplicador = altoRiesgo ? MultiplicadorAltoRiesgoCentesimas : 100;
        // The floor of one keeps wear from dropping to zero if the multiplier falls below 100,
        // since 1 * 99 / 100 truncates to 0.
        return Math.Max(base_, base_ * multiplicador / 100);
    }

    /// <summary>De cuánto desgasta la muerte del portador: un 10 % de la durabilidad máxima, y al menos uno.</summary>
    public static int DesgastePorMuerte(int durabilidadMaxima) =>
        Math.Max(1, durabilidadMaxima * PorcentajePorMuerte / 100);

    /// <summary>Lo que cuesta reparar un objeto que no está completo: el 30 % del valor de referencia por la parte
    /// de durabilidad que le falta, con el descuento del artesano si lo es, y al menos uno; cero si está a tope o no
    /// tiene durabilidad máxima.</summary>
    public static long CosteReparacion(
        long valorReferencia, int durabilidad, int durabilidadMaxima, bool artesano)
    {
        // This guard also keeps the division below from ever running with a zero or negative
        // maximum.
        if (durabilidadMaxima <= 0 || durabilidad >= durabilidadMaxima)
            return 0;
        int falta = durabilidadMaxima - durabilidad;
        // The 30 % is taken first, then the missing share. Value 1000, maximum 50, durability 20:
        // 1000 * 30 / 100 = 300, then 300 * 30 / 50 = 180.
        long coste = valorReferencia * CosteTotalCentesimas / 100 * falta / durabilidadMaxima;
        if (artesano)
            coste = coste * DescuentoArtesanoCentesimas / 100;
        // Truncation can bring a small cost to zero, so any incomplete item costs at least one.
        return Math.Max(1, coste);
    }

    /// <summary>La fracción del beneficio que da un objeto con la durabilidad dada, entre cero y uno. Sin máximo
    /// que dividir, el objeto entero.</summary>
    public static double Fraccion(int durabilidad, int durabilidadMaxima) =>
        durabilidadMaxima > 0
            ? Math.Clamp((double)durabilidad / durabilidadMaxima, 0, 1)
            : 1;
}

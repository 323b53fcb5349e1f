using System;
using System.Runtime.CompilerServices;

namespace MelviVia.Reglas.Objetos;

// La mejora (forja) eleva un equipo del nivel 0 al 10: cada nivel tira un dado con su propia
// probabilidad; fallar baja un nivel sin pasar del último peldaño consolidado, y cada fallo
// acumulado acerca el éxito seguro. Sin estado: aritmética pura.
public static class ReglasMejora
{
    /// <summary>El nivel máximo de mejora.</summary>
    public const int NivelMaximo = 10;

    /// <summary>La probabilidad de éxito en el nivel 0 (%): a partir de ahí baja cada nivel.</summary>
    public const int ProbabilidadBase = 90;

    /// <summary>Lo que cae con cada nivel de la torre (puntos de %).</summary>
    public const int CaidaPorNivel = 8;

    /// <summary>El suelo de la probabilidad antes de sumar la ventaja de los fallos.</summary>
    public const int ProbabilidadMinima = 15;

    /// <summary>Lo que suma cada fallo acumulado (puntos de %).</summary>
    public const int VentajaPorFallo = 12;

    /// <summary>Cuánto sube el poder por cada nivel alcanzado.</summary>
    public const int PorcentajePorNivel = 8;

    /// <summary>
    /// Los niveles CONSOLIDADOS: múltiplos de tres. Un fallo nunca baja de este peldaño.
    /// </summary>
    public static readonly int[] Consolidados = [0, 3, 6, 9];

    /// <summary>El peldaño consolidado más alto que no supera el nivel dado.</summary>
    public static int SueloConsolidado(int nivel)
    {
        // Consolidados is ascending, so the last rung not above the level wins. For example, 7
        // gives 6, and negative levels give 0.
        var suelo = 0;
        foreach (var consolidado in Consolidados)
            if (consolidado <= nivel) suelo = consolidado;
        return suelo;
    }

    /// <summary>Si el nivel es un peldaño consolidado.</summary>
    public static bool EsConsolidado(int nivel) => Consolidados.AsSpan().Contains(nivel);

    /// <summary>La probabilidad del nivel (%) con la ventaja de los fallos acumulados.</summary>
    public static int Probabilidad(int nivel, int fallosAcumulados)
    {
        // Example: level 5 gives 90 − 40 = 50, and with 2 failures 74. Level 10 gives 10, raised
        // to the floor of 15 before the failure bonus.
        var crudo = ProbabilidadBase - nivel * CaidaPorNivel;
        return Math.Clamp(Math.Max(ProbabilidadMinima, crudo)
                          + Math.Max(0, fallosAcumulados) * VentajaPorFallo, 1, 100);
    }

    /// <summary>Tras un fallo la forja baja un nivel, respetando el suelo consolidado (<see cref="SueloConsolidado"/>).</summary>
    public static int NivelTrasFallar(int nivel)
        => Math.Max(SueloConsolidado(nivel), nivel - 1);

    /// <summary>
    /// Superar el máximo previo del jugador reinicia la ventaja de los fallos acumulados.
    /// </summary>
    public static bool ReiniciaVentaja(int nivelAlcanzado, int maximoPrevio)
        => nivelAlcanzado > maximoPrevio;

    /// <summary>Lo que cuestan los materiales de un nivel: el coste sube con la torre.</summary>
    public static int MaterialesPara(int nivel) => 2 + nivel;

    /// <summary>
    /// Los atributos EFECTIVOS de una instancia: aplica el porcentaje de su mejora y devuelve
    /// cero sin durabilidad, con independencia de lo que esté guardado.
    /// </summary>
    public static AtributosEquipo Efectivas(AtributosEquipo basicas, int nivel, int durabilidad)
    {
        // No durability zeros every attribute, whatever the level.
        if (!ReglasDurabilidad.AportaBeneficio(durabilidad)) return default;
        if (nivel <= 0) return basicas;

        // Multiplying before dividing keeps precision, and the result truncates. At level 5 the
        // factor is 140 %, so 25 damage becomes 35 and 7 becomes 9.
        var porcentaje = 100 + nivel * PorcentajePorNivel;
        return new AtributosEquipo(
            Dano: basicas.Dano * porcentaje / 100,
            Armadura: basicas.Armadura * porcentaje / 100,
            Vida: basicas.Vida * porcentaje / 100,
            Recurso: basicas.Recurso * porcentaje / 100);
    }

    /// <summary>
    /// Intentos hasta el éxito en el PEOR caso — todos los fallos caen seguidos —. Si no se
    /// llega al 100 % con hasta cien fallos, devuelve <see cref="int.MaxValue"/>.
    /// </summary>
    public static int PeorCasoIntentos(int nivel)
    {
        // n counts consecutive failures before the guaranteed attempt. At level 10, 15 + 8 × 12
        // reaches 100, so it returns 9. At level 0 it returns 2.
        for (var n = 0; n <= 100; n++)
            if (Probabilidad(nivel, n) >= 100) return n + 1;
        return int.MaxValue;
    }
}

/*
 * Computes the resource one action grants, chosen by the vocation's generation mode; continuous
 * generation grants nothing per action, and ContinuaPorSegundo is not read by PorAccion.
 */
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Combate;

public static class ReglasRecurso
{
    public const int PorGolpe = 12;
    public const int ContinuaPorSegundo = 5;

    public const int DistanciaMinimaConcentracion = 3;
    public const int ArmoniaPorRepetir = 4;
    public const int ArmoniaPorAlternar = 12;

    public static int PorAccion(
        GeneracionRecurso generacion,
        CategoriaHabilidad categoria,
        int distanciaAlObjetivo,
        CategoriaHabilidad? categoriaAnterior)
    {
        // Keeping distance grants PorGolpe only at distance 3 or more; alternating grants 12 when
        // the category differs from the previous one (also with no previous action, since null
        // never equals a category) and 4 on a repeat.
        return generacion switch
        {
            GeneracionRecurso.AlGolpear => PorGolpe,
            GeneracionRecurso.AlMantenerDistancia =>
                distanciaAlObjetivo >= DistanciaMinimaConcentracion ? PorGolpe : 0,
            GeneracionRecurso.Continua => 0,
            GeneracionRecurso.AlAlternar => categoriaAnterior == categoria ? ArmoniaPorRepetir : ArmoniaPorAlternar,
            _ => 0
        };
    }
}

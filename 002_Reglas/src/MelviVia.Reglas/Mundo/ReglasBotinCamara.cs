/*
 * Immutable record of three integer rules, plus one shared default instance.
 */
namespace MelviVia.Reglas.Mundo;

public sealed record ReglasBotinCamara(
    int SueloRepeticion,
    int MinimoParaGrupal,
    int PorcentajePersonal)
{
    /// <summary>
    /// Defaults: SueloRepeticion 0, MinimoParaGrupal 1, PorcentajePersonal 100.
    /// </summary>
    public static readonly ReglasBotinCamara PorDefecto = new(0, 1, 100);
}

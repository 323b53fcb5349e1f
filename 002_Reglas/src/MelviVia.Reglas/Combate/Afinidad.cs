/*
 * Maps combat affinities to damage multipliers and damage types to text keys, both as extension
 * methods that fall back to a default for any enum value not listed.
 */
namespace MelviVia.Reglas.Combate;

/// <summary>Multiplicador de daño por afinidad, en centésimas. Cien es el punto neutro.</summary>
public static class Afinidades
{
    /// <summary>
    /// In hundredths, so Debil's 130 means ×1.30 and MuyResistente's 50 halves damage; any unlisted
    /// affinity falls back to the neutral 100.
    /// </summary>
    public static int MultiplicadorCentesimas(this Afinidad a) => a switch
    {
        Afinidad.MuyResistente => 50,
        Afinidad.Resistente => 75,
        Afinidad.Normal => 100,
        Afinidad.Debil => 130,
        Afinidad.MuyDebil => 160,
        _ => 100,
    };

    /// <summary>
    /// Any unlisted damage type maps to dano.desconocido instead of throwing.
    /// </summary>
    public static string ClaveDe(this TipoDano tipo) => tipo switch
    {
        TipoDano.Corte => "dano.corte",
        TipoDano.Perforacion => "dano.perforacion",
        TipoDano.Contundencia => "dano.contundencia",
        TipoDano.FuegoVolcanico => "dano.fuego_volcanico",
        TipoDano.Marea => "dano.marea",
        TipoDano.Tormenta => "dano.tormenta",
        TipoDano.Naturaleza => "dano.naturaleza",
        TipoDano.Espiritu => "dano.espiritu",
        _ => "dano.desconocido",
    };
}

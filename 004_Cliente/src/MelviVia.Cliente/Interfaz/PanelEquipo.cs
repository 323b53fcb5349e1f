/*
 * Converts the equipment panel layout measured by CalculadorAccesosPanelHud into Godot types.
 * Calcular packs the available Rect2 into a RectanguloHud and has it measured at the given scale.
 * It then maps the frame, the totals area and each slot box back to Rect2, keeping each slot's
 * rule slot.
 */
using System.Linq;
using Godot;
using MelviVia.Reglas.Objetos;
namespace MelviVia.Cliente.Interfaz;

/// <summary>Calcula el marco, los totales y las cajas de cada hueco del panel de equipo.</summary>
public static class PanelEquipo
{
    /// <summary>Lado fijo de cada hueco.</summary>
    public const float Lado = 58f;

    /// <summary>Alto necesario del panel de equipo.</summary>
    public static float AltoNecesario => CalculadorAccesosPanelHud.AltoPanelEquipo;

    public static Trazado Calcular(Rect2 disponible, float escala = 1f)
    {
        var plano = CalculadorAccesosPanelHud.MedirEquipo(
            new RectanguloHud(disponible.Position.X, disponible.Position.Y, disponible.Size.X, disponible.Size.Y),
            escala);
        // Slots keep the order of plano.Huecos; a slot kind with no case in Traducir throws here.
        var huecos = plano.Huecos
            .Select(hueco => new Hueco(Traducir(hueco.Que), Traducir(hueco.Caja), hueco.Ranura))
            .ToArray();
        return new Trazado(Traducir(plano.Marco), Traducir(plano.Totales), huecos);
    }

    /// <summary>
    /// Copies position and size field by field, with no scaling or rounding of its own.
    /// </summary>
    private static Rect2 Traducir(RectanguloHud r) => new(r.X, r.Y, r.Ancho, r.Alto);

    /// <summary>
    /// Each HUD slot kind maps to the silhouette kind of the same name; any other value throws
    /// ArgumentOutOfRangeException, so a new HUD kind needs its own case here.
    /// </summary>
    private static SiluetaRanura.HuecoEquipo Traducir(TipoHuecoEquipoHud hueco) => hueco switch
    {
        TipoHuecoEquipoHud.Casco => SiluetaRanura.HuecoEquipo.Casco,
        TipoHuecoEquipoHud.Collar => SiluetaRanura.HuecoEquipo.Collar,
        TipoHuecoEquipoHud.Armadura => SiluetaRanura.HuecoEquipo.Armadura,
        TipoHuecoEquipoHud.Arma => SiluetaRanura.HuecoEquipo.Arma,
        TipoHuecoEquipoHud.Escudo => SiluetaRanura.HuecoEquipo.Escudo,
        TipoHuecoEquipoHud.Piernas => SiluetaRanura.HuecoEquipo.Piernas,
        TipoHuecoEquipoHud.Botas => SiluetaRanura.HuecoEquipo.Botas,
        TipoHuecoEquipoHud.Anillo => SiluetaRanura.HuecoEquipo.Anillo,
        _ => throw new System.ArgumentOutOfRangeException(nameof(hueco), hueco, null),
    };

    public readonly record struct Hueco(SiluetaRanura.HuecoEquipo Que, Rect2 Caja, RanuraEquipo? Ranura)
    {
        /// <summary>El hueco tiene ranura en las reglas: alguna pieza puede ir en él.</summary>
        public bool Existe => Ranura is not null;
    }
    public readonly record struct Trazado(Rect2 Marco, Rect2 Totales, Hueco[] Huecos);
}

/*
 * Raises the top and bottom margins of each tab style so the tabs reach the touch height, then
 * pins the inner panel's minimum size to the surface's size. This alignment reruns on every
 * surface resize, and is deferred whenever the inner panel's minimum size changes.
 */
using Godot;

namespace MelviVia.Cliente.Interfaz;

// Mantiene el interior de un panel del HUD alineado con la superficie que lo
// contiene y da a las pestañas una altura cómoda para el tacto.
internal static class InterioresPanelHud
{
    internal static void Configurar(Control superficie, PanelContainer interior, TabContainer pestanas, int alturaTactil)
    {
        Font fuente = pestanas.GetThemeFont("font");
        int tamanoFuente = pestanas.GetThemeFontSize("font_size");
        // Half of the space that the font leaves within the touch height, rounded up: a target of
        // 48 with a 20-pixel font gives 14, and a taller font gives 0.
        float mitadHueco = MathF.Ceiling(Math.Max(0f, (alturaTactil - fuente.GetHeight(tamanoFuente)) / 2f));
        foreach (string estilo in new[] { "tab_selected", "tab_unselected", "tab_hovered", "tab_disabled" })
        {
            // Duplicated so the override changes only these tabs, not the theme's shared style.
            StyleBox estiloPestana = (StyleBox)pestanas.GetThemeStylebox(estilo).Duplicate();
            estiloPestana.ContentMarginTop = Math.Max(estiloPestana.GetMargin(Side.Top), mitadHueco);
            estiloPestana.ContentMarginBottom = Math.Max(estiloPestana.GetMargin(Side.Bottom), mitadHueco);
            pestanas.AddThemeStyleboxOverride(estilo, estiloPestana);
        }

        superficie.Resized += AlinearAlSuperficie;
        interior.MinimumSizeChanged += AlinearDiferido;
        AlinearAlSuperficie();

        void AlinearAlSuperficie()
        {
            if (!GodotObject.IsInstanceValid(superficie) || !GodotObject.IsInstanceValid(interior))
            {
                return;
            }

            interior.CustomMinimumSize = superficie.Size;
            interior.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        }

        void AlinearDiferido()
        {
            Callable.From(AlinearAlSuperficie).CallDeferred();
        }
    }
}

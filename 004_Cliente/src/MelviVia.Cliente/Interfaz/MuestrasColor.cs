using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Un botón cuadrado que pinta un color: muestra del taller de disfraces y de la paleta
/// de la casa. Un filo dorado y más grueso señala la elección.</summary>
internal static class MuestrasColor
{
    private static readonly Color FiloElegida = new("f2c94c");
    private static readonly Color Filo = new("0a0f12");
    private static readonly Color FiloEncima = new("e3eff7");

    internal static void Marcar(Button boton, int rgb, bool elegida)
    {
        // Godot's uint Color is 0xRRGGBBAA, so the 24-bit rgb moves up a byte and gets full alpha:
        // 0x2E4F8B becomes 0x2E4F8BFF. Bits above the low 24 are shifted out.
        Color color = new((uint)((rgb << 8) | 0xFF));
        StyleBoxFlat normal = Caja(color, elegida ? FiloElegida : Filo, elegida ? 3 : 1);
        boton.AddThemeStyleboxOverride("normal", normal);
        boton.AddThemeStyleboxOverride("hover", Caja(color, elegida ? FiloElegida : FiloEncima, elegida ? 3 : 2));
        boton.AddThemeStyleboxOverride("pressed", normal);
        // The fill is transparent so the focus frame sits over the swatch without covering its
        // color.
        boton.AddThemeStyleboxOverride("focus", Caja(new Color(0, 0, 0, 0), FiloEncima, 2));
    }

    private static StyleBoxFlat Caja(Color fondo, Color filo, int ancho)
        => new()
        {
            BgColor = fondo,
            BorderColor = filo,
            BorderWidthLeft = ancho,
            BorderWidthTop = ancho,
            BorderWidthRight = ancho,
            BorderWidthBottom = ancho,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3,
            CornerRadiusBottomRight = 3,
        };
}

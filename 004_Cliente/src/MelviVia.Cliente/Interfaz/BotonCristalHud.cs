/*
 * Draws a menu button with a hollow glass frame and an icon chosen by Tipo. It prefers the painted
 * icon from ArteCristal. If that icon is unavailable, it falls back to vector shapes drawn in a
 * 20×20 unit space that is scaled onto the icon area. The static helpers compute that icon area
 * and the content margins from a size alone, so layout can match the drawing without an instance.
 */
using Godot;
namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Botón de menú con marco de cristal e icono pintado.
/// </summary>
public partial class BotonCristalHud : Button {
    public TipoPanelHud Tipo { get; set; }

    /// <summary>
    /// Scale is the height over 37, capped at 1. The side is the height minus 4·scale, capped at
    /// 32. At height 37 the icon is 32 px at (9, 2.5). At height 20 the scale is 0.54, so the icon
    /// is 17.84 px at x 4.86.
    /// </summary>
    internal static Rect2 AreaIcono(Vector2 tamano) {
        float escala = Mathf.Clamp(tamano.Y / 37f, 0f, 1f);
        float lado = Mathf.Min(32f, Mathf.Max(0f, tamano.Y - 4f * escala));
        return new Rect2(9f * escala, (tamano.Y - lado) / 2f, lado, lado);
    }

    /// <summary>
    /// The horizontal margin starts 4·scale past the icon's right edge. At height 37 this gives
    /// (45, 8).
    /// </summary>
    internal static Vector2 MargenesContenido(Vector2 tamano) {
        float escala = Mathf.Clamp(tamano.Y / 37f, 0f, 1f);
        return new Vector2(AreaIcono(tamano).End.X + 4f * escala, 8f * escala);
    }

    public override void _Draw() {
        TemaCristal.Marco(this, new Rect2(Vector2.Zero, Size), false);
        // Unknown types map to −1, which Icono rejects. The vector switch below has no case for
        // them either, so only the frame shows.
        int icono = Tipo switch {
            TipoPanelHud.Estado => 0,
            TipoPanelHud.Amigos => 1,
            TipoPanelHud.Gremio => 2,
            TipoPanelHud.Vivienda => 3,
            TipoPanelHud.Mercado => 4,
            TipoPanelHud.Contenedor => 5,
            TipoPanelHud.Ajustes => 6,
            TipoPanelHud.Fabricacion => 7,
            _ => -1,
        };
        Rect2 destino = AreaIcono(Size);
        if (ArteCristal.Icono(this, icono, destino)) {
            return;
        }
        // From here on, coordinates are in 0–20 units mapped onto the icon area. Line widths scale
        // with them.
        DrawSetTransform(destino.Position, 0f, destino.Size / 20f);
        Vector2 origen = Vector2.Zero;
        Color color = new("c7cec9");
        void Trazo(float x, float y, float x2, float y2, float ancho = 1.6f) =>
            DrawLine(origen + new Vector2(x, y), origen + new Vector2(x2, y2), color, ancho, true);
        void Rect(float x, float y, float w, float h, bool llena = true) =>
            DrawRect(new Rect2(origen + new Vector2(x, y), new Vector2(w, h)), color, llena);
        // A person figure: a head dot with an upper half-arc below it for the shoulders.
        void Figura(float x, float y, float escala = 1f) {
            DrawCircle(origen + new Vector2(x, y), 3f * escala, color);
            DrawArc(origen + new Vector2(x, y + 9f * escala), 5f * escala, Mathf.Pi, Mathf.Tau, 16, color, 3f * escala, true);
        }
        switch (Tipo) {
            case TipoPanelHud.Estado:
                Rect(1, 12, 4, 7);
                Rect(8, 7, 4, 12);
                Rect(15, 2, 4, 17);
                break;
            case TipoPanelHud.Amigos:
                Figura(6, 5);
                Figura(16, 7, 0.75f);
                break;
            case TipoPanelHud.Gremio:
                Figura(3, 7, 0.65f);
                Figura(17, 7, 0.65f);
                Figura(10, 4);
                break;
            case TipoPanelHud.Vivienda:
                Trazo(0, 10, 10, 1, 3f);
                Trazo(10, 1, 20, 10, 3f);
                Rect(4, 9, 12, 10);
                Rect(8, 12, 4, 8, false);
                break;
            case TipoPanelHud.Mercado:
                Trazo(10, 1, 10, 19);
                Trazo(5, 19, 15, 19);
                Trazo(2, 5, 18, 5);
                Trazo(3, 5, 0, 13);
                Trazo(3, 5, 6, 13);
                Trazo(17, 5, 14, 13);
                Trazo(17, 5, 20, 13);
                Trazo(0, 14, 6, 14, 2f);
                Trazo(14, 14, 20, 14, 2f);
                break;
            case TipoPanelHud.Contenedor:
                Rect(2, 5, 17, 4);
                Rect(3, 10, 15, 9, false);
                Trazo(10, 9, 10, 13, 3f);
                break;
            case TipoPanelHud.Ajustes:
                DrawArc(origen + new Vector2(10, 10), 6, 0, Mathf.Tau, 32, color, 4f, true);
                // Eight teeth, one every 45°, reaching from the ring outward to radius 10.
                for (int i = 0; i < 8; i++) {
                    Vector2 direccion = Vector2.Up.Rotated(i * Mathf.Pi / 4f);
                    DrawLine(origen + new Vector2(10, 10) + direccion * 6, origen + new Vector2(10, 10) + direccion * 10, color, 3f, true);
                }
                break;
            case TipoPanelHud.Fabricacion:
                Trazo(4, 18, 13, 7, 4f);
                Trazo(8, 2, 19, 11, 6f);
                break;
        }
        // The transform is reset so it does not carry over to later drawing. The painted-icon path
        // returns before setting it.
        DrawSetTransform(Vector2.Zero, 0f, null);
    }
}

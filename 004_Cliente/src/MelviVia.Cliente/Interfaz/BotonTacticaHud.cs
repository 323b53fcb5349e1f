/*
 * Draws a tactic button by hand. It paints a glass frame, adds a translucent blue fill and outline
 * when Activo is set, and then draws a line icon picked by Icono. The icon is authored on a
 * 20-by-20 grid and mapped onto a centered square through a temporary canvas transform.
 */
using Godot;

namespace MelviVia.Cliente.Interfaz;

public partial class BotonTacticaHud : Button
{
    public IconoTactica Icono { get; set; }

    public bool Activo { get; set; }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        TemaCristal.Marco(this, rect, Activo);
        if (Activo)
        {
            DrawRect(rect.Grow(-1f), new Color(TemaCristal.Azul, 0.22f), filled: true);
            DrawRect(rect.Grow(-1f), TemaCristal.Azul, filled: false, width: 2f);
        }
        // The icon square is the shorter side less 10, centered; a 40×30 button gives lado 20 at
        // offset (10, 5).
        var lado = Mathf.Min(Size.X, Size.Y) - 10f;
        // This return comes before the transform is set, so nothing needs restoring.
        if (lado <= 0) return;
        var icono = new Rect2((Size - new Vector2(lado, lado)) / 2f, lado, lado);
        // Scaling by lado / 20 lets every shape below use 0–20 grid coordinates.
        DrawSetTransform(icono.Position, 0f, icono.Size / 20f);
        var color = Activo ? TemaCristal.Texto : new Color("c7cec9");
        // These helpers capture color, so every shape gets the active or inactive tint.
        void Linea(float x, float y, float x2, float y2, float ancho = 1.6f) => DrawLine(new Vector2(x, y), new Vector2(x2, y2), color, ancho, true);
        void Rect(float x, float y, float w, float h, bool llena = true) => DrawRect(new Rect2(x, y, w, h), color, filled: llena);
        void Escudo(float cx, float cy, float w, float h, bool llena)
        {
            var mitad = w / 2f;
            // The points are the two top corners, the sides down to h/6 below center, and the
            // bottom-center tip.
            var puntos = new[] { new Vector2(cx - mitad, cy - h / 2f), new Vector2(cx + mitad, cy - h / 2f), new Vector2(cx + mitad, cy + h / 6f), new Vector2(cx, cy + h / 2f), new Vector2(cx - mitad, cy + h / 6f) };
            if (llena) DrawColoredPolygon(puntos, color);
            else DrawPolyline(new[] { puntos[0], puntos[1], puntos[2], puntos[3], puntos[4], puntos[0] }, color, 1.8f, true);
        }
        // An Icono value not listed here leaves only the frame drawn.
        switch (Icono)
        {
            case IconoTactica.Equilibrada:
                Linea(10, 4, 10, 17, 2); Linea(3, 6, 17, 6, 2); Linea(3, 6, 3, 10, 1.6f); Linea(17, 6, 17, 10, 1.6f); Rect(1, 10, 4, 2); Rect(15, 10, 4, 2); Rect(6, 17, 8, 2);
                break;
            case IconoTactica.Ofensiva:
                Linea(3, 17, 16, 4, 2.2f); Linea(17, 17, 4, 4, 2.2f); Linea(2, 12, 7, 17, 1.8f); Linea(18, 12, 13, 17, 1.8f);
                break;
            case IconoTactica.Defensiva:
                Escudo(10, 10, 15, 17, false); Linea(10, 4, 10, 15, 1.8f);
                break;
            case IconoTactica.MantenerPosicion:
                DrawArc(new Vector2(10, 4), 2.4f, 0f, Mathf.Tau, 16, color, 1.8f, true); Linea(10, 6, 10, 18, 2); Linea(5, 8, 15, 8, 1.8f); DrawArc(new Vector2(10, 12), 6f, 0f, Mathf.Pi, 20, color, 1.8f, true);
                break;
            case IconoTactica.Perseguir:
                Linea(4, 4, 11, 10, 2.2f); Linea(11, 10, 4, 16, 2.2f); Linea(11, 4, 18, 10, 2.2f); Linea(18, 10, 11, 16, 2.2f);
                break;
            case IconoTactica.ModoSeguro:
                Escudo(10, 11, 14, 15, false); DrawArc(new Vector2(10, 9), 3.2f, Mathf.Pi, Mathf.Tau, 16, color, 1.6f, true); Rect(6, 9, 8, 6);
                break;
        }
        // Resets the transform so later drawing on this control is neither offset nor scaled.
        DrawSetTransform(Vector2.Zero);
    }
}

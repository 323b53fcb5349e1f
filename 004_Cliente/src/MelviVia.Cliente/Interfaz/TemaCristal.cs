/*
 * Holds the glass-look palette and style boxes, and draws HUD pieces onto any CanvasItem. Frames
 * and the compass first try ArteCristal and fall back to layered StyleBoxFlat outlines, arcs and
 * lines when it returns false. The static boxes are shared by every draw call, while Estilo and
 * EstiloBoton build new ones that CrearTema puts into a Theme.
 */
using Godot;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Interfaz;

public static class TemaCristal
{
    /// <summary>
    /// Hex strings parse as RGB, and an eight-digit string adds alpha as the last pair.
    /// </summary>
    public static readonly Color Texto = new("e5edef");
    public static readonly Color Azul = new("729fa5");
    public static readonly Color Plata = new("78888b");
    public static readonly Color Fondo = new("0b1012ff");

    public static void Superficie(CanvasItem c, Rect2 r, float luz = .75f)
    {
        // Empty or inverted rectangles draw nothing.
        if (r.Size.X <= 0f || r.Size.Y <= 0f) return;
        c.DrawStyleBox(SuperficieEstilo, r);
    }
    public static void Marco(CanvasItem c, Rect2 r, bool rellenar = true)
    {
        if (r.Size.X <= 0f || r.Size.Y <= 0f) return;
        // When ArteCristal reports it drew the frame, the fallback layers are skipped.
        if (ArteCristal.Marco(c, r, rellenar)) return;
        // The fallback runs from a shadow grown 2 px outward to outlines inset 1, 2 and 4 px.
        // Their corner radii shrink from 12 to 7 so the rings nest.
        c.DrawStyleBox(Sombra, r.Grow(2));
        if (rellenar)
        {
            c.DrawStyleBox(Base, r);
            Reflejo(c, r.Grow(-8));
        }
        c.DrawStyleBox(PlataExterior, r.Grow(-1));
        c.DrawStyleBox(Oscuro, r.Grow(-2));
        c.DrawStyleBox(Luz, r.Grow(-4));
        // The top-left arc spans Pi to 1.5 Pi, the upper-left quarter on a y-down canvas. The
        // bottom-right arc spans 0 to Pi/2, the lower-right quarter.
        Vector2 a = r.Position + new Vector2(11, 11);
        c.DrawArc(a, 7, Mathf.Pi, Mathf.Tau * .75f, 16, new Color("82aaad"), 1.2f, true);
        c.DrawArc(r.End - new Vector2(11, 11), 7, 0, Mathf.Pi * .5f, 16, new Color("5e8a90"), 1, true);
        c.DrawLine(r.Position + new Vector2(13, 3), new Vector2(r.End.X - 13, r.Position.Y + 3),
            new Color(.65f, .72f, .73f, .25f), 1, true);
    }
    private static void Reflejo(CanvasItem c, Rect2 r)
    {
        // Draws one line per pixel row, at most 30 rows or 40% of the height, fading
        // quadratically. For a 50 px rectangle n is 20, row 0 gets alpha 0.16 and row 10 gets
        // 0.04.
        float n = Mathf.Min(30f, r.Size.Y * .4f);
        for (int i = 0; i < n; i++)
        {
            float a = 0.16f * Mathf.Pow(1f - i / n, 2f);
            c.DrawLine(r.Position + new Vector2(3, i), new Vector2(r.End.X - 3, r.Position.Y + i),
                new Color(.55f, .62f, .64f, a));
        }
    }
    public static void BotonCircular(CanvasItem c, Rect2 r)
    {
        Vector2 p = r.GetCenter(); float rad = Mathf.Min(r.Size.X, r.Size.Y) * .5f;
        c.DrawCircle(p, rad, new Color("050b0e"));
        c.DrawArc(p, rad - 1, 0, Mathf.Tau, 48, Plata, 1, true);
        c.DrawArc(p, rad - 3, Mathf.Pi, Mathf.Tau, 24, new Color("bedde6"), 1, true);
        c.DrawCircle(p, rad - 4, new Color("12242c"));
    }
    public static void Ranura(CanvasItem c, Rect2 r)
    {
        if (r.Size.X <= 0f || r.Size.Y <= 0f) return;
        c.DrawStyleBox(Celda, r);
        c.DrawStyleBox(CeldaDentro, r.Grow(-2));
        c.DrawLine(r.Position + new Vector2(5, 3), new Vector2(r.End.X - 5, r.Position.Y + 3),
            new Color(.68f, .82f, .85f, .35f), 1, true);
    }
    public static void Hotbar(CanvasItem c, Rect2 r) => Marco(c, r);
    /// <summary>
    /// Later calls paint over earlier ones, so the order of steps sets what stays visible.
    /// </summary>
    public static void Izquierda(CanvasItem c, DisposicionMaqueta p, EstadoHud estado)
    {
        Vector2 c2 = p.Brujula.GetCenter(); float r = p.Brujula.Size.X / 2;
        // Each bar's track reaches from the compass centre to 10 px past the bar and 7 px above
        // and below it. The compass face drawn next covers its left part.
        foreach (Rect2 barra in p.Barras)
        {
            Rect2 pista = new(new Vector2(c2.X, barra.Position.Y - 7),
                new Vector2(barra.End.X - c2.X + 10, barra.Size.Y + 14));
            c.DrawStyleBox(Canal, pista);
            c.DrawStyleBox(CanalInterior, pista.Grow(-3));
        }
        if (!ArteCristal.Brujula(c, p.Brujula))
        {
            c.DrawCircle(c2, r, new Color("08141bef")); c.DrawArc(c2, r - 1, 0, Mathf.Tau, 96, new Color("7093a0"), 2, true);
            c.DrawArc(c2, r - 5, 0, Mathf.Tau, 96, new Color("071014"), 3, true);
            c.DrawArc(c2, r - 7, 0, Mathf.Tau, 96, new Color("648b90"), 1, true);
            c.DrawArc(c2, r - 12, 0, Mathf.Tau, 96, new Color("324650"), 1, true);
        }
        // Draws 32 ticks 11.25 degrees apart, clockwise from the top. Every eighth tick, at the
        // cardinal points, runs 15 to 23 px in from the rim instead of 15 to 18.
        for (int i = 0; i < 32; i++)
        {
            Vector2 d = Vector2.Up.Rotated(i * Mathf.Tau / 32);
            c.DrawLine(c2 + d * (r - 15), c2 + d * (r - (i % 8 == 0 ? 23 : 18)), Plata, 1, true);
        }
        Font f = ThemeDB.FallbackFont;
        // Font size follows the radius with a floor of 10, so r = 60 gives 12.
        int letras = Mathf.Max(10, (int)(r * .21f));
        // The west letter comes from EstadoHud, and only north is tinted blue.
        foreach ((string texto, Vector2 d) in new[] { ("N", Vector2.Up), ("E", Vector2.Right), ("S", Vector2.Down), (estado.LetraOeste, Vector2.Left) })
        {
            Vector2 p2 = c2 + d * (r - 29); float ancho = f.GetStringSize(texto, HorizontalAlignment.Left, -1, letras).X;
            c.DrawString(f, p2 + new Vector2(-ancho / 2, letras / 3f), texto, HorizontalAlignment.Left, -1, letras, texto == "N" ? Azul : Texto);
        }
        // The blue triangle points 0.4 r toward the heading and the grey one 0.4 r away from it,
        // each leaning to opposite sides of the centre line.
        Vector2 dir = DireccionBrujula(estado.Orientacion);
        Vector2 per = dir.Orthogonal();
        float largo = r * .4f;
        c.DrawColoredPolygon(new[] { c2 + dir * largo, c2 + per * 5, c2 - dir * 4 }, Azul);
        c.DrawColoredPolygon(new[] { c2 - dir * largo, c2 - per * 5, c2 + dir * 4 }, new Color("637f8c"));
        c.DrawCircle(c2, 4, Texto);
        // The level badge sits at (0.48 r, 0.7 r) from the centre, with radius 0.25 r and text 3
        // sizes above the letters.
        Vector2 centro = c2 + new Vector2(r * .48f, r * .7f); float radio = r * .25f;
        c.DrawCircle(centro, radio, new Color("08141b")); c.DrawArc(centro, radio, 0, Mathf.Tau, 40, Plata, 1, true);
        string nivel = estado.Nivel.ToString(); float anchoNivel = f.GetStringSize(nivel, HorizontalAlignment.Left, -1, letras + 3).X;
        c.DrawString(f, centro + new Vector2(-anchoNivel / 2, (letras + 3) / 3f), nivel, HorizontalAlignment.Left, -1, letras + 3, Texto);
        for (int i = 0; i < p.Barras.Count; i++)
        {
            Rect2 barra = p.Barras[i]; Rect2 pista = barra.Grow(4);
            c.DrawStyleBox(Canal, pista); c.DrawStyleBox(CanalInterior, pista.Grow(-2));
            // Bar 0 gets a red heart and bar 1 no text but a drawn pin icon. Every later bar gets
            // the purple XP label.
            string texto = i == 0 ? "♥" : i == 1 ? "" : "XP";
            Color tinta = i == 0 ? new Color("e54a55") : i == 1 ? Azul : new Color("bc91e9");
            c.DrawString(f, p.Barras[i].Position + new Vector2(-27, 14), texto,
                HorizontalAlignment.Left, -1, i == 0 ? 23 : 16, tinta);
            if (i == 1)
            {
                Vector2 ubicación = barra.Position + new Vector2(-19, 11);
                c.DrawCircle(ubicación, 5, Azul);
                c.DrawColoredPolygon(new[] { ubicación + new Vector2(-4, 0), ubicación + new Vector2(0, -12), ubicación + new Vector2(4, 0) }, Azul);
                c.DrawLine(ubicación + new Vector2(-2, -1), ubicación + new Vector2(-1, -5), new Color(Colors.White, .65f), 1, true);
            }
        }
    }
    /// <summary>
    /// The byte value counts 45-degree steps clockwise from up, so 0 points up and 2 points right
    /// on screen.
    /// </summary>
    public static Vector2 DireccionBrujula(Direccion orientacion) => Vector2.Up.Rotated((byte)orientacion * Mathf.Pi / 4);
    public static Theme CrearTema()
    {
        if (ThemeDB.FallbackFont is FontFile fuente && fuente.MultichannelSignedDistanceField)
            fuente.MsdfSize = 96;
        Theme t = new();
        StyleBoxFlat p = Estilo();
        // Panels and the LineEdit and TextEdit normal state share this one instance, so changing
        // it restyles all of them.
        foreach (string nombre in new[] { "PanelContainer", "PopupPanel", "Panel" }) t.SetStylebox("panel", nombre, p);
        foreach (string nombre in new[] { "Button", "OptionButton", "MenuButton" })
        {
            // Only whether the tint equals white matters, so hover and pressed both get the darker
            // fill.
            t.SetStylebox("normal", nombre, EstiloBoton(Colors.White));
            t.SetStylebox("hover", nombre, EstiloBoton(Azul));
            t.SetStylebox("pressed", nombre, EstiloBoton(new Color(.5f, .7f, .8f)));
            t.SetColor("font_color", nombre, Texto);
            t.SetColor("font_hover_color", nombre, Colors.White);
            StyleBoxFlat foco = Estilo(); foco.DrawCenter = false; foco.BorderColor = Azul;
            t.SetStylebox("focus", nombre, foco);
        }
        t.SetStylebox("normal", "LineEdit", p); t.SetStylebox("normal", "TextEdit", p);
        foreach (string nombre in new[] { "Label", "Button", "OptionButton", "MenuButton", "LineEdit", "TextEdit", "PopupMenu" })
        {
            t.SetColor("font_color", nombre, Texto);
            t.SetColor("font_outline_color", nombre, new Color("03080bcc"));
            t.SetConstant("outline_size", nombre, 1);
        }
        t.SetColor("font_placeholder_color", "LineEdit", new Color("9aafb8"));
        return t;
    }
    public static StyleBoxFlat EstiloBoton(Color tinte)
    {
        StyleBoxFlat caja = Estilo();
        caja.ContentMarginTop = 2; caja.ContentMarginBottom = 2; caja.BorderColor = Plata;
        caja.ShadowColor = new Color(0, 0, 0, .3f); caja.ShadowSize = 2;
        if (tinte != Colors.White) caja.BgColor = new Color("202d32");
        return caja;
    }
    /// <summary>
    /// Returns a new box on every call, so callers can change it without affecting other styles.
    /// </summary>
    public static StyleBoxFlat Estilo()
    {
        StyleBoxFlat caja = Caja(Fondo, Plata, 7); caja.ContentMarginLeft = 10; caja.ContentMarginRight = 10;
        caja.ContentMarginTop = 6; caja.ContentMarginBottom = 6;
        return caja;
    }
    /// <summary>
    /// These boxes are built once and shared, so changing one alters every frame, slot or track
    /// that draws it.
    /// </summary>
    private static readonly StyleBoxFlat Base = Caja(new Color("090e10f5"), new Color("030608"), 10, 2),
        PlataExterior = Caja(Colors.Transparent, new Color("78888b"), 9),
        Oscuro = Caja(Colors.Transparent, new Color("182529"), 8),
        Luz = Caja(Colors.Transparent, new Color("48696e"), 7),
        Sombra = Caja(Colors.Transparent, new Color("02060860"), 12, 2),
        Celda = Caja(new Color("0a1013ed"), new Color("718184"), 3),
        CeldaDentro = Caja(Colors.Transparent, new Color("253033"), 2),
        SuperficieEstilo = Caja(new Color("07101570"), Colors.Transparent, 3, 0),
        Canal = Caja(new Color("03090e"), Plata, 12),
        CanalInterior = Caja(Colors.Transparent, new Color("29424f"), 10);
    private static StyleBoxFlat Caja(Color fondo, Color borde, int radio, int ancho = 1) => new()
    {
        BgColor = fondo, BorderColor = borde,
        BorderWidthLeft = ancho, BorderWidthTop = ancho, BorderWidthRight = ancho, BorderWidthBottom = ancho,
        CornerRadiusTopLeft = radio, CornerRadiusTopRight = radio, CornerRadiusBottomLeft = radio,
        CornerRadiusBottomRight = radio, AntiAliasing = true
    };
}

using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Interfaz;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Pincel del cliente: dibuja en el lienzo de un <see cref="Godot.Control"/> (la pantalla
/// activa del mundo). Cada dibujo acaba en una llamada a la API de Godot; lo que se puede
/// probar por separado —qué imagen toca, dónde cae, qué forma— está en <see cref="PoliticaIconosCliente"/>.
/// </summary>
internal sealed class PincelCliente
{
    /// <summary>Lienzo donde pinta. Lo fija el control que posee el mundo (<c>PantallaJuego</c>).</summary>
    internal Godot.Control Lienzo;
    private Godot.Control _lienzo => Lienzo;
    private readonly BancoDeIconos _iconos = new();
    private Godot.ImageTexture _sombraTex;

    internal void SombraElipse(Godot.Vector2 centro, float ancho,
        System.Nullable<Godot.Color> tinte = default)
    {
        // The shadow texture is built once, on first use, and shared by every later shadow.
        if (_sombraTex == null)
        {
            var img = Godot.Image.CreateEmpty(64, 64, false, Godot.Image.Format.Rgba8);
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    // Pixel centres run from 0 to 63, so 31.5 is the middle. Dividing by 32 makes
                    // d reach 1 at the edge.
                    var d = new Godot.Vector2(x - 31.5f, y - 31.5f).Length() / 32f;
                    // The quadratic falloff peaks at alpha 0.5. For example, d = 0.5 gives (0.5)²
                    // × 0.5 = 0.125, and d ≥ 1 is fully transparent.
                    var a = d >= 1f ? 0f : (1f - d) * (1f - d) * 0.5f;
                    img.SetPixel(x, y, new Godot.Color(0f, 0f, 0f, a));
                }
            _sombraTex = Godot.ImageTexture.CreateFromImage(img);
        }
        // The ellipse is flattened. Width 100 gives height 38, in a rect from centre − (50, 19).
        var alto = ancho * 0.38f;
        // Tinte modulates the texture. With null, white leaves it black with the computed alpha.
        _lienzo.DrawTextureRect(_sombraTex,
            new Godot.Rect2(centro - new Godot.Vector2(ancho / 2, alto / 2), new Godot.Vector2(ancho, alto)),
            false, tinte ?? Godot.Colors.White);
    }

    /// <summary>El icono pixel-art del objeto, o su marca de color si no lo hay. Una rota se
    /// apaga. <paramref name="enSuelo"/> dibuja la variante tendida (cinta, alfombra); por
    /// defecto el objeto va de pie. <paramref name="equipado"/>: el cuerpo que lo va a
    /// envolver, y se lo apunta entero.</summary>
    internal void DibujarIcono(Godot.Rect2 caja, string objetoId, string etiqueta,
        Godot.Color color, bool rota, bool enSuelo = false, bool equipado = false)
    {
        var textura = _iconos.De(objetoId);
        if (textura is not null)
        {
            // A broken object is drawn darkened with a reddish cast.
            var tono = rota ? new Godot.Color(0.55f, 0.45f, 0.45f) : Godot.Colors.White;
            if (enSuelo)
                DibujoIconoObjeto.DibujarEnSuelo(_lienzo, textura, caja, tono);
            else
                DibujoIconoObjeto.Dibujar(_lienzo, textura, caja, tono, equipado);
            // Returning here keeps the letter fallback from being drawn over the icon.
            return;
        }
        // An empty label draws nothing. Otherwise only its first character, uppercased, is nudged
        // near the centre at size 20.
        if (etiqueta.Length > 0)
            _lienzo.DrawString(Godot.ThemeDB.FallbackFont,
                caja.Position + new Godot.Vector2(caja.Size.X / 2 - 7, caja.Size.Y / 2 + 8),
                etiqueta[..1].ToUpperInvariant(), Godot.HorizontalAlignment.Left, -1, 20, color);
    }
}

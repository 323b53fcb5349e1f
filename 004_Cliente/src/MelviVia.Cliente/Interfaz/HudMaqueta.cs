/*
 * Paints the game HUD onto a Godot canvas from a layout (`DisposicionMaqueta`) and a state
 * snapshot (`EstadoHud`), then returns the clickable actions for that same frame. `Dibujar` is the
 * entry point: it loads the shared theme, paints every layer in a fixed order so later layers
 * cover earlier ones, and ends by calling `Acciones`. Several geometry helpers are internal so
 * other code can reuse the exact rectangles that are painted. These are `CalcularMinimapa`,
 * `CajaFichaObjetivo`, `CajaAvisoAccion`, `CajaTooltipHabilidad` and the family-window helpers.
 * The theme and the icon bank live in static fields that are created on first use and reused by
 * every later call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviVia.Cliente;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Objetos;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Puramente de dibujo: pinta lo que el jugador ve y NO decide nada.
/// </summary>
public static class HudMaqueta
{
    /// <summary>
    /// Theme cache filled with `??=` on first use by `Dibujar`, `DibujarVentanaDeFamilia` or
    /// `DibujarCasillaDeFamilia`. After that it is never reloaded, so all three share one instance.
    /// </summary>
    private static TemaOrnamentado? _tema;
    /// <summary>
    /// Icon bank created lazily by `Icono` and `Glifo` the first time either needs a texture, then
    /// shared for every later lookup.
    /// </summary>
    private static BancoDeIconos? _glifos;

    /// <summary>
    /// Fixed insets used only by `TrazarVentanaDeFamilia`. Example: a 200×150 frame at the origin
    /// gets a title row of (7, 6, 188, 31) and content of (7, 37, 188, 108), because 150 − 5 − 37 =
    /// 108.
    /// </summary>
    private const float BordeVentanaIzquierdo = 7f;
    private const float BordeVentanaArriba = 6f;
    private const float BordeVentanaDerecho = 5f;
    private const float BordeVentanaAbajo = 5f;
    /// <summary>
    /// The title row height. Together with the top border of 6 it gives 37, the value exposed as
    /// `AltoCromoSuperior`.
    /// </summary>
    private const float AltoCabeceraVentana = 31f;
    /// <summary>
    /// Scales two things: the bevel colours in `PlacaHotbar` and the notice font size in
    /// `CajaAvisoAccion`. For the font, a band height of 28 gives round(28 × 0.56) = 16.
    /// </summary>
    private const float FuerzaCromoBajo = 0.56f;

    /// <summary>
    /// Throws `ArgumentNullException` for any null argument before painting anything. Each call
    /// paints one full frame; nothing is kept between calls except the two static caches.
    /// </summary>
    public static IReadOnlyList<AccionHud> Dibujar(CanvasItem lienzo, DisposicionMaqueta plano, EstadoHud estado)
    {
        ArgumentNullException.ThrowIfNull(lienzo);
        ArgumentNullException.ThrowIfNull(plano);
        ArgumentNullException.ThrowIfNull(estado);

        // Only the first frame pays for loading the theme; later frames reuse the cached instance.
        var tema = _tema ??= TemaOrnamentado.Cargar();
        // All text in this class uses Godot's fallback font, so string measurements and drawing
        // always agree on metrics.
        var fuente = ThemeDB.FallbackFont;

        // Painted before everything else, so every later element sits on top of it.
        TemaCristal.Izquierda(lienzo, plano, estado);

        // Rail, status bars and windows are drawn before the hotbar and the floating cards, so
        // those cards can overlap them.
        DibujarRiel(lienzo, tema, plano);
        DibujarEstado(lienzo, tema, fuente, plano, estado);
        DibujarVentanas(lienzo, tema, fuente, plano, estado);
        // Las casillas de la fila primero: las franjas de aviso y el tooltip
        // salen por encima.
        DibujarHotbar(lienzo, tema, fuente, plano, estado);
        // Action notice, target card, stamina card and announcement come after the hotbar so they
        // cover its slots where they overlap.
        DibujarAvisoAccion(lienzo, fuente, plano, estado);
        DibujarFichaObjetivo(lienzo, tema, fuente, plano, estado);
        DibujarFichaVigor(lienzo, fuente, plano, estado);
        DibujarAnuncio(lienzo, fuente, plano, estado);
        // Encima de todo para no taparse con las casillas de la mochila.
        DibujarTooltipHabilidad(lienzo, fuente, plano, estado);
        // The item tooltip is drawn after the skill tooltip; if both ever appear, the item one is
        // on top.
        DibujarTooltipObjeto(lienzo, fuente, plano, estado);
        // The tray is painted last of all.
        DibujarBandeja(lienzo, tema, plano);

        // The action list is rebuilt from the same layout and state rather than from what was
        // drawn. Each hit rectangle is exactly the layout rectangle used for painting.
        return Acciones(plano, estado);
    }

    private static void DibujarTooltipObjeto(CanvasItem lienzo, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // Draws only when all of these hold: the backpack is open, an item tooltip exists, and the
        // hovered index points at an existing backpack cell. A hover of −1 or past the end draws
        // nothing.
        if (!estado.MochilaAbierta || estado.TooltipObjeto is not { } tooltip
            || estado.MochilaHover < 0 || estado.MochilaHover >= plano.CeldasMochila.Count)
        {
            return;
        }

        var celda = plano.CeldasMochila[estado.MochilaHover];
        // A non-empty summary makes the box 54 tall with a separator and a second line; otherwise
        // it is 32 tall and shows only the name.
        var conDetalle = tooltip.Resumen.Length > 0;
        var tamano = new Vector2(250, conDetalle ? 54 : 32);
        var x = plano.Mochila.Marco.Position.X - tamano.X - 8;
        // Aligns the top with the hovered cell, but never above 8 and never so low that the box
        // passes the frame's bottom. Example: cell y = 400, frame bottom = 420, height 54 gives an
        // upper limit of 366, so y = 366. The outer `Max(8, …)` keeps the upper limit from falling
        // below the lower one.
        var y = Mathf.Clamp(celda.Position.Y, 8, Mathf.Max(8, plano.Mochila.Marco.End.Y - tamano.Y));
        var caja = new Rect2(new Vector2(Mathf.Max(8, x), y), tamano);
        lienzo.DrawRect(caja, new Color(0.035f, 0.035f, 0.035f, 0.97f));
        lienzo.DrawRect(caja, Bronce, false, 1.3f);
        Rotulo(lienzo, fuente, new Rect2(caja.Position + new Vector2(9, 4), new Vector2(caja.Size.X - 18, 23)),
            tooltip.Nombre, 14, TextoTitulo, HorizontalAlignment.Left);
        if (!conDetalle)
        {
            return;
        }

        // Separator 29 px below the top, between the name row (+4, 23 tall) and the summary row
        // (+31).
        lienzo.DrawLine(new Vector2(caja.Position.X + 8, caja.Position.Y + 29),
            new Vector2(caja.End.X - 8, caja.Position.Y + 29), BronceApagado, 1);
        Rotulo(lienzo, fuente, new Rect2(caja.Position + new Vector2(9, 31), new Vector2(caja.Size.X - 18, 19)),
            tooltip.Resumen, 11, TextoTecla, HorizontalAlignment.Left);
    }

    /// <summary>
    /// Las acciones VISIBLES del paso: el riel, el minimapa, la mochila y la
    /// hotbar. Las casillas vacías de la hotbar no llevan acción — un clic en el
    /// vacío no es una orden, simplemente no acierta nada.
    /// </summary>
    public static IReadOnlyList<AccionHud> Acciones(DisposicionMaqueta plano, EstadoHud estado)
    {
        // Public like `Dibujar`, so it can be called without painting; null layout or state throws
        // here.
        ArgumentNullException.ThrowIfNull(plano);
        ArgumentNullException.ThrowIfNull(estado);

        // The initial capacity of 48 is only a sizing hint; the list grows if there are more
        // actions.
        var acciones = new List<AccionHud>(48);
        // Pairs rail buttons with `Riel` entries by index, stopping at the shorter of the two. Any
        // extra layout button gets no action.
        for (var i = 0; i < plano.BotonesRiel.Count && i < Riel.Length; i++)
        {
            // Whether each action is enabled comes from the state's `Puede`. Disabled actions are
            // still listed, so the list has a fixed shape for the layout.
            acciones.Add(new AccionHud(Riel[i].Accion, plano.BotonesRiel[i]) { Habilitada = estado.Puede(Riel[i].Accion) });
        }

        for (var i = 0; i < plano.ControlesMinimapa.Count && i < AccionesMinimapa.Length; i++)
        {
            // Minimap controls are paired by index with `AccionesMinimapa`, the same index order
            // `DibujarVentanas` uses to choose their glyphs.
            acciones.Add(new AccionHud(AccionesMinimapa[i], plano.ControlesMinimapa[i]) { Habilitada = estado.Puede(AccionesMinimapa[i]) });
        }

        // The minimap viewer rectangle itself is a clickable `Mapa` action, added after the four
        // controls.
        acciones.Add(new AccionHud(TipoAccionHud.Mapa, plano.VisorMinimapa) { Habilitada = estado.Puede(TipoAccionHud.Mapa) });

        for (var i = 0; i < plano.BotonesBandeja.Count && i < AccionesBandeja.Length; i++)
        {
            // Tray buttons pair by index with `AccionesBandeja`: button 0 opens friends, button 1
            // toggles settings.
            acciones.Add(new AccionHud(AccionesBandeja[i], plano.BotonesBandeja[i]) { Habilitada = estado.Puede(AccionesBandeja[i]) });
        }

        // Backpack actions exist only while it is open. The header button closes it, and every
        // layout cell gets a `UsarInventario` action carrying its index.
        if (estado.MochilaAbierta)
        {
            acciones.Add(new AccionHud(TipoAccionHud.AlternarMochila, plano.Mochila.BotonCabecera) { Habilitada = estado.Puede(TipoAccionHud.AlternarMochila) });
            for (var i = 0; i < plano.CeldasMochila.Count; i++)
            {
                // Cells beyond the inventory list count as empty. They still get an action, but it
                // is disabled.
                var casilla = i < estado.Inventario.Count ? estado.Inventario[i] : CasillaHud.Nada;
                acciones.Add(new AccionHud(TipoAccionHud.UsarInventario, plano.CeldasMochila[i], i)
                {
                    Habilitada = !casilla.Vacia && estado.Puede(TipoAccionHud.UsarInventario),
                });
            }
        }

        // Unlike backpack cells, empty hotbar slots get no action at all. Only filled slots are
        // listed, each carrying its slot index and enabled through `PuedeHotbar`.
        for (var i = 0; i < plano.RanurasHotbar.Count; i++)
        {
            if (!(i < estado.Hotbar.Count ? estado.Hotbar[i] : CasillaHud.Nada).Vacia)
            {
                acciones.Add(new AccionHud(TipoAccionHud.UsarHotbar, plano.RanurasHotbar[i], i)
                    { Habilitada = estado.PuedeHotbar(i) });
            }
        }

        return acciones;
    }

    private static void DibujarEstado(CanvasItem lienzo, TemaOrnamentado tema, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // Un texto de experiencia con plantilla se sustituye por su porcentaje.
        var porcentaje = Mathf.RoundToInt(Mathf.Clamp(estado.Experiencia.Fraccion, 0f, 1f) * 100f);
        // Any '{' in the text marks it as a template and switches to the percentage. Invariant
        // culture keeps the digits independent of the player's locale.
        var texto = estado.Experiencia.Texto.Contains('{')
            ? porcentaje.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %"
            : ConEspacios(estado.Experiencia.Texto);
        // Fixed order: life, stamina, experience. The order matches `plano.Barras` by index, and
        // `DibujarFichaVigor` relies on stamina being index 1.
        var barras = new[]
        {
            (estado.Vida.Fraccion, ConEspacios(estado.Vida.Texto), RellenoVida),
            (estado.Vigor.Fraccion, ConEspacios(estado.Vigor.Texto), RellenoVigor),
            (estado.Experiencia.Fraccion, texto, RellenoExperiencia),
        };

        // Stops at the shorter of layout rows and value triples, so missing rows simply hide bars.
        for (var i = 0; i < plano.Barras.Count && i < barras.Length; i++)
        {
            var fila = plano.Barras[i];
            var (fraccion, rotulo, color) = barras[i];
            // The fill width is the row width times the clamped fraction; a 200 px row at 0.25
            // gets a 50 px fill. A fraction of 0 or below skips the fill, leaving only the label.
            var f = Mathf.Clamp(fraccion, 0f, 1f);
            if (f > 0f)
            {
                var relleno = new Rect2(fila.Position, new Vector2(fila.Size.X * f, fila.Size.Y));
                // A tip length of 0 keeps the fill's right edge straight.
                Cristal(lienzo, tema, relleno, 0f, color);
            }
            if (!string.IsNullOrWhiteSpace(rotulo))
            {
                // The font scales with row height but never goes below 13. Example: a 20 px row
                // gives round(17.2) = 17.
                Rotulo(lienzo, fuente, fila, rotulo, Math.Max(13, Mathf.RoundToInt(fila.Size.Y * 0.86f)),
                    Colors.White, HorizontalAlignment.Center);
            }
        }
    }

    /// <summary>
    /// Outlines the tip-shaped polygon from `ConPunta`, with the tip set to 62% of the height.
    /// Boxes under 6 px on either side are skipped.
    /// </summary>
    private static void Contorno(CanvasItem lienzo, Rect2 caja, Color alto, Color bajo, float grosor)
    {
        if (caja.Size.X < 6f || caja.Size.Y < 6f)
        {
            return;
        }

        var puntos = ConPunta(caja, caja.Size.Y * 0.62f);
        var cruce = caja.Position.Y + caja.Size.Y / 2f;
        for (var i = 0; i < puntos.Length; i++)
        {
            var a = puntos[i];
            var b = puntos[(i + 1) % puntos.Length];
            // Each edge is coloured by its midpoint: above the vertical centre it gets the light
            // colour, otherwise the dark one. The left edge's midpoint sits exactly on the centre,
            // so it counts as lower.
            lienzo.DrawLine(a, b, (a.Y + b.Y) / 2f < cruce ? alto : bajo, grosor, antialiased: true);
        }
    }

    /// <summary>
    /// Draws a gradient fill in horizontal bands, then grain on top. An empty or inverted rectangle
    /// draws nothing, which is why callers can pass a zero-width fill.
    /// </summary>
    private static void Cristal(CanvasItem lienzo, TemaOrnamentado tema, Rect2 relleno, float punta, Color color)
    {
        if (relleno.Size.X <= 0f || relleno.Size.Y <= 0f)
        {
            return;
        }

        // Cristal con brillo: el relleno se pinta en bandas horizontales, más
        // claras hacia el tercio superior. La punta recorta el lado derecho.
        var recorte = Mathf.Min(punta, relleno.Size.X);
        // Right edge at fractional height t. It is pulled in by the full tip length at t = 0 and t
        // = 1 and reaches `End.X` at t = 0.5, which makes a point in the middle of the right side.
        float Derecha(float t) => relleno.End.X - recorte * Mathf.Abs(1f - 2f * t);

        // Fourteen bands. Each one is a quadrilateral whose right edge follows `Derecha`, so
        // together they trace the tip shape.
        const int bandas = 14;
        for (var i = 0; i < bandas; i++)
        {
            // Maps a 0–1 fraction to a y coordinate inside the fill.
            float t(float d) => relleno.Position.Y + relleno.Size.Y * d;
            var y = t(i / (float)bandas);
            var n = t((i + 1) / (float)bandas);
            // How far the band's middle is from 34% of the height, in steps of 0.16. Band 4, whose
            // middle is at 0.321, gives −0.116 and a brightness of 1.752. Band 0, at 0.036, gives
            // −1.9 and a brightness of about 0.476.
            var centro = ((i + 0.5f) / bandas - 0.34f) / 0.16f;
            var brillo = 0.44f + 1.33f * Mathf.Exp(-centro * centro);
            var banda = new Color(Mathf.Min(1f, color.R * brillo), Mathf.Min(1f, color.G * brillo),
                Mathf.Min(1f, color.B * brillo), color.A);
            // Both corner x values are clamped to the fill's left edge.
            var i2 = Mathf.Max(relleno.Position.X, Derecha(i / (float)bandas));
            var n2 = Mathf.Max(relleno.Position.X, Derecha((i + 1) / (float)bandas));
            lienzo.DrawColoredPolygon(new[]
            {
                new Vector2(relleno.Position.X, y),
                new Vector2(i2, y),
                new Vector2(n2, n),
                new Vector2(relleno.Position.X, n),
            }, banda);
        }

        // Encima del color y del brillo, el grano.
        tema.DibujarGrano(lienzo, relleno);
    }

    /// <summary>
    /// Returns five points, clockwise from the top-left, with the point on the right at mid-height.
    /// The tip length is capped at the width. Example: a box of (0,0,100,20) with tip 12.4 gives
    /// (0,0), (87.6,0), (100,10), (87.6,20), (0,20).
    /// </summary>
    private static Vector2[] ConPunta(Rect2 caja, float punta)
    {
        var largoPunta = Mathf.Min(punta, caja.Size.X);
        var cy = caja.Position.Y + caja.Size.Y / 2f;
        return
        [
            caja.Position,
            new Vector2(caja.End.X - largoPunta, caja.Position.Y),
            new Vector2(caja.End.X, cy),
            new Vector2(caja.End.X - largoPunta, caja.End.Y),
            new Vector2(caja.Position.X, caja.End.Y),
        ];
    }

    /// <summary>
    /// Null or whitespace becomes "". Otherwise every '/' gets spaces around it, so "120/200"
    /// becomes "120 / 200".
    /// </summary>
    private static string ConEspacios(string texto) =>
        string.IsNullOrWhiteSpace(texto) ? "" : texto.Replace("/", " / ", StringComparison.Ordinal);

    private static void DibujarRiel(CanvasItem lienzo, TemaOrnamentado tema, DisposicionMaqueta plano)
    {
        // Every layout button gets a frame. Only buttons that have a `Riel` entry get an icon.
        for (var i = 0; i < plano.BotonesRiel.Count; i++)
        {
            var boton = plano.BotonesRiel[i];
            TemaCristal.Marco(lienzo, boton);
            var icono = CajaContenidoRiel(boton, i);
            // Tries the numbered crystal icon first, inside the button shrunk by 6 px per side.
            // Only when that returns false does it paint the glyph texture in the fixed 48 px box.
            if (i < Riel.Length && !ArteCristal.Icono(lienzo, Riel[i].Icono, boton.Grow(-6f)))
            {
                Glifo(lienzo, icono, Riel[i].Glifo, margen: 0f);
            }
        }

        // The chevron is drawn only when the layout gives that area a size.
        if (plano.GalonRiel.HasArea())
        {
            Chevron(lienzo, plano.GalonRiel);
        }
    }

    /// <summary>
    /// Returns a 48×48 box centred on the button, whatever the button's size. Example: a button at
    /// (10,10) sized 60×60 has its centre at (40,40), giving (16,16,48,48).
    /// </summary>
    private static Rect2 CajaContenidoRiel(Rect2 boton, int indice)
    {
        // El pictograma vive dentro de una caja fija y central del botón.
        var tamano = new Vector2(48, 48);
        return new Rect2(boton.GetCenter() - tamano / 2f, tamano);
    }

    private static void DibujarVentanas(CanvasItem lienzo, TemaOrnamentado tema, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // The window frame is painted before the viewer, so the map image sits on top of the
        // window's interior.
        Ventana(lienzo, tema, fuente, plano.Minimapa, estado.TituloMinimapa, aspa: true);
        DibujarVisorMinimapa(lienzo, plano, estado);

        for (var i = 0; i < plano.ControlesMinimapa.Count; i++)
        {
            // La ranura no se pinta: el control es un botón circular de cristal.
            var control = plano.ControlesMinimapa[i];
            // `Grow` adds the amount on every side, so the circle extends 10% of the control's
            // width beyond its slot all round.
            tema.DibujarBotonCircular(lienzo, control.Grow(control.Size.X * 0.1f));
            // A dark ring at 40% of the width. It is drawn only when that radius exceeds 4, which
            // means controls wider than 10 px.
            var relieve = control.Size.X * 0.4f;
            if (relieve > 4f)
            {
                lienzo.DrawArc(control.GetCenter(), relieve, 0f, Mathf.Tau, 32,
                    new Color(0.145f, 0.14f, 0.12f, 1f), Mathf.Max(1.5f, control.Size.X * 0.11f), true);
            }
            // The glyph is chosen by index in the same order as `AccionesMinimapa`: 0 is a plus
            // (zoom in), 1 a minus (zoom out), 2 a star (centre), and any later index a globe.
            switch (i)
            {
                case 0:
                    ConRelieve(lienzo, MetalGlifo, t => Cruz(lienzo, control, true, t));
                    break;
                case 1:
                    ConRelieve(lienzo, MetalGlifo, t => Cruz(lienzo, control, false, t));
                    break;
                case 2:
                    ConRelieve(lienzo, MetalGlifo, t => Estrella(lienzo, control, t));
                    break;
                default:
                    ConRelieve(lienzo, MetalGlifo, t => Globo(lienzo, control, t));
                    break;
            }
        }

        DibujarPanelEquipo(lienzo, tema, fuente, plano, estado);

        if (estado.MochilaAbierta)
        {
            // `Ventana` returns the x where the title text ends; the coin purse uses it to keep
            // clear of the title.
            var finRotulo = Ventana(lienzo, tema, fuente, plano.Mochila, estado.TituloMochila, aspa: true);
            DibujarMonedero(lienzo, fuente, plano.Mochila, finRotulo, estado.Monedas);

            for (var i = 0; i < plano.CeldasMochila.Count; i++)
            {
                var celda = plano.CeldasMochila[i];
                // Every cell gets its recess first, whether or not it holds an item.
                tema.DibujarRanura(lienzo, celda, HuecoCasilla);
                var casilla = i < estado.Inventario.Count ? estado.Inventario[i] : CasillaHud.Nada;
                // Cells at or past `CasillasAbiertas` are closed. With 20 open, index 20 and up
                // get the dark overlay.
                var cerrada = i >= estado.CasillasAbiertas;
                if (cerrada)
                {
                    // The overlay is drawn before the icon, so an item in a closed cell stays at
                    // full brightness and is flagged by the red border instead.
                    lienzo.DrawRect(celda, CasillaCerrada);
                }

                if (!casilla.Vacia)
                {
                    Icono(lienzo, celda, casilla, esObjeto: true);
                    // `CifraPila` decides for itself whether to show a number; an empty text draws
                    // nothing.
                    CifraPila(lienzo, fuente, celda, casilla.Cantidad);

                    if (cerrada)
                    {
                        lienzo.DrawRect(celda.Grow(-2f), BordeExceso, false, 2f);
                    }
                }
            }

            var tirador = plano.TiradorMochila.GetCenter();
            var medio = Mathf.Min(14f, plano.TiradorMochila.Size.X * 0.08f);
            lienzo.DrawLine(new Vector2(tirador.X - medio, tirador.Y), new Vector2(tirador.X + medio, tirador.Y), BronceApagado, 1.5f, true);
        }
    }

    private static void DibujarPanelEquipo(CanvasItem lienzo, TemaOrnamentado tema, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // A collapsed equipment panel paints nothing, not even its window.
        if (estado.EquipoRecogido)
        {
            return;
        }

        Ventana(lienzo, tema, fuente, plano.Equipo, estado.TituloEquipo, aspa: true);
        for (var i = 0; i < plano.RanurasEquipo.Count; i++)
        {
            var ranura = plano.RanurasEquipo[i];
            tema.DibujarRanura(lienzo, ranura, HuecoCasilla);
            // Only some slot indices map to a real piece; see `PiezaEquipada`. The others always
            // show as empty.
            var casilla = PiezaEquipada(estado, i);
            if (casilla.Vacia)
            {
                // Una ranura vacía muestra la silueta de su pieza.
                if (!ArteCristal.Equipo(lienzo, i, ranura))
                {
                    tema.DibujarSiluetaEquipoAprobada(lienzo, CavidadAprobadaEquipo[i], ranura);
                }
            }
            else
            {
                // Equipped pieces go through the item path with the equipped flag set.
                Icono(lienzo, ranura, casilla, esObjeto: true, equipado: true);
            }
        }
    }

    private static CasillaHud PiezaEquipada(EstadoHud estado, int indice)
    {
        // Only indices 1, 3 and 4 map to a slot (helmet, weapon, shield). Indices 0, 2, 5, 6 and
        // any other value give null, so those slots never show a piece.
        var ranura = indice switch
        {
            1 => (RanuraEquipo?)RanuraEquipo.Casco,
            2 => null,
            5 => null,
            6 => null,
            3 => RanuraEquipo.Arma,
            4 => RanuraEquipo.Escudo,
            _ => null,
        };
        // Returns the equipped cell when the slot exists in the dictionary; otherwise an empty
        // cell.
        return ranura is { } real && estado.Equipado.TryGetValue(real, out var piezaEquipada) ? piezaEquipada : CasillaHud.Nada;
    }

    /// <summary>
    /// Geometría del minimapa calculada una sola vez y usada por pintado y
    /// navegación.
    /// </summary>
    internal static TrazadoMinimapaHud CalcularMinimapa(Rect2 visor, EncuadreMinimapaHud encuadre)
    {
        // Hidden minimap, empty viewer or empty map size: the viewer is still returned, but the
        // destination, source and marker are empty rectangles. `DibujarVisorMinimapa` treats a
        // zero-width destination as "draw nothing".
        if (!encuadre.Visible || visor.Size.X <= 0f || visor.Size.Y <= 0f
            || encuadre.TamanoMapa.X <= 0 || encuadre.TamanoMapa.Y <= 0)
        {
            return new TrazadoMinimapaHud(visor, new Rect2(), new Rect2(), new Rect2());
        }

        var tamanoMapa = new Vector2(encuadre.TamanoMapa.X, encuadre.TamanoMapa.Y);
        // The largest source region for this map at the viewer's aspect ratio, as given by the
        // navigation helper. Zoom divides it.
        var maximo = NavegacionMinimapaHud.FuenteBase(tamanoMapa, visor.Size.X / visor.Size.Y);
        // Zoom is clamped to the navigation limits, so an out-of-range zoom cannot shrink or grow
        // the region further.
        var zoom = Mathf.Clamp(encuadre.Zoom, NavegacionMinimapaHud.ZoomMinimo, NavegacionMinimapaHud.ZoomMaximo);
        // Region size in map cells. If `FuenteBase` returns 64×64, zoom 2 shows 32×32 cells.
        var tamano = maximo / zoom;
        // Centres the region on the requested cell, then clamps its corner so it stays inside the
        // map. Example: centre (10,10) with size 32 on a 256-cell map gives −6, clamped to 0.
        var esquina = new Vector2(
            Mathf.Clamp(encuadre.Centro.X - tamano.X / 2f, 0f, tamanoMapa.X - tamano.X),
            Mathf.Clamp(encuadre.Centro.Y - tamano.Y / 2f, 0f, tamanoMapa.Y - tamano.Y));
        var fuente = new Rect2(esquina, tamano);
        // Screen pixels per map cell. A 160 px viewer showing 32 cells gives 5.
        var escala = visor.Size / tamano;
        // Adds half a cell so the marker sits at the cell's centre. Player (3,4) with escala 5 and
        // corner (0,0) lands at viewer + (17.5, 22.5).
        var jugador = encuadre.PosicionJugador + Vector2.One * 0.5f;
        var proyectado = visor.Position + (jugador - esquina) * escala;
        // The marker radius is half a cell, with a minimum of 2. At 5 px per cell it is 2.5.
        var radio = Mathf.Max(2f, escala.X * 0.5f);
        var jugadorEnPantalla = visor.HasPoint(proyectado);
        // When the projected point falls outside the viewer, the marker is an empty rectangle.
        // Later code uses its zero width to mean "player off-screen".
        var marca = jugadorEnPantalla ? new Rect2(proyectado - Vector2.One * radio, Vector2.One * radio * 2f) : new Rect2();
        // The destination is the whole viewer; the source is a region in map cells.
        return new TrazadoMinimapaHud(visor, visor, fuente, marca);
    }

    private static void DibujarVisorMinimapa(CanvasItem lienzo, DisposicionMaqueta plano, EstadoHud estado)
    {
        var visor = plano.VisorMinimapa;
        // The dark background is always painted, even when there is no texture to show.
        lienzo.DrawRect(visor, new Color(0.020f, 0.027f, 0.025f, 1.0f));
        // The frame 1 px outside the viewer passes the inner colours in different roles than
        // `Filetes` does: the top and left get the `Bajo` tone, the bottom gets the `Alto` tone.
        Filete(lienzo, visor.Grow(1f), FileteBajoDentro, FileteBajoDentro, FileteAltoDentro, FileteIzquierdoDentro);
        var trazado = CalcularMinimapa(visor, estado.EncuadreMinimapa);

        // No texture or no region means only the background and frame are shown.
        if (estado.Minimapa == null || trazado.Destino.Size.X <= 0f || trazado.Destino.Size.Y <= 0f)
        {
            return;
        }

        // The source rectangle is in map cells and is used directly as a texture region, so one
        // cell corresponds to one texture pixel.
        lienzo.DrawTextureRectRegion(estado.Minimapa, trazado.Destino, trazado.Fuente);

        if (trazado.MarcaJugador.Size.X > 0f)
        {
            // A four-point dart turned to the player's heading. The tip is 7 px ahead, the two
            // wings 5 px back and 5 px to each side, and a notch 2 px back. It is filled light,
            // then outlined dark, with the outline closed by repeating the first point.
            var centro = trazado.MarcaJugador.GetCenter();
            var direccion = TemaCristal.DireccionBrujula(estado.Orientacion);
            var lateral = direccion.Orthogonal();
            Vector2[] punta =
            [
                centro + direccion * 7f,
                centro - direccion * 5f + lateral * 5f,
                centro - direccion * 2f,
                centro - direccion * 5f - lateral * 5f,
            ];
            lienzo.DrawColoredPolygon(punta, new Color("e5e7df"));
            lienzo.DrawPolyline(
                [punta[0], punta[1], punta[2], punta[3], punta[0]],
                new Color("172326"), 1f, true);
        }

        // Stops when there are no quest targets. It also guards the division on the next lines
        // against an empty source.
        if (estado.ObjetivosMinimapa.Count == 0 || trazado.Fuente.Size.X <= 0f)
        {
            return;
        }

        // Dentro del mismo visor: una marca algo mayor que la del personaje.
        var porCasilla = trazado.Destino.Size / trazado.Fuente.Size;
        // The same cell-centre mapping that `CalcularMinimapa` uses for the player, now for
        // arbitrary cells.
        Vector2 EnPantalla(Vector2 casilla) =>
            trazado.Destino.Position + (casilla + Vector2.One * 0.5f - trazado.Fuente.Position) * porCasilla;

        // La ruta del encargo.
        DibujarCamino(lienzo, estado.CaminoMinimapa, EnPantalla, visor,
            MathF.Max(2f, porCasilla.X * 0.9f));

        // Targets are placed relative to the player marker, or relative to the viewer's centre
        // when the player is off-screen.
        var centroJugador = trazado.MarcaJugador.Size.X > 0f
            ? trazado.MarcaJugador.GetCenter()
            : visor.GetCenter();
        var caja = new RectanguloHud(visor.Position.X, visor.Position.Y, visor.Size.X, visor.Size.Y);
        foreach (var objetivo in estado.ObjetivosMinimapa)
        {
            var enPantalla = EnPantalla(objetivo);
            // Returns a point with a direction and whether the target lies inside the viewer
            // shrunk by an 8 px margin.
            var situacion = MarcaObjetivoMinimapa.Situar(caja, 8f,
                centroJugador.X, centroJugador.Y, enPantalla.X, enPantalla.Y);
            var punto = new Vector2(situacion.X, situacion.Y);
            var direccion = new Vector2(situacion.DireccionX, situacion.DireccionY);
            var lateral = direccion.Orthogonal();
            // A target inside the viewer gets a diamond, 12 px tall and 10 px wide. A target
            // outside gets a triangle at the edge point, aimed along the returned direction toward
            // it.
            Vector2[] marca = situacion.Dentro
                ?
                [
                    punto + new Vector2(0f, -6f),
                    punto + new Vector2(5f, 0f),
                    punto + new Vector2(0f, 6f),
                    punto + new Vector2(-5f, 0f),
                ]
                :
                [
                    punto + direccion * 7f,
                    punto - direccion * 4f + lateral * 5f,
                    punto - direccion * 4f - lateral * 5f,
                ];
            lienzo.DrawColoredPolygon(marca, MarcaEncargo);
            // Closes the outline by appending the first point after the others.
            lienzo.DrawPolyline([.. marca, marca[0]], ContornoMarcaEncargo, 1.5f, true);
        }
    }

    /// <summary>
    /// Marca la ruta con puntos espaciados según <paramref name="separacion"/>:
    /// marcar cada casilla dejaría un muro de puntos y no se podría seguir el camino.
    /// </summary>
    internal static void DibujarCamino(CanvasItem lienzo, System.Collections.Generic.IReadOnlyList<Vector2> camino,
        Func<Vector2, Vector2> enPantalla, Rect2 recorte, float separacion)
    {
        // A path with fewer than two points draws nothing.
        if (camino.Count < 2)
        {
            return;
        }

        // Steps through the path so dots land at least about 6 px apart on screen. At 2 px per
        // cell that is every 3rd point; at 9 px per cell it is every point.
        var cada = Math.Max(1, (int)MathF.Ceiling(6f / separacion));
        // Starts at index `cada` and stops before the last element, so the start and end cells
        // never get a dot.
        for (var i = cada; i < camino.Count - 1; i += cada)
        {
            var p = enPantalla(camino[i]);
            // Dots outside the clip rectangle are skipped, not clipped.
            if (!recorte.HasPoint(p))
            {
                continue;
            }
            // A dark disc, then a smaller gold one on top, giving a 0.9 px outline.
            lienzo.DrawCircle(p, 2.6f, ContornoMarcaEncargo);
            lienzo.DrawCircle(p, 1.7f, MarcaEncargo);
        }
    }

    /// <summary>
    /// Draws a cell's item texture. An id with no texture draws nothing.
    /// </summary>
    private static void Icono(CanvasItem lienzo, Rect2 caja, CasillaHud casilla, bool esObjeto = false, bool equipado = false)
    {
        _glifos ??= new BancoDeIconos();
        if (_glifos.De(casilla.ObjetoId) is not { } textura)
        {
            return;
        }

        // Los iconos de objeto se pintan tal cual, sin tintar ni sombrear.
        if (esObjeto)
        {
            // Item icons go through the item drawer with a white tint and the equipped flag.
            DibujoIconoObjeto.Dibujar(lienzo, textura, caja, Colors.White, equipado);
        }
        else
        {
            // Other icons (the hotbar path) fill the box minus 11% of its width on every side. A
            // 60 px box is inset 6.6 px.
            lienzo.DrawTextureRect(textura, caja.Grow(-caja.Size.X * 0.11f), tile: false);
        }
    }

    /// <summary>
    /// Paints a vertical scroll track: a fill, a frame inset by 1, a dark 1 px line on the left,
    /// and square arrow buttons whose side equals the track width at both ends.
    /// </summary>
    private static void BarraDesplazamiento(CanvasItem lienzo, TemaOrnamentado tema, Rect2 canal)
    {
        lienzo.DrawRect(canal, InteriorRanura);
        var vetaAlta = new Color(0.18f, 0.17f, 0.15f, 1f);
        var vetaBaja = new Color(0.15f, 0.14f, 0.12f, 1f);
        Filete(lienzo, canal.Grow(-1f), vetaAlta, vetaAlta, vetaBaja, vetaBaja);
        lienzo.DrawRect(new Rect2(new Vector2(canal.Position.X, canal.Position.Y), new Vector2(1f, canal.Size.Y)), new Color(0.125f, 0.118f, 0.1f, 1f));

        var anchoFlecha = new Vector2(canal.Size.X, canal.Size.X);
        var arriba = new Rect2(canal.Position, anchoFlecha);
        var abajo = new Rect2(new Vector2(canal.Position.X, canal.End.Y - canal.Size.X), anchoFlecha);
        tema.DibujarRanura(lienzo, arriba, HuecoCasilla);
        tema.DibujarRanura(lienzo, abajo, HuecoCasilla);
        Flecha(lienzo, arriba, arriba: true);
        Flecha(lienzo, abajo, arriba: false);
    }

    /// <summary>
    /// Draws a filled triangle whose half-size is 22% of the box width. For "up", the point is
    /// above the centre and the base below it at 0.7 of that distance; for "down" it is mirrored. A
    /// 20 px box gives a point 4.4 px above and a base 3.08 px below.
    /// </summary>
    private static void Flecha(CanvasItem lienzo, Rect2 caja, bool arriba)
    {
        var c = caja.GetCenter();
        var medio = caja.Size.X * 0.22f;
        var signo = arriba ? -1f : 1f;
        Vector2[] punta =
        [
            c + new Vector2(0f, signo * medio),
            c + new Vector2(-medio, -signo * medio * 0.7f),
            c + new Vector2(medio, -signo * medio * 0.7f),
        ];
        lienzo.DrawColoredPolygon(punta, Bronce);
    }

    /// <summary>Tinta del título de ventana, del borde exterior del marco y del
    /// gesto de los botones.</summary>
    private static readonly Color Bronce = new(0.48f, 0.76f, 0.91f, 1f);
    /// <summary>
    /// Dimmer tone used for separators, the tick's shadow, the backpack grip and the default notice
    /// border.
    /// </summary>
    private static readonly Color BronceApagado = new(0.30f, 0.43f, 0.52f, 1f);
    /// <summary>
    /// Title and card text colour, also returned as `TonoRotulo`.
    /// </summary>
    private static readonly Color TextoTitulo = new(0.82f, 0.89f, 0.94f, 1f);
    /// <summary>
    /// Colour for hotbar key labels, stack numbers and skill description lines.
    /// </summary>
    private static readonly Color TextoTecla = new("e0ebf2");
    /// <summary>
    /// Flat background behind the whole row of hotbar slots.
    /// </summary>
    private static readonly Color FondoHotbarMarea = new(0.086f, 0.09f, 0.094f, 1f);

    /// <summary>Altura de la cabecera de ventana.</summary>
    internal static float AltoCromoSuperior => 37f;

    /// <summary>El tono de los rótulos de ventana.</summary>
    internal static Color TonoRotulo => TextoTitulo;

    /// <summary>El filete de borde exterior del metal de ventana.</summary>
    internal static Color TonoBronce => Bronce;

    /// <summary>Su bisel/hueco medio, para componer otra placa con la misma llaneza.</summary>
    internal static Color TonoBronceApagado => BronceApagado;

    /// <summary><see cref="HuecoCasilla"/>: el fondo liso de una cavidad dentro
    /// de una ventana.</summary>
    internal static Color TonoHuecoCasilla => HuecoCasilla;

    /// <summary>El tamaño de letra de un rótulo de ventana.</summary>
    internal static int AltoRotuloVentana => System.Math.Max(9, Mathf.RoundToInt(AltoCabeceraVentana * 0.47f));

    /// <summary>La geometría de una ventana de familia: cabecera arriba con
    /// bordes fijos y el contenido debajo.</summary>
    internal static VentanaHud TrazarVentanaDeFamilia(Rect2 marco)
    {
        // The header spans the frame's width minus both side borders. The content starts right
        // under the title row and stops at the bottom border.
        var izquierda = marco.Position.X + BordeVentanaIzquierdo;
        var ancho = marco.Size.X - BordeVentanaIzquierdo - BordeVentanaDerecho;

        var titulo = new Rect2(izquierda, marco.Position.Y + BordeVentanaArriba, ancho, AltoCabeceraVentana);
        var contenido = new Rect2(izquierda, titulo.End.Y,
            ancho, marco.End.Y - BordeVentanaAbajo - titulo.End.Y);
        // The header button is a zero-size rectangle, so `Ventana` skips the button and returns
        // straight after the title.
        return new VentanaHud(marco, titulo, new Rect2(titulo.Position, Vector2.Zero), contenido);
    }

    /// <summary>TrazarVentanaDeFamilia + el pintado de la ventana. Devuelve la
    /// caja del contenido.</summary>
    internal static Rect2 DibujarVentanaDeFamilia(CanvasItem lienzo, Rect2 marco, string titulo)
    {
        // Throws on a null canvas. A frame 12 px wide or less, or 42 px tall or less, has no
        // content area; it is returned without painting.
        ArgumentNullException.ThrowIfNull(lienzo);
        var v = TrazarVentanaDeFamilia(marco);
        if (v.Contenido.Size.X <= 0f || v.Contenido.Size.Y <= 0f)
        {
            return v.Contenido;
        }
        var tema = _tema ??= TemaOrnamentado.Cargar();
        var fuente = ThemeDB.FallbackFont;
        // No header button is drawn here because the button has no size.
        Ventana(lienzo, tema, fuente, v, titulo, aspa: false);
        return v.Contenido;
    }

    /// <summary>Una casilla de familia con su marca de verificación opcional.</summary>
    internal static void DibujarCasillaDeFamilia(CanvasItem lienzo, Rect2 zona, bool marcada)
    {
        // Nothing is drawn for an empty zone; an unmarked box gets only its recess.
        ArgumentNullException.ThrowIfNull(lienzo);
        if (zona.Size.X <= 0f || zona.Size.Y <= 0f) return;
        (_tema ??= TemaOrnamentado.Cargar()).DibujarRanura(lienzo, zona, HuecoCasilla);
        if (!marcada) return;

        // The tick's thickness is 13% of the height, at least 2. Its corners sit at fixed
        // fractions of the zone. For 20×20 at the origin they are (4.8,10.4), (8.4,14.4) and
        // (15.6,5.4), with thickness 2.6.
        var grosor = Math.Max(2f, zona.Size.Y * 0.13f);
        var centro = zona.Position + zona.Size * new Vector2(0.42f, 0.72f);
        var izq = zona.Position + zona.Size * new Vector2(0.24f, 0.52f);
        var der = zona.Position + zona.Size * new Vector2(0.78f, 0.27f);
        var sombra = new Vector2(0f, 1f);
        // A shadow pass 1 px lower in the dim tone comes first, then the tick itself on top.
        lienzo.DrawLine(izq + sombra, centro + sombra, BronceApagado, grosor);
        lienzo.DrawLine(centro + sombra, der + sombra, BronceApagado, grosor);
        lienzo.DrawLine(izq, centro, Bronce, grosor);
        lienzo.DrawLine(centro, der, Bronce, grosor);
    }

    private static float Ventana(CanvasItem lienzo, TemaOrnamentado tema, Font fuente, VentanaHud ventana, string titulo, bool aspa, Color? interior = null)
    {
        // The theme paints the frame. A 1 px line marks the bottom of the title row.
        tema.DibujarVentana(lienzo, ventana.Marco);
        var y = ventana.Titulo.End.Y;
        lienzo.DrawLine(new Vector2(ventana.Titulo.Position.X, y), new Vector2(ventana.Titulo.End.X, y), new Color("39474a"));
        // The title font is 57% of the header height, at least 9; a 31 px header gives
        // round(17.67) = 18. The text starts 35% of the header height in from the left.
        var altoRotulo = Math.Max(9, Mathf.RoundToInt(ventana.Titulo.Size.Y * 0.57f));
        var rotulo = new Rect2(ventana.Titulo.Position + new Vector2(ventana.Titulo.Size.Y * 0.35f, -0.7f), ventana.Titulo.Size);
        Rotulo(lienzo, fuente, rotulo, titulo, altoRotulo, TextoTitulo, HorizontalAlignment.Left);
        // The end of the title is measured with the same font and size used to draw it.
        var finRotulo = rotulo.Position.X + fuente.GetStringSize(titulo, HorizontalAlignment.Left, -1f, altoRotulo).X;

        // With no header button, it returns here without drawing the recess.
        if (ventana.BotonCabecera.Size.X <= 0f || ventana.BotonCabecera.Size.Y <= 0f)
        {
            return finRotulo;
        }

        tema.DibujarRanura(lienzo, ventana.BotonCabecera, HuecoCasilla);

        if (aspa)
        {
            // `aspa` selects an X (close); otherwise a double downward chevron is drawn.
            Aspa(lienzo, ventana.BotonCabecera);
        }
        else
        {
            GalonDoble(lienzo, ventana.BotonCabecera);
        }

        return finRotulo;
    }

    /// <summary>Monedas a la derecha de un rótulo de ventana, con su icono, en el
    /// mismo tamaño que el rótulo y sin salirse de la cabecera.</summary>
    private static void DibujarMonedero(CanvasItem lienzo, Font fuente, VentanaHud ventana, float finRotulo, long monedas)
    {
        var titulo = ventana.Titulo;
        // The coin text uses the player's current culture, unlike the experience percentage.
        var texto = Monedero.Texto(monedas, System.Globalization.CultureInfo.CurrentCulture);
        // The icon side is 62% of the title height; 31 gives 19.
        var lado = Mathf.Round(titulo.Size.Y * 0.62f);
        // El monedero queda justo a la izquierda del botón de cierre.
        var derecha = (ventana.BotonCabecera.Size.X > 0f ? ventana.BotonCabecera.Position.X : titulo.End.X) - titulo.Size.Y * 0.3f;
        // Room left for the text: up to the right edge, minus a gap after the title of half the
        // title height, minus the icon and 4 px.
        var hueco = derecha - (finRotulo + titulo.Size.Y * 0.5f) - lado - 4f;

        var alto = Math.Max(9, Mathf.RoundToInt(titulo.Size.Y * 0.5f));
        // The font starts at half the title height (16 for 31) and shrinks one step at a time
        // until the text fits. At 9 it stops shrinking and draws even if the text is too wide.
        while (alto > 9 && fuente.GetStringSize(texto, HorizontalAlignment.Left, -1f, alto).X > hueco)
        {
            alto--;
        }

        var anchoTexto = fuente.GetStringSize(texto, HorizontalAlignment.Left, -1f, alto).X;
        // The text box ends exactly at the right edge and is right-aligned, so the amount grows to
        // the left.
        var caja = new Rect2(derecha - anchoTexto, titulo.Position.Y - 0.7f, anchoTexto, titulo.Size.Y);
        Rotulo(lienzo, fuente, caja, texto, alto, CifraMonedero, HorizontalAlignment.Right);

        // The icon sits 4 px left of the text, vertically centred in the title row, and is drawn
        // as a coin item cell.
        Icono(lienzo, new Rect2(caja.Position.X - lado - 4f, titulo.Position.Y + (titulo.Size.Y - lado) / 2f, lado, lado), new CasillaHud("moneda", 0, 1), esObjeto: true);
    }

    /// <summary>La capa que se pinta sobre una casilla de la hotbar: pulsada,
    /// seleccionada, deshabilitada o bajo el ratón, por ese orden.</summary>
    internal static CapaHotbar ResolverCapaHotbar(EstadoHud estado, int indice, bool habilitada)
    {
        // Checks run in priority order and the first match wins. A pressed slot that is also
        // selected shows only the pressed shade.
        ArgumentNullException.ThrowIfNull(estado);
        if (estado.HotbarPulsada == indice)
        {
            return new CapaHotbar(true, new Color(0f, 0f, 0f, 0.18f), false, Colors.Transparent);
        }
        if (estado.HotbarSeleccionada == indice)
        {
            return new CapaHotbar(false, Colors.Transparent, true, Bronce);
        }
        // The disabled shade is skipped while a cooldown is running, because the cooldown draws
        // its own darkening.
        if (!habilitada && !estado.RecargaHotbarEn(indice).Activa)
        {
            return new CapaHotbar(true, new Color(0.12f, 0.15f, 0.18f, 0.36f), false, Colors.Transparent);
        }
        if (estado.HotbarHover == indice)
        {
            // Hover is the translucent blue-tinted tone at 10% alpha.
            return new CapaHotbar(true, Bronce with { A = 0.10f }, false, Colors.Transparent);
        }
        return CapaHotbar.Ninguna;
    }

    private static void DibujarCapaHotbar(CanvasItem lienzo, Rect2 zona, CapaHotbar capa)
    {
        // The fill goes first and the 1.5 px border on top; a layer may have either, both or
        // neither.
        if (capa.TieneRelleno)
        {
            lienzo.DrawRect(zona, capa.Relleno);
        }
        if (capa.TieneFilete)
        {
            lienzo.DrawRect(zona, capa.Filete, false, 1.5f);
        }
    }

    private static void DibujarHotbar(CanvasItem lienzo, TemaOrnamentado tema, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // The background spans from the first slot to the end of the last and needs at least one
        // slot.
        lienzo.DrawRect(FondoCasillasHotbar(plano.RanurasHotbar), FondoHotbarMarea);
        TemaCristal.Hotbar(lienzo, plano.Hotbar);
        for (var i = 0; i < plano.RanurasHotbar.Count; i++)
        {
            var zona = plano.RanurasHotbar[i];
            // Casilla arriba y número de tecla abajo.
            var parteBaja = new Rect2(new Vector2(zona.Position.X, zona.End.Y - zona.Size.Y * 0.24f), new Vector2(zona.Size.X, zona.Size.Y * 0.24f));
            var bloque = new Rect2(zona.Position, new Vector2(zona.Size.X, zona.Size.Y * 0.76f));

            TemaCristal.Ranura(lienzo, bloque);
            var casilla = i < estado.Hotbar.Count ? estado.Hotbar[i] : CasillaHud.Nada;
            if (!casilla.Vacia)
            {
                Icono(lienzo, bloque, casilla);
            }

            var recarga = estado.RecargaHotbarEn(i);
            if (recarga.Activa)
            {
                // The cooldown shade rises from the bottom of the block. Half the time left on a
                // 38 px block darkens the lower 19 px.
                var nivel = bloque.Size.Y * recarga.FraccionRestante;
                lienzo.DrawRect(new Rect2(new Vector2(bloque.Position.X, bloque.End.Y - nivel), new Vector2(bloque.Size.X, nivel)), new Color(0f, 0f, 0f, 0.68f));
            }

            // The state layer covers the whole slot shrunk by 2 px, after the icon and the
            // cooldown shade.
            DibujarCapaHotbar(lienzo, zona.Grow(-2f), ResolverCapaHotbar(estado, i, estado.PuedeHotbar(i)));

            var seleccionada = estado.HotbarSeleccionada == i;
            if (seleccionada || recarga.Activa)
            {
                // A selected slot shows the used-skill text. Otherwise, while cooling down, it
                // shows whole seconds with an "s" suffix.
                var temporizador = seleccionada ? estado.TextoHabilidadUsada : $"{recarga.SegundosRestantes}s";
                var tamanoTemporizador = Math.Max(8, Mathf.RoundToInt(zona.Size.Y * 0.13f));
                // The text is drawn twice: a dark copy offset by 1 px, then white in place.
                Rotulo(lienzo, fuente, new Rect2(bloque.Position + Vector2.One, bloque.Size), temporizador, tamanoTemporizador, new Color(0f, 0f, 0f, 0.9f), HorizontalAlignment.Center);
                Rotulo(lienzo, fuente, bloque, temporizador, tamanoTemporizador, Colors.White, HorizontalAlignment.Center);
            }

            // Key labels come from `TeclasHotbar` by slot index, at 19% of the slot height with a
            // minimum of 11.
            Rotulo(lienzo, fuente, new Rect2(parteBaja.Position - new Vector2(0, 1), parteBaja.Size), TeclasHotbar[i], Math.Max(11, Mathf.RoundToInt(zona.Size.Y * 0.19f)), TextoTecla, HorizontalAlignment.Center);
        }
    }

    /// <summary>El fondo metálico que encuadra toda la hilera de casillas.</summary>
    private static Rect2 FondoCasillasHotbar(IReadOnlyList<Rect2> ranuras)
    {
        // Assumes the slots run left to right. The background height is taken from the first slot
        // only.
        var primera = ranuras[0];
        var ultima = ranuras[^1];
        return new Rect2(primera.Position,
            new Vector2(ultima.End.X - primera.Position.X, primera.Size.Y));
    }

    /// <summary>La misma caja que pinta <see cref="DibujarFichaObjetivo"/>, para
    /// que la navegación hable de donde está el cartel y no de un número propio.</summary>
    internal static Rect2 CajaFichaObjetivo(DisposicionMaqueta plano)
    {
        // The card is 30% of the world view's width, clamped to 300–480. A 1280 px view gives 384;
        // an 800 px view gives 300. It is always centred, 18 px below the top and 58 px tall.
        const float anchoMax = 480f;
        const float ancho = 300f;
        var caja = Mathf.Clamp(plano.Mundo.Size.X * 0.3f, ancho, anchoMax);
        return new Rect2(plano.Mundo.GetCenter().X - caja / 2f, plano.Mundo.Position.Y + 18f, caja, 58f);
    }

    /// <summary>La ficha del objetivo del mundo: con qué se cruza y cuánto le queda.</summary>
    private static void DibujarFichaObjetivo(CanvasItem lienzo, TemaOrnamentado tema, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // No target means no card.
        if (estado.FichaObjetivo is not { } ficha)
        {
            return;
        }

        var caja = CajaFichaObjetivo(plano);
        TemaCristal.Marco(lienzo, caja);
        var nombre = new Rect2(caja.Position + new Vector2(14, 6), new Vector2(caja.Size.X - 28, 18));
        Rotulo(lienzo, fuente, nombre, ficha.Nombre, 15, TextoTitulo, HorizontalAlignment.Center);

        // The bar sits below the name row, with 14 px side margins.
        var barra = new Rect2(caja.Position + new Vector2(14, 29), new Vector2(caja.Size.X - 28, 18));
        lienzo.DrawRect(barra, new Color(0.02f, 0.02f, 0.03f, 0.95f));
        // A maximum of 0 or less gives an empty bar rather than dividing. Example: 30 of 120 fills
        // a quarter and is labelled "30 / 120".
        var fraccion = ficha.VidaMaxima > 0 ? Mathf.Clamp(ficha.Vida / (float)ficha.VidaMaxima, 0f, 1f) : 0f;
        if (fraccion > 0f)
        {
            Cristal(lienzo, tema, new Rect2(barra.Position, new Vector2(barra.Size.X * fraccion, barra.Size.Y)), 0f, RellenoVida);
        }
        // The border is drawn after the fill so the fill cannot cover it.
        lienzo.DrawRect(barra, new Color(0.45f, 0.40f, 0.30f, 0.9f), false, 1f);
        Rotulo(lienzo, fuente, barra, $"{ficha.Vida} / {ficha.VidaMaxima}", 14, Colors.White, HorizontalAlignment.Center);
    }

    /// <summary>La ficha del vigor bajo las barras, mientras el ratón está sobre
    /// la barra de vigor: ancho fijo y altura por líneas.</summary>
    private static void DibujarFichaVigor(CanvasItem lienzo, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // Shown only while bar 1 is hovered, at least two bars exist and the text is not blank.
        // Bar 1 is stamina in `DibujarEstado`'s order.
        if (estado.BarraHover != 1 || plano.Barras.Count < 2 || string.IsNullOrWhiteSpace(estado.FichaVigor))
        {
            return;
        }

        const float anchoFicha = 316f;
        const float anchoTexto = anchoFicha - 16f;
        const int altoFila = 19;
        // The text is split to a 300 px width measured at size 14, the same size used to draw it.
        var lineas = PartirTextoPorAncho.Partir(estado.FichaVigor,
            anchoTexto, s => fuente.GetStringSize(s, HorizontalAlignment.Left, -1f, 14).X, 3);
        var debajoDeLa = plano.Barras[^1];
        // Aligned with the stamina bar's left edge and placed 8 px below the last bar. The height
        // is 12 plus 19 per line, so two lines give 50.
        var caja = new Rect2(plano.Barras[1].Position.X, debajoDeLa.End.Y + 8f, anchoFicha, 12f + lineas.Count * altoFila);

        lienzo.DrawRect(caja, new Color(0.04f, 0.05f, 0.06f, 0.97f));
        lienzo.DrawRect(caja, RellenoVigor, false, 1.5f);
        for (var i = 0; i < lineas.Count; i++)
        {
            var y = caja.Position.Y + 4f + i * altoFila;
            Rotulo(lienzo, fuente, new Rect2(new Vector2(caja.Position.X + 8, y), new Vector2(caja.Size.X - 16, altoFila)), lineas[i], 14, TextoTitulo, HorizontalAlignment.Left);
        }
    }

    private static void DibujarAnuncio(CanvasItem lienzo, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // Deconstructs the optional (announcement, fraction) pair. A missing announcement or a
        // fraction of 0 or less draws nothing.
        if (estado.Anuncio is not var (anuncio, fraccion) || fraccion <= 0f)
        {
            return;
        }

        // The width is the widest line at size 17, or the title at size 30 if wider, plus 64 px.
        // It is clamped between 320 and 70% of the world view.
        var ancho = Mathf.Clamp(anuncio.Lineas.Select(l => fuente.GetStringSize(l, HorizontalAlignment.Left, -1f, 17).X).Append(fuente.GetStringSize(anuncio.Titulo, HorizontalAlignment.Left, -1f, 30).X).Max() + 64f, 320f, plano.Mundo.Size.X * 0.7f);
        // The height is 64 plus 24 per line; the box is centred horizontally and its middle sits
        // at 30% of the world view's height.
        var alto = 64f + anuncio.Lineas.Count * 24f;
        var caja = new Rect2(plano.Mundo.GetCenter().X - ancho / 2f, plano.Mundo.Position.Y + plano.Mundo.Size.Y * 0.3f - alto / 2f, ancho, alto);

        // The fraction fades everything together: background alpha is 0.92 times it, and the
        // border and both text colours take it as alpha.
        lienzo.DrawRect(caja, new Color(0.05f, 0.04f, 0.03f, 0.92f * fraccion));
        lienzo.DrawRect(caja, FiloAviso(SeveridadAviso.Logro) with { A = fraccion }, false, 2f);
        Rotulo(lienzo, fuente, new Rect2(caja.Position + new Vector2(16, 10), new Vector2(caja.Size.X - 32, 38)), anuncio.Titulo, 30, new Color(1f, 0.83f, 0.23f, fraccion), HorizontalAlignment.Center);
        for (var i = 0; i < anuncio.Lineas.Count; i++)
        {
            Rotulo(lienzo, fuente, new Rect2(caja.Position + new Vector2(16, 52 + i * 24), new Vector2(caja.Size.X - 32, 22)), anuncio.Lineas[i], 17, new Color(0.94f, 0.92f, 0.86f, fraccion), HorizontalAlignment.Center);
        }
    }

    /// <summary>La franja del aviso sobre la hilera de habilidades, con su altura y
    /// tamaño de letra según lo largo que sea el texto. Si hay tooltip de
    /// habilidad, el aviso sube por encima de él.</summary>
    internal static (Rect2 Caja, IReadOnlyList<string> Lineas, int Tamano, float Fondo)? CajaAvisoAccion(
        Font fuente, DisposicionMaqueta plano, string aviso, TooltipHabilidadHud? tooltip, int hotbarHover)
    {
        // Blank text means no notice and a null result.
        if (string.IsNullOrWhiteSpace(aviso))
        {
            return null;
        }

        // The band height is 38% of the first slot's height, at least 28. A 90 px slot gives 34.2.
        var fondo = Math.Max(28f, plano.RanurasHotbar[0].Size.Y * 0.38f);
        const float anchoMax = 560f;
        // The width is 78% of the hotbar, at most 560; the text keeps 8 px margins.
        var ancho = Math.Min(anchoMax, plano.Hotbar.Size.X * 0.78f);
        // At 34.2 the font is max(15, round(19.15)) = 19.
        var tamano = Math.Max(15, Mathf.RoundToInt(fondo * FuerzaCromoBajo));
        var maxTexto = ancho - 16f;
        var lineas = PartirTextoPorAncho.Partir(aviso, maxTexto, s => fuente.GetStringSize(s, HorizontalAlignment.Left, -1f, tamano).X, 3);
        var paso = fondo * 0.78f;
        // Each extra line adds 78% of the band height. One line gives 38.2 px; two give 34.2 +
        // 26.68 + 4 = 64.88.
        var alto = fondo + paso * (lineas.Count - 1) + 4f;
        // By default the notice's bottom sits 7 px above the hotbar.
        var debajo = plano.Hotbar.Position.Y - 7f;
        if (tooltip is not null && hotbarHover >= 0 && hotbarHover < plano.RanurasHotbar.Count)
        {
            // Uses the same 44-character split as `DibujarTooltipHabilidad`, so both compute the
            // same tooltip height.
            var encajado = PartirTextoTooltip(tooltip.Descripcion, 44);
            // With a skill tooltip over a valid slot, the notice moves up to end 5 px above that
            // tooltip.
            debajo = CajaTooltipHabilidad(plano, hotbarHover, encajado.Count).Position.Y - 5f;
        }

        return (new Rect2(new Vector2(plano.Hotbar.GetCenter().X - ancho / 2f, debajo - alto), new Vector2(ancho, alto)),
            lineas, tamano, fondo);
    }

    internal static void DibujarAvisoAccion(CanvasItem lienzo, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // A null from `CajaAvisoAccion` means there is nothing to draw.
        if (CajaAvisoAccion(fuente, plano, estado.AvisoAccion, estado.TooltipHabilidad, estado.HotbarHover) is not var (caja, lineas, tamano, fondo))
        {
            return;
        }

        // This must match the step in `CajaAvisoAccion`, otherwise lines would no longer fit the
        // computed box.
        var paso = fondo * 0.78f;
        lienzo.DrawRect(caja, new Color(0.075f, 0.055f, 0.045f, 0.97f));
        lienzo.DrawRect(caja, FiloAviso(estado.SeveridadAvisoAccion), false, 1.5f);
        for (var i = 0; i < lineas.Count; i++)
        {
            // Each line is a full band height tall, starting 2 px down and stepping by the reduced
            // line step, so the rows overlap vertically.
            Rotulo(lienzo, fuente, new Rect2(caja.Position + new Vector2(8, 2 + i * paso), new Vector2(caja.Size.X - 16, fondo)), lineas[i], tamano, TextoTitulo, HorizontalAlignment.Center);
        }
    }

    /// <summary>El color del aviso por su severidad.</summary>
    internal static Color FiloAviso(SeveridadAviso severidad) => severidad switch
    {
        SeveridadAviso.Logro => new Color(0.86f, 0.7f, 0.34f, 1f),
        SeveridadAviso.Rechazo => new Color(0.8f, 0.26f, 0.2f, 1f),
        SeveridadAviso.Advertencia => Bronce,
        _ => BronceApagado,
    };

    /// <summary>
    /// Parte el texto en líneas de como mucho el ancho indicado, para que una
    /// descripción larga no se salga por los lados de la caja.
    /// </summary>
    internal static IReadOnlyList<string> PartirTextoTooltip(string texto, int maximoCaracteres)
    {
        // Blank text returns an empty list before the range check, so blank text never throws even
        // with a limit below 1.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return [];
        }

        if (maximoCaracteres < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximoCaracteres));
        }

        var lineas = new List<string>();
        var actual = "";
        // Splits on spaces only and drops empty pieces, so runs of spaces collapse. Tabs and
        // newlines stay inside words.
        foreach (var palabra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidata = actual.Length == 0 ? palabra : $"{actual} {palabra}";
            // The first word of a line is always taken, so a word longer than the limit sits alone
            // on its own line and is not cut.
            if (actual.Length == 0 || candidata.Length <= maximoCaracteres)
            {
                actual = candidata;
                continue;
            }

            // Greedy wrapping by character count. With a limit of 10, "uno dos tres cuatro"
            // becomes "uno dos", "tres", "cuatro".
            lineas.Add(actual);
            actual = palabra;
        }

        if (actual.Length > 0)
        {
            lineas.Add(actual);
        }

        return lineas;
    }

    /// <summary>
    /// La caja del tooltip de una casilla de habilidad: centrada en ella y
    /// subida un poco para no taparla, sin salirse de la fila.
    /// <paramref name="lineasDescripcion"/> la estira en altura para que las
    /// líneas partidas por <see cref="PartirTextoTooltip"/> no se salgan de ella.
    /// </summary>
    internal static Rect2 CajaTooltipHabilidad(DisposicionMaqueta plano, int indice, int lineasDescripcion)
    {
        // A null layout throws. An index outside the hotbar throws `ArgumentOutOfRangeException`.
        ArgumentNullException.ThrowIfNull(plano);
        if (indice < 0 || indice >= plano.RanurasHotbar.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(indice));
        }

        var zona = plano.RanurasHotbar[indice];
        // The width is 43% of the hotbar, at most 330.
        var ancho = Math.Min(330f, plano.Hotbar.Size.X * 0.43f);
        // The height is 58 plus 17 per description line, counting at least one line. Zero or one
        // line gives 75; three give 109.
        var alto = 58f + Math.Max(1, lineasDescripcion) * 17f;
        var centro = zona.GetCenter().X;
        // Centred on the slot, then clamped inside the hotbar's horizontal span. With the hotbar
        // at 100–900, width 330 and slot centre 150, x becomes 100.
        var x = Mathf.Clamp(centro - ancho / 2f, plano.Hotbar.Position.X, plano.Hotbar.End.X - ancho);
        // The tooltip's bottom sits 8 px above the slot.
        return new Rect2(new Vector2(x, zona.Position.Y - alto - 8f), new Vector2(ancho, alto));
    }

    private static void DibujarTooltipHabilidad(CanvasItem lienzo, Font fuente, DisposicionMaqueta plano, EstadoHud estado)
    {
        // Needs a tooltip and a hovered index inside the hotbar, the same bounds
        // `CajaTooltipHabilidad` would otherwise throw on.
        if (estado.TooltipHabilidad is not { } tooltip || estado.HotbarHover < 0 || estado.HotbarHover >= plano.RanurasHotbar.Count)
        {
            return;
        }

        var lineas = PartirTextoTooltip(tooltip.Descripcion, 44);
        var caja = CajaTooltipHabilidad(plano, estado.HotbarHover, lineas.Count);
        lienzo.DrawRect(caja, new Color(0.035f, 0.035f, 0.035f, 0.97f));
        lienzo.DrawRect(caja, Bronce, false, 1.3f);
        lienzo.DrawLine(new Vector2(caja.Position.X + 8, caja.Position.Y + 29), new Vector2(caja.End.X - 8, caja.Position.Y + 29), BronceApagado, 1);
        Rotulo(lienzo, fuente, new Rect2(caja.Position + new Vector2(9, 3), new Vector2(caja.Size.X - 18, 23)), tooltip.Nombre, 14, TextoTitulo, HorizontalAlignment.Left);
        Rotulo(lienzo, fuente, new Rect2(caja.Position + new Vector2(9, 31), new Vector2(caja.Size.X - 18, 19)), tooltip.Resumen, 10, Bronce, HorizontalAlignment.Left);
        // The description starts 51 px below the top, after name (+3), separator (+29) and summary
        // (+31). Each line takes 17 px, matching the 17 per line in the box height.
        var y = caja.Position.Y + 51;
        foreach (var linea in lineas)
        {
            Rotulo(lienzo, fuente, new Rect2(new Vector2(caja.Position.X + 9, y), new Vector2(caja.Size.X - 18, 17)), linea, 11, TextoTecla, HorizontalAlignment.Left);
            y += 17;
        }
    }

    private static void DibujarBandeja(CanvasItem lienzo, TemaOrnamentado tema, DisposicionMaqueta plano)
    {
        // Each button gets a recess. Button 0 (friends in `AccionesBandeja`) gets the speech
        // bubble; every other button gets the gear glyph.
        TemaCristal.Marco(lienzo, plano.Bandeja);
        for (var i = 0; i < plano.BotonesBandeja.Count; i++)
        {
            TemaCristal.Ranura(lienzo, plano.BotonesBandeja[i]);
            if (i == 0)
            {
                Burbuja(lienzo, plano.BotonesBandeja[i].Grow(-8f), TemaCristal.Texto);
            }
            else
            {
                // A 0.2 margin insets the glyph by 20% of the button width on each side.
                Glifo(lienzo, plano.BotonesBandeja[i], "glifo_engranaje", apagado: false, margen: 0.2f);
            }
        }
    }

    /// <summary>Filetes dentro del borde exterior: dos negros de fondo, uno de
    /// luz ponderado por <paramref name="fuerza"/> y uno interior.</summary>
    private static void Filetes(CanvasItem lienzo, Rect2 zona, float fuerza)
    {
        // Scales the colour channels by a factor and keeps alpha.
        Color Con(Color c, float f) => new(c.R * f, c.G * f, c.B * f, c.A);
        var external = new Color(0.008f, 0.008f, 0.007f, 1f);
        // Two near-black frames at insets 3 and 6 go first. The light frame at inset 1 and the
        // inner frame at inset 4 follow; at inset 4 the later frame covers the pixel row it shares
        // with inset 3.
        Filete(lienzo, zona.Grow(-3f), external, external, external, external);
        Filete(lienzo, zona.Grow(-6f), external, external, external, external);
        Filete(lienzo, zona.Grow(-1f),
            Con(FileteAlto, fuerza),
            Con(FileteIzquierdo, fuerza),
            Con(FileteBajo, fuerza),
            Con(FileteDerecho, fuerza));
        Filete(lienzo, zona.Grow(-4f), FileteAltoDentro, FileteIzquierdoDentro, FileteBajoDentro, FileteDerechoDentro);
    }

    private static void Filete(CanvasItem lienzo, Rect2 c, Color alto, Color izquierda, Color bajo, Color derecha)
    {
        // The inner row of each side is the same colour at 62% brightness with alpha unchanged;
        // 0.5 grey becomes 0.31.
        Color Caida(Color t) => new(t.R * 0.62f, t.G * 0.62f, t.B * 0.62f, t.A);
        // Anything under 6 px on a side is skipped, since the 2 px bands on each side would
        // overlap.
        if (c.Size.X < 6f || c.Size.Y < 6f)
        {
            return;
        }

        // Top and bottom are drawn first, then left and right, so the corner pixels take the side
        // colours.
        lienzo.DrawRect(new Rect2(c.Position, new Vector2(c.Size.X, 1f)), alto);
        lienzo.DrawRect(new Rect2(c.Position + new Vector2(0f, 1f), new Vector2(c.Size.X, 1f)), Caida(alto));
        lienzo.DrawRect(new Rect2(new Vector2(c.Position.X, c.End.Y - 1f), new Vector2(c.Size.X, 1f)), bajo);
        lienzo.DrawRect(new Rect2(new Vector2(c.Position.X, c.End.Y - 2f), new Vector2(c.Size.X, 1f)), Caida(bajo));
        lienzo.DrawRect(new Rect2(c.Position, new Vector2(1f, c.Size.Y)), izquierda);
        lienzo.DrawRect(new Rect2(c.Position + new Vector2(1f, 0f), new Vector2(1f, c.Size.Y)), Caida(izquierda));
        lienzo.DrawRect(new Rect2(new Vector2(c.End.X - 1f, c.Position.Y), new Vector2(1f, c.Size.Y)), derecha);
        lienzo.DrawRect(new Rect2(new Vector2(c.End.X - 2f, c.Position.Y), new Vector2(1f, c.Size.Y)), Caida(derecha));
    }

    /// <summary>Escuadras en las cuatro esquinas: arriba del color de luz y abajo
    /// del caído.</summary>
    private static void Escuadras(CanvasItem lienzo, Rect2 zona, float fuerza)
    {
        // The bracket colours come from the outer top and bottom frame tones, scaled by the
        // strength, with green at 90% and blue at 70%.
        var arriba = new Color(FileteAlto.R * fuerza, FileteAlto.G * fuerza * 0.9f, FileteAlto.B * fuerza * 0.7f, 1f);
        var abajo = new Color(FileteBajo.R * fuerza, FileteBajo.G * fuerza * 0.9f, FileteBajo.B * fuerza * 0.7f, 1f);
        var lado = Mathf.Min(zona.Size.X, zona.Size.Y);
        // Boxes with a shorter side under 24 px get no brackets.
        if (lado < 24f)
        {
            return;
        }

        // Bar length is 16% of the shorter side (6–22) and the corner cut is 4% (3–6). A 100 px
        // side gives 16 and 4.
        var anchura = Mathf.Clamp(lado * 0.16f, 6f, 22f);
        var hueco = Mathf.Clamp(lado * 0.04f, 3f, 6f);
        // Works 1 px inside the box. Each tuple gives a corner and which way to go along x and y
        // from it.
        var dentro = zona.Grow(-1f);
        (Vector2 Esquina, float HaciaX, float HaciaY, Color Color)[] esquinas =
        [
            (dentro.Position, 1f, 1f, arriba),
            (new Vector2(dentro.End.X, dentro.Position.Y), -1f, 1f, arriba),
            (new Vector2(dentro.Position.X, dentro.End.Y), 1f, -1f, abajo),
            (dentro.End, -1f, -1f, abajo),
        ];
        foreach (var (punta, haciaX, haciaY, color) in esquinas)
        {
            var enX = punta + new Vector2(haciaX * hueco, 0f);
            var enY = punta + new Vector2(0f, haciaY * hueco);
            // Un talle negro bajo la línea antes del filete.
            lienzo.DrawColoredPolygon([punta, enX, enY], new Color(0f, 0f, 0f, 0.88f));
            // A diagonal across the cut, then a 2 px bar along the horizontal edge and a
            // 70%-length line down the vertical edge. The bar shifts up 1 px on the bottom
            // corners.
            lienzo.DrawLine(enX, enY, color, 1.6f, antialiased: true);
            // `Min` makes the rectangle start at the left end whichever way the bar runs.
            lienzo.DrawRect(new Rect2(new Vector2(Mathf.Min(enX.X, enX.X + haciaX * anchura), enX.Y - (haciaY > 0f ? 0f : 1f)), new Vector2(anchura, 2f)), color);
            lienzo.DrawLine(enY, enY + new Vector2(0f, haciaY * anchura * 0.7f), haciaX > 0f ? FileteIzquierdo : FileteDerecho, 1.4f, antialiased: true);
        }
    }

    /// <summary>Pinta el gesto dos veces: desplazado un píxel con la sombra y
    /// luego en su sitio con el tono.</summary>
    private static void ConRelieve(CanvasItem lienzo, Color tono, Action<Color> dibujar)
    {
        // Shifts all following drawing by (1,1) for the shadow pass. It then sets the offset back
        // to zero, so any transform set before the call is replaced.
        lienzo.DrawSetTransform(Vector2.One);
        dibujar(Sombra);
        lienzo.DrawSetTransform(Vector2.Zero);
        dibujar(tono);
    }

    private static void Herrajes(CanvasItem lienzo, Rect2 zona, float fuerza = 1f)
    {
        // The frames go first, so the corner brackets are painted over them.
        Filetes(lienzo, zona, fuerza);
        Escuadras(lienzo, zona, fuerza);
    }

    /// <summary>Remate de esquina recortada: contorno de seis puntos, con la parte
    /// alta en color de luz y la baja en sombra. <paramref name="espejo"/> remata
    /// la punta del otro lado.</summary>
    private static void Remate(CanvasItem lienzo, Rect2 caja, bool espejo = false)
    {
        // Boxes under 14 px on either side are skipped.
        if (caja.Size.X < 14f || caja.Size.Y < 14f)
        {
            return;
        }

        var altoIzq = caja.Size.Y * 0.34f;   // la cresta de la punta, del lado del borde alto
        var topeX = caja.Size.X * 0.42f;
        var topeY = caja.Size.Y * 0.17f;
        var finX = caja.Size.X * 0.25f;
        // A six-point outline with the top-left corner cut and a smaller bottom-left cut. For
        // 100×40, not mirrored, the points are (0,13.6), (42,0), (100,0), (100,40), (25,40),
        // (0,33.2). Mirroring swaps the x coordinates.
        Vector2[] punta =
        [
            new Vector2(espejo ? caja.End.X : caja.Position.X, caja.Position.Y + altoIzq),
            new Vector2(espejo ? caja.End.X - topeX : caja.Position.X + topeX, caja.Position.Y),
            new Vector2(espejo ? caja.Position.X : caja.End.X, caja.Position.Y),
            new Vector2(espejo ? caja.Position.X : caja.End.X, caja.End.Y),
            new Vector2(espejo ? caja.End.X - finX : caja.Position.X + finX, caja.End.Y),
            new Vector2(espejo ? caja.End.X : caja.Position.X, caja.End.Y - topeY),
        ];

        var cima = caja.Position.Y + caja.Size.Y / 2f;
        for (var i = 0; i < punta.Length; i++)
        {
            var a = punta[i];
            var b = punta[(i + 1) % punta.Length];
            // Edges whose midpoint is above the box centre get the inner top tone; the rest get
            // the inner bottom tone.
            lienzo.DrawLine(a, b, (a.Y + b.Y) / 2f < cima ? FileteAltoDentro : FileteBajoDentro, 1.2f, antialiased: true);
        }
    }

    /// <summary>Placa de la hotbar con las esquinas de arriba cortadas y un bisel
    /// de cuatro trazos: el canto de arriba de luz y el de abajo en sombra.</summary>
    private static void PlacaHotbar(CanvasItem lienzo, TemaOrnamentado tema, Rect2 caja)
    {
        // The cut corners go 36.9% of the height down and 4.19% of the width in. A 600×80 plate
        // gives 29.52 and 25.14.
        var yBorde = caja.Size.Y * 0.369f;
        var xBorde = caja.Size.X * 0.0419f;
        Vector2[] placa =
        [
            new Vector2(caja.Position.X + xBorde, caja.Position.Y),
            new Vector2(caja.End.X - xBorde, caja.Position.Y),
            new Vector2(caja.End.X, caja.Position.Y + yBorde),
            new Vector2(caja.End.X, caja.End.Y),
            new Vector2(caja.Position.X, caja.End.Y),
            new Vector2(caja.Position.X, caja.Position.Y + yBorde),
        ];
        var negro = new Color(0.064f, 0.059f, 0.05f, 1f);
        // The dark fill goes first. Metal and grain are then applied separately to the narrow top
        // band and to the full-width body below it.
        lienzo.DrawColoredPolygon(placa, negro);
        tema.DibujarMetalMarco(lienzo, new Rect2(caja.Position + new Vector2(xBorde, 0f), new Vector2(caja.Size.X - xBorde * 2f, yBorde)), negro);
        tema.DibujarMetalMarco(lienzo, new Rect2(caja.Position + new Vector2(0f, yBorde), new Vector2(caja.Size.X, caja.Size.Y - yBorde)), negro);
        tema.DibujarGrano(lienzo, new Rect2(caja.Position + new Vector2(xBorde, 0f), new Vector2(caja.Size.X - xBorde * 2f, yBorde)));
        tema.DibujarGrano(lienzo, new Rect2(caja.Position + new Vector2(0f, yBorde), new Vector2(caja.Size.X, caja.Size.Y - yBorde)));

        var cima = caja.Position.Y + caja.Size.Y / 2f;
        var negroBisel = new Color(0.008f, 0.008f, 0.007f, 1f);
        // Four bevel passes at insets 1, 2.6, 4.2 and 6. Odd passes are black 1.2 px lines. Pass 0
        // uses the outer tones at 56% strength, 2.2 px wide. Pass 2 uses the inner tones, 1.4 px
        // wide.
        for (var i = 0; i < 4; i++)
        {
            var sombra = i % 2 == 1;
            var filete = i >= 2;
            var desplazamiento = i switch
            {
                0 => 1f,
                1 => 2.6f,
                2 => 4.2f,
                _ => 6f,
            };
            for (var j = 0; j < placa.Length; j++)
            {
                var a = Encoger(placa[j], caja, desplazamiento);
                var b = Encoger(placa[(j + 1) % placa.Length], caja, desplazamiento);
                // Each edge is lit or shaded by whether its midpoint is above the plate's vertical
                // centre.
                var arriba = (a.Y + b.Y) / 2f < cima;
                var color = sombra
                    ? negroBisel
                    : filete
                        ? (arriba ? FileteAltoDentro : FileteBajoDentro)
                        : (arriba
                            ? new Color(FileteAlto.R * FuerzaCromoBajo, FileteAlto.G * FuerzaCromoBajo, FileteAlto.B * FuerzaCromoBajo, 1f)
                            : new Color(FileteBajo.R * FuerzaCromoBajo, FileteBajo.G * FuerzaCromoBajo, FileteBajo.B * FuerzaCromoBajo, 1f));
                lienzo.DrawLine(a, b, color, sombra ? 1.2f : filete ? 1.4f : 2.2f, true);
            }
        }
    }

    /// <summary>
    /// Moves each coordinate toward the box centre by the amount, using its sign, so a coordinate
    /// exactly at the centre stays put. With centre (50,50), (0,0) moved by 2 becomes (2,2) and
    /// (25,0) becomes (27,2).
    /// </summary>
    private static Vector2 Encoger(Vector2 punto, Rect2 caja, float cuanto)
    {
        var centro = caja.GetCenter();
        var rel = punto - centro;
        return new Vector2(centro.X + rel.X - Mathf.Sign(rel.X) * cuanto, centro.Y + rel.Y - Mathf.Sign(rel.Y) * cuanto);
    }

    /// <summary>Superficie interior de una placa.</summary>
    private static void Interior(CanvasItem lienzo, TemaOrnamentado tema, Rect2 placa, Color? tono = null)
    {
        // Delegates entirely to the crystal surface with a light level of 0.72.
        TemaCristal.Superficie(lienzo, placa, luz: 0.72f);
    }

    private static void Glifo(CanvasItem lienzo, Rect2 caja, string id, bool apagado = false, float margen = 0.2f)
    {
        _glifos ??= new BancoDeIconos();
        // An id with no texture draws nothing.
        if (_glifos.De(id) is not { } textura)
        {
            return;
        }

        // Los pictogramas se pintan limpios, a todo color; lo apagado baja un poco
        // la luminancia y el margen.
        var color = apagado ? new Color(0.94f, 0.90f, 0.84f, 0.96f) : new Color(1.10f, 1.055f, 0.985f, 1f);
        // The inset is a fraction of the width on every side. A 48 px box with a margin of 0.2
        // leaves 28.8 px; the rail passes 0 to fill its box.
        lienzo.DrawTextureRect(textura, caja.Grow(-caja.Size.X * (apagado ? 0.1f : margen)), tile: false, color);
    }

    private static void Cruz(CanvasItem lienzo, Rect2 caja, bool conVertical, Color tono)
    {
        // The bar half-length is 20% of the width and the thickness 9% of it, at least 2. Without
        // the vertical stroke the result is a minus.
        var c = caja.GetCenter();
        var medio = caja.Size.X * 0.20f;
        var grosor = Mathf.Max(2f, caja.Size.X * 0.09f);
        lienzo.DrawLine(c + new Vector2(-medio, 0f), c + new Vector2(medio, 0f), tono, grosor, antialiased: true);
        if (conVertical)
        {
            lienzo.DrawLine(c + new Vector2(0f, -medio), c + new Vector2(0f, medio), tono, grosor, antialiased: true);
        }
    }

    private static void Estrella(CanvasItem lienzo, Rect2 caja, Color tono)
    {
        var c = caja.GetCenter();
        var mayor = caja.Size.X * 0.33f;
        var menor = mayor * 0.42f;
        var anchoPunta = caja.Size.X * 0.052f;
        // Ocho puntas alternando largas y cortas; las cortas, más oscuras.
        for (var i = 0; i < 8; i++)
        {
            // Points every 45°. Even points reach 33% of the width in the full tone; odd points
            // reach 42% of that in the tone at 62%.
            var angulo = MathF.PI / 4f * i;
            var raiz = new Vector2(MathF.Cos(angulo), MathF.Sin(angulo));
            var lateral = new Vector2(-raiz.Y, raiz.X);
            var radio = i % 2 == 0 ? mayor : menor;
            // Each point is a thin triangle from its tip to a base 5.2% of the width on each side
            // of the centre.
            Vector2[] punta = [c + raiz * radio, c + lateral * anchoPunta, c - lateral * anchoPunta];
            lienzo.DrawColoredPolygon(punta, i % 2 == 0 ? tono : new Color(tono.R * 0.62f, tono.G * 0.62f, tono.B * 0.62f, tono.A));
        }
        // A ring at 13.5% and a centre dot are drawn over the points.
        lienzo.DrawArc(c, caja.Size.X * 0.135f, 0f, Mathf.Tau, 24, tono, Mathf.Max(1.5f, caja.Size.X * 0.045f), antialiased: true);
        lienzo.DrawCircle(c, Mathf.Max(1.2f, caja.Size.X * 0.038f), tono);
    }

    /// <summary>
    /// Draws eight trapezoid teeth around a body disc of radius 21%. Each tooth sticks out 7.5% of
    /// the width and narrows from 34% of the body radius to 60% of that.
    /// </summary>
    private static void Engranaje(CanvasItem lienzo, Rect2 caja, Color tono)
    {
        var c = caja.GetCenter();
        var medio = caja.Size.X * 0.21f;         // radio del cuerpo
        var dientes = caja.Size.X * 0.075f;      // salida de cada diente
        for (var i = 0; i < 8; i++)
        {
            var angulo = MathF.Tau * i / 8f;
            var raiz = new Vector2(MathF.Cos(angulo), MathF.Sin(angulo));
            var lateral = new Vector2(-raiz.Y, raiz.X);
            var salida = medio * 0.34f;
            Vector2[] diente = [c + raiz * medio + lateral * salida, c + raiz * (medio + dientes) + lateral * salida * 0.6f, c + raiz * (medio + dientes) - lateral * salida * 0.6f, c + raiz * medio - lateral * salida];
            lienzo.DrawColoredPolygon(diente, tono);
        }
        // The body disc covers the teeth's roots; a hole of 52% is then punched in the recess
        // colour.
        lienzo.DrawCircle(c, medio, tono);
        lienzo.DrawCircle(c, medio * 0.52f, InteriorRanura);
    }

    private static void Rosa(CanvasItem lienzo, TemaOrnamentado tema, Rect2 caja)
    {
        var c = caja.GetCenter();
        var radio = caja.Size.X * 0.40f;
        // The radius is 40% of the width, so boxes under 15 px wide draw nothing.
        if (radio < 6f)
        {
            return;
        }
        var puntas = radio * 0.95f;
        var mitad = puntas * 0.52f;
        var medio = radio * 0.20f;
        // Light comes from the upper left in screen coordinates, where y points down.
        var luz = new Vector2(-0.7f, -0.7f).Normalized();
        var caraClara = new Color(0.86f, 0.80f, 0.66f, 1f);
        var sombra = new Color(0.14f, 0.115f, 0.075f, 1f);

        Vector2[] anillo = new Vector2[32];
        for (var i = 0; i < 32; i++)
        {
            var ang = Mathf.Tau * i / 32f;
            anillo[i] = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * radio;
        }
        // Anillo grueso partido en 12 tramos ponderados a la luz.
        tema.DibujarPoligonoDeMetal(lienzo, anillo, c, radio, new Color(0.045f, 0.042f, 0.036f, 1f));
        var grosor = Mathf.Max(1.5f, radio * 0.105f);
        for (var i = 0; i < 12; i++)
        {
            var a1 = Mathf.Tau * i / 12f;
            var a2 = Mathf.Tau * (i + 1) / 12f;
            var dir = new Vector2(Mathf.Cos((a1 + a2) / 2f), Mathf.Sin((a1 + a2) / 2f));
            // Each of the 12 ring segments is shaded by how much it faces the light. Brightness
            // runs from 0.35 facing away to 1.55 facing the light.
            var lum = 0.95f + 0.6f * dir.Dot(luz);
            var tinte = new Color(BronceApagado.R * lum, BronceApagado.G * lum, BronceApagado.B * lum, 1f);
            lienzo.DrawArc(c, radio, a1, a2, 8, tinte, grosor, antialiased: true);
        }

        // Filo interior y muescas.
        lienzo.DrawArc(c, radio * 0.84f, 0f, Mathf.Tau, 48, new Color(0.26f, 0.21f, 0.14f, 1f), Mathf.Max(1f, radio * 0.05f), antialiased: true);
        for (var i = 0; i < 16; i++)
        {
            var ang = Mathf.Tau * i / 16f;
            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            lienzo.DrawLine(c + dir * radio * 0.88f, c + dir * radio * 0.96f, new Color(0.42f, 0.34f, 0.21f, 1f), 1f, true);
        }

        // Ocho puntas de rosa, cada una con una cara de luz y otra de sombra.
        for (var p = 0; p < 8; p++)
        {
            // Starts straight up (−90°) and steps 45°. Up and down (p = 0 and 4) are 1.22 times
            // longer, left and right normal, and the four diagonals about half length.
            var ang = MathF.PI / 4f * p - MathF.PI / 2f;
            var dir = new Vector2(MathF.Cos(ang), MathF.Sin(ang));
            var ort = new Vector2(-dir.Y, dir.X);
            var r = p % 2 == 0 ? puntas * (p % 4 == 0 ? 1.22f : 1f) : mitad;
            var puntaMed = p % 2 == 0 ? medio : medio * 0.58f;
            var pta = c + dir * r;
            // Each point is split along its axis into two triangles. The half whose side faces the
            // light gets the light face, the other the shadow.
            var caraA = ort.Dot(luz) > 0f ? caraClara : sombra;
            var caraB = ort.Dot(luz) > 0f ? sombra : caraClara;
            tema.DibujarPoligonoDeMetal(lienzo, [pta, c + ort * puntaMed, c], c, puntas, caraA);
            tema.DibujarPoligonoDeMetal(lienzo, [pta, c - ort * puntaMed, c], c, puntas, caraB);
        }

        // A centre boss drawn over all points.
        lienzo.DrawCircle(c, Mathf.Max(1.5f, radio * 0.11f), BronceApagado);
    }

    private static void Diana(CanvasItem lienzo, Rect2 caja, Color tono)
    {
        // A ring at 19% of the width, a cross with arms of 30%, and a centre dot.
        var c = caja.GetCenter();
        var aro = caja.Size.X * 0.19f;
        var grosor = Mathf.Max(1.5f, caja.Size.X * 0.048f);
        var brazo = caja.Size.X * 0.30f;
        lienzo.DrawArc(c, aro, 0f, Mathf.Tau, 28, tono, grosor, antialiased: true);
        lienzo.DrawLine(c - new Vector2(brazo, 0f), c + new Vector2(brazo, 0f), tono, grosor, antialiased: true);
        lienzo.DrawLine(c - new Vector2(0f, brazo), c + new Vector2(0f, brazo), tono, grosor, antialiased: true);
        lienzo.DrawCircle(c, grosor * 0.85f, tono);
    }

    private static void Globo(CanvasItem lienzo, Rect2 caja, Color tono)
    {
        var c = caja.GetCenter();
        // A circle at 24% with an equator line, plus two right-facing half arcs centred left and
        // right of the middle.
        var radio = caja.Size.X * 0.24f;
        var medio = Mathf.Max(1.5f, caja.Size.X * 0.055f);
        lienzo.DrawArc(c, radio, 0f, Mathf.Tau, 32, tono, medio, antialiased: true);
        lienzo.DrawLine(c + new Vector2(-radio, 0f), c + new Vector2(radio, 0f), tono, medio, antialiased: true);
        for (var lado = -1; lado <= 1; lado += 2)
        {
            lienzo.DrawArc(c + new Vector2(lado * radio * 0.55f, 0f), radio * 0.62f, -MathF.PI / 2f, MathF.PI / 2f, 16, tono, medio * 0.8f, antialiased: true);
        }
    }

    // Burbuja de mensajes con cola y tres puntos.
    private static void Burbuja(CanvasItem lienzo, Rect2 caja, Color tono)
    {
        // The body is 50% of the width and 38% of the height. It sits 72% of its own height above
        // the centre, leaving room for the tail below.
        var ancho = caja.Size.X * 0.50f;
        var alto = caja.Size.Y * 0.38f;
        var c = caja.GetCenter();
        var sobre = new Rect2(c - new Vector2(ancho / 2f, alto * 0.72f), new Vector2(ancho, alto));
        lienzo.DrawRect(sobre, tono);
        // A lighter strip along the top, 14% of the body's height and at least 1 px.
        lienzo.DrawRect(new Rect2(sobre.Position, new Vector2(sobre.Size.X, Mathf.Max(1f, sobre.Size.Y * 0.14f))), Aclarar(tono, 1.15f));
        var baseY = sobre.Position.Y + sobre.Size.Y;
        // The tail runs from 20% to 48% along the bottom edge to a point at 24% across and 30% of
        // the body's height below.
        Vector2[] cola = [
            new Vector2(sobre.Position.X + sobre.Size.X * 0.20f, baseY),
            new Vector2(sobre.Position.X + sobre.Size.X * 0.48f, baseY),
            new Vector2(sobre.Position.X + sobre.Size.X * 0.24f, baseY + sobre.Size.Y * 0.30f),
        ];
        lienzo.DrawColoredPolygon(cola, tono);
        var r = Mathf.Max(1f, caja.Size.X * 0.042f);
        var lineaY = sobre.GetCenter().Y;
        // Three dots spaced 26% of the body width apart, in the recess colour, so they read as
        // holes.
        for (var i = -1; i <= 1; i++)
        {
            lienzo.DrawCircle(new Vector2(sobre.GetCenter().X + i * sobre.Size.X * 0.26f, lineaY), r, InteriorRanura);
        }
    }

    /// <summary>
    /// Scales RGB and caps each channel at 1; alpha is unchanged. (0.5, 0.9, 0.2) × 1.15 gives
    /// (0.575, 1, 0.23).
    /// </summary>
    private static Color Aclarar(Color c, float cuanto)
        => new(Mathf.Min(1f, c.R * cuanto), Mathf.Min(1f, c.G * cuanto), Mathf.Min(1f, c.B * cuanto), c.A);

    private static void Grupo(CanvasItem lienzo, Rect2 caja, Color tono)
    {
        var pleno = tono;
        var atenuado = new Color(tono.R * 0.7f, tono.G * 0.7f, tono.B * 0.7f, tono.A);
        var zona = caja.Grow(-caja.Size.X * 0.15f);
        var c = zona.GetCenter();
        var cabeza = zona.Size.X * 0.115f;
        // Dos figuras más pequeñas que la del centro: detrás y a los lados.
        foreach (var (lado, alzada, escala, color) in new (float lado, float alzada, float escala, Color color)[] { (-0.26f, -0.10f, 0.8f, atenuado), (0.26f, -0.10f, 0.8f, atenuado), (0f, 0.04f, 1.3f, pleno) })
        {
            var centro = c + new Vector2(zona.Size.X * lado, zona.Size.Y * alzada);
            var r = cabeza * escala;
            var cima = centro - new Vector2(0f, r * 0.95f);
            // A dark halo (22% of the colour, 1.2 r), then the head, then a 0.8 r highlight nudged
            // up and left.
            lienzo.DrawCircle(cima, r * 1.2f, new Color(color.R * 0.22f, color.G * 0.22f, color.B * 0.22f, color.A));
            lienzo.DrawCircle(cima, r, color);
            lienzo.DrawCircle(cima - new Vector2(r * 0.12f, r * 0.14f), r * 0.8f, Aclarar(color, 1.12f));
            // Torso como media elipse sobre la base.
            var hombros = r * 2.1f;
            // The torso top is level with the figure's centre and the base is 2.5 r below it.
            var arriba = r * 2.5f;            // cima de la espalda a la altura del cuello
            var piso = centro.Y + arriba;
            List<Vector2> formaTorso = [];
            // A half ellipse from the left shoulder over the top to the right, 13 points, with a
            // half-width of 2.1 r.
            for (var i = 0; i <= 12; i++)
            {
                var t = MathF.PI * i / 12f;
                formaTorso.Add(new Vector2(centro.X - MathF.Cos(t) * hombros, piso - MathF.Sin(t) * arriba));
            }
            formaTorso.Add(new Vector2(centro.X + hombros, piso));
            formaTorso.Add(new Vector2(centro.X - hombros, piso));
            // Un poco más grande, relleno oscuro por detrás.
            lienzo.DrawColoredPolygon(formaTorso.Select(v => new Vector2(centro.X + (v.X - centro.X) * 1.16f, piso - (piso - v.Y) * 1.16f)).ToArray(), new Color(color.R * 0.22f, color.G * 0.22f, color.B * 0.22f, color.A));
            lienzo.DrawColoredPolygon(formaTorso.ToArray(), color);
            // Claro desplazado hacia la izquierda.
            var luz = formaTorso.Select(v => new Vector2(centro.X + (v.X - centro.X) * 0.7f - r * 0.2f, piso - (piso - v.Y) * 0.7f)).ToArray();
            lienzo.DrawColoredPolygon(luz, Aclarar(color, 1.10f));
        }
    }

    private static void Aspa(CanvasItem lienzo, Rect2 caja)
    {
        // Arms reach 18% of the width from the centre; the thickness is 8.5%, at least 1.5.
        var r = caja.Size.X * 0.18f;
        var c = caja.GetCenter();
        var grosor = Mathf.Max(1.5f, caja.Size.X * 0.085f);
        ConRelieve(lienzo, PlataGlifo, tono =>
        {
            Vector2[] diagonales =
            [
                c + new Vector2(-r, -r),
                c + new Vector2(r, r),
                c + new Vector2(r, -r),
                c + new Vector2(-r, r),
            ];
            // Points are taken in pairs, (0,1) and (2,3), to form the two diagonals.
            for (var i = 0; i < diagonales.Length; i += 2)
            {
                var a = diagonales[i];
                var b = diagonales[i + 1];
                lienzo.DrawLine(a, b, tono, grosor, antialiased: true);
            }
        });
    }

    /// <summary>Punta apuntando a la derecha: colapsar el carril.</summary>
    private static void Galon(CanvasItem lienzo, Rect2 caja)
    {
        // A right-pointing triangle: 40% of the width long and 33% of the height tall, embossed in
        // the light tone.
        var c = caja.GetCenter();
        var medio = caja.Size.X * 0.20f;
        var altura = caja.Size.Y * 0.165f;   // media altura de la punta
        Vector2[] punta = [c + new Vector2(-medio, -altura), c + new Vector2(-medio, altura), c + new Vector2(medio, 0f)];
        ConRelieve(lienzo, Bronce, tono => lienzo.DrawColoredPolygon(punta, tono));
    }

    private static void Chevron(CanvasItem lienzo, Rect2 caja)
    {
        var c = caja.GetCenter();
        // A downward V: two strokes from the upper corners to the bottom centre, thickness 9.5% of
        // the width, at least 2.
        var mediaX = caja.Size.X * 0.18f;
        var mediaY = caja.Size.Y * 0.115f;
        var grosor = Mathf.Max(2f, caja.Size.X * 0.095f);
        ConRelieve(lienzo, Bronce, tono =>
        {
            lienzo.DrawLine(c + new Vector2(-mediaX, -mediaY), c + new Vector2(0f, mediaY), tono, grosor, antialiased: true);
            lienzo.DrawLine(c + new Vector2(mediaX, -mediaY), c + new Vector2(0f, mediaY), tono, grosor, antialiased: true);
        });
    }

    /// <summary>Punta doble hacia abajo: cerrar la mochila y soltar unidades.</summary>
    private static void GalonDoble(CanvasItem lienzo, Rect2 caja)
    {
        var c = caja.GetCenter();
        var mediaX = caja.Size.X * 0.17f;
        var mediaY = caja.Size.Y * 0.095f;
        ConRelieve(lienzo, Bronce, tono =>
        {
            // The upper triangle sits 7% of the height above the centre. The lower one, 62% as
            // wide and 70% as tall, sits 13% below it.
            var arriba = c - new Vector2(0f, caja.Size.Y * 0.07f);
            lienzo.DrawColoredPolygon([arriba + new Vector2(-mediaX, -mediaY), arriba + new Vector2(mediaX, -mediaY), arriba + new Vector2(0f, mediaY)], tono);
            var abajo = c + new Vector2(0f, caja.Size.Y * 0.13f);
            lienzo.DrawColoredPolygon([abajo + new Vector2(-mediaX * 0.62f, -mediaY * 0.7f), abajo + new Vector2(mediaX * 0.62f, -mediaY * 0.7f), abajo + new Vector2(0f, mediaY * 0.7f)], tono);
        });
    }

    /// <summary>
    /// La cifra de la pila en la esquina inferior derecha de una casilla.
    /// </summary>
    internal static void CifraPila(CanvasItem lienzo, Font fuente, Rect2 celda, long cantidad)
    {
        // The helper decides the text; an empty result means no number is shown.
        var texto = CasillasMochila.TextoCantidad(cantidad);
        if (texto.Length == 0)
        {
            return;
        }

        // The font is 32% of the cell height, at least 10; a 50 px cell gives 16.
        var alto = Mathf.Max(10, Mathf.RoundToInt(celda.Size.Y * 0.32f));
        // The box runs from 3 px in on the left to 5 px in on the right. Its bottom is 3 px above
        // the cell's bottom, and the text is right-aligned in it.
        var caja = new Rect2(celda.Position.X + 3f, celda.End.Y - alto - 5f, celda.Size.X - 8f, alto + 2f);
        Rotulo(lienzo, fuente, caja, texto, alto, TextoTecla, HorizontalAlignment.Right);
    }

    private static void Rotulo(CanvasItem lienzo, Font fuente, Rect2 caja, string texto, int tamano, Color color, HorizontalAlignment alineacion)
    {
        // Centres the text vertically by putting the baseline at the box's middle plus 31% of the
        // font height. A 20 px box at y = 100 with an 18 px font gives 115.58, rounded to 116.
        var alturaLetra = fuente.GetHeight(tamano);
        var baseline = new Vector2(caja.Position.X, caja.Position.Y + (caja.Size.Y + alturaLetra * 0.62f) / 2f).Round();
        // A 2 px dark outline is drawn first, then the text in colour. The box width is the
        // alignment width for both.
        lienzo.DrawStringOutline(fuente, baseline, texto, alineacion, caja.Size.X, tamano, 2, Sombra);
        lienzo.DrawString(fuente, baseline, texto, alineacion, caja.Size.X, tamano, color);
    }

    /// <summary>
    /// Indexed together with `plano.BotonesRiel`. Each entry holds the action, the crystal icon
    /// number and the glyph id used when the crystal icon is not drawn.
    /// </summary>
    internal static readonly (TipoAccionHud Accion, int Icono, string Glifo)[] Riel =
    [
        (TipoAccionHud.AlternarMochila, 8, "glifo_bolsa"),
        (TipoAccionHud.AbrirEstado, 9, "glifo_equipamiento"),
        (TipoAccionHud.AbrirAmigos, 2, "glifo_grupo"),
        (TipoAccionHud.AbrirMenu, 6, "glifo_engranaje"),
    ];

    /// <summary>
    /// Twelve key labels indexed by slot.
    /// </summary>
    private static readonly string[] TeclasHotbar = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "-", "="];
    /// <summary>
    /// The order is shared with the glyph switch in `DibujarVentanas`; reordering here changes
    /// which glyph each action shows.
    /// </summary>
    private static readonly TipoAccionHud[] AccionesMinimapa =
    [
        TipoAccionHud.MinimapaAcercar,
        TipoAccionHud.MinimapaAlejar,
        TipoAccionHud.MinimapaCentrar,
        TipoAccionHud.MinimapaAlternar,
    ];
    /// <summary>
    /// Index 0 gets the speech bubble and index 1 the gear in `DibujarBandeja`.
    /// </summary>
    private static readonly TipoAccionHud[] AccionesBandeja =
    [
        TipoAccionHud.AbrirAmigos,
        TipoAccionHud.AlternarAjustes,
    ];

    /// <summary>Colores de los rellenos: rojo en la vida y teal en el vigor.</summary>
    private static readonly Color RellenoVida = new(0.65f, 0.025f, 0.055f, 1f);
    /// <summary>
    /// Also the border colour of the stamina card.
    /// </summary>
    private static readonly Color RellenoVigor = new(0.04f, 0.48f, 0.60f, 1f);
    /// <summary>El púrpura de la experiencia.</summary>
    private static readonly Color RellenoExperiencia = new(0.40f, 0.20f, 0.60f, 1f);
    /// <summary>
    /// Fill for quest markers and path dots; gold is also the announcement title colour.
    /// </summary>
    private static readonly Color MarcaEncargo = new(1.0f, 0.83f, 0.23f, 1f);
    /// <summary>
    /// Dark outline around quest markers and path dots.
    /// </summary>
    private static readonly Color ContornoMarcaEncargo = new(0.12f, 0.08f, 0.02f, 1f);

    /// <summary>
    /// Exposed for other code as `TonoTextoCuerpo`.
    /// </summary>
    private static readonly Color TeclasResumenColor = new("d5d0c3");
    internal static Color TonoTextoCuerpo => TeclasResumenColor;
    /// <summary>
    /// Exposed for other code as `TonoTextoApagado`.
    /// </summary>
    private static readonly Color AtenuadoMarcador = new("aaa69c");
    internal static Color TonoTextoApagado => AtenuadoMarcador;

    /// <summary>
    /// Colour of the coin amount in the backpack header.
    /// </summary>
    private static readonly Color CifraMonedero = new(0.95f, 0.84f, 0.52f, 1f);

    /// <summary>
    /// The outer frame tones in `Filetes`, the bracket colours in `Escuadras` and pass 0 of the
    /// hotbar plate bevel.
    /// </summary>
    private static readonly Color FileteAlto = new(0.61f, 0.59f, 0.58f, 1f);
    private static readonly Color FileteIzquierdo = new(0.29f, 0.27f, 0.26f, 1f);
    private static readonly Color FileteBajo = new(0.22f, 0.21f, 0.19f, 1f);
    private static readonly Color FileteDerecho = new(0.19f, 0.18f, 0.17f, 1f);
    /// <summary>
    /// The inner tones used by `Filetes`, the minimap frame, `Remate` and pass 2 of the plate
    /// bevel.
    /// </summary>
    private static readonly Color FileteAltoDentro = new(0.27f, 0.26f, 0.25f, 1f);
    private static readonly Color FileteIzquierdoDentro = new(0.26f, 0.24f, 0.23f, 1f);
    private static readonly Color FileteBajoDentro = new(0.33f, 0.32f, 0.3f, 1f);
    private static readonly Color FileteDerechoDentro = new(0.17f, 0.16f, 0.15f, 1f);

    /// <summary>
    /// Emboss tone for the minimap control glyphs.
    /// </summary>
    private static readonly Color MetalGlifo = new(0.66f, 0.58f, 0.45f, 1f);
    /// <summary>
    /// Emboss tone for the close X in window headers.
    /// </summary>
    private static readonly Color PlataGlifo = new(0.55f, 0.532f, 0.505f, 1f);

    /// <summary>
    /// The shadow shared by text outlines and the 1 px emboss offset.
    /// </summary>
    private static readonly Color Sombra = new(0f, 0f, 0f, 0.85f);
    // Interiores casi negros con una pizca de color para que los filetes no se
    // pierdan en el vacío.
    private static readonly Color InteriorPanel = new(0.036f, 0.036f, 0.036f, 1f);
    /// <summary>
    /// Darker interior greys kept beside the panel interior.
    /// </summary>
    private static readonly Color InteriorEquipo = new(0.072f, 0.072f, 0.072f, 1f);
    private static readonly Color InteriorTitulo = new(0.064f, 0.062f, 0.058f, 1f);
    /// <summary>
    /// The recess colour that shows through as holes: the scroll track, the gear's hole and the
    /// bubble's dots.
    /// </summary>
    private static readonly Color InteriorRanura = new(0.028f, 0.027f, 0.020f, 1f);

    /// <summary>Hueco liso de cada celda de la mochila, de la ranura del equipo y
    /// de los botones de cabecera.</summary>
    private static readonly Color HuecoCasilla = new(0.041f, 0.041f, 0.040f, 1f);

    /// <summary>
    /// Apagado uniforme de las casillas de la mochila que no están abiertas.
    /// </summary>
    private static readonly Color CasillaCerrada = new(0f, 0f, 0f, 0.62f);
    /// <summary>
    /// Red border marking an item that sits in a closed backpack cell.
    /// </summary>
    private static readonly Color BordeExceso = new(0.78f, 0.16f, 0.12f, 0.95f);

    /// <summary>Cavidad/hueco metálico del equipo.</summary>
    private static readonly Color HuecoEquipo = new(0.055f, 0.055f, 0.053f, 1f);

    /// <summary>
    /// Indexed by equipment slot and passed to the theme's silhouette drawing; its eight entries
    /// cover slot indices 0 to 7.
    /// </summary>
    private static readonly int[] CavidadAprobadaEquipo = [0, 1, 2, 3, 4, 5, 7, 8];

}

/*
 * Draws a small square icon for each active combat status effect around the tile of the unit it
 * affects, using Godot's 2D canvas drawing calls. Dibujar filters and orders the frame's states
 * and asks the caller for each target's tile corner. It maps each status type to a fixed side and
 * slot around that tile and passes the resulting box to DibujarIcono. DibujarIcono paints the
 * background, the type's shape, the remaining seconds and the stack dots. Godot only accepts these
 * Draw calls while the canvas item is drawing, so Dibujar must be called from that pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using MelviVia.Reglas.Combate;

namespace MelviVia.Cliente.Render;

public sealed class RenderEstadosCombate
{
  /// <summary>
  /// Icon side in pixels; together with Separacion it gives the 19-pixel slot pitch that CajaPara
  /// uses.
  /// </summary>
  private const float LadoIcono = 17.0f;
  private const float Separacion = 2.0f;

  private readonly CanvasItem _lienzo;
  /// <summary>
  /// Tile size in pixels, used to find a tile's center and its right and bottom edges from the
  /// top-left corner that esquinaDe returns.
  /// </summary>
  private readonly float _casilla;

  public RenderEstadosCombate(CanvasItem lienzo, float casilla)
  {
    _lienzo = lienzo;
    _casilla = casilla;
  }

  /// <summary>
  /// esquinaDe maps a target id to the screen position of its tile's top-left corner, or to null
  /// when there is nowhere to draw; ahoraMs is compared directly with each state's ExpiraEnMs, so
  /// both must use the same clock.
  /// </summary>
  public void Dibujar(
    IEnumerable<EstadoCombateFotograma> estados,
    ulong ahoraMs,
    Func<long, Vector2?> esquinaDe)
  {
    // The comparison is strictly greater, so a state whose expiry equals ahoraMs already counts as
    // gone. Sorting by target and then by the type's byte value keeps the draw order stable
    // between frames, so when two states share a target and type, and therefore the same box, the
    // same one ends on top each time.
    IOrderedEnumerable<EstadoCombateFotograma> ordenados = estados
      .Where(e => e.ExpiraEnMs > ahoraMs)
      .OrderBy(e => e.ObjetivoId)
      .ThenBy(e => (byte)e.Tipo);
    foreach (EstadoCombateFotograma estado in ordenados)
    {
      Vector2? esquina = esquinaDe(estado.ObjetivoId);
      // States whose target has no known corner are skipped rather than drawn at a default
      // position.
      if (esquina is null)
        continue;
      UbicacionEstado ubicacion = UbicacionDe(estado.Tipo);
      Rect2 caja = CajaPara(esquina.Value, ubicacion.Anclaje, ubicacion.Indice, ubicacion.Cantidad);
      DibujarIcono(estado, caja, ahoraMs);
    }
  }

  /// <summary>
  /// Layers from back to front: a near-opaque dark fill, a 2-pixel border in the type color, the
  /// type's shape, the remaining seconds in the lower-left corner, then up to six stack dots down
  /// the right edge.
  /// </summary>
  private void DibujarIcono(EstadoCombateFotograma estado, Rect2 caja, ulong ahoraMs)
  {
    Color color = ColorDe(estado.Tipo);
    _lienzo.DrawRect(caja, new Color(0.025f, 0.030f, 0.040f, 0.92f), true);
    _lienzo.DrawRect(caja, color, false, 2.0f);
    Vector2 centro = caja.GetCenter();
    // With the 17-pixel box the shape radius is about 4.9 pixels, so shapes span roughly 10 of the
    // 17 pixels.
    float radio = caja.Size.X * 0.29f;
    // Line width grows with intensity clamped to 0..150: 0 gives 1.5, 75 gives 2.5, and 150 or
    // more gives 3.5. The polygon helpers that take no thickness keep a fixed 2-pixel line.
    float grosor = 1.5f + Math.Clamp(estado.Intensidad, 0, 150) / 75.0f;
    DibujarForma(estado.Tipo, centro, radio, color, grosor);
    // The value is rounded up so a partial second still counts, and it never shows below 1: 1200
    // ms shows 2 and 300 ms shows 1.
    int segundos = Math.Max(1, (int)Math.Ceiling(estado.RestanteMs(ahoraMs) / 1000.0));
    string texto = segundos.ToString(CultureInfo.CurrentCulture);
    // The position is the text baseline, 2 pixels in from the box's left and bottom edges; the
    // width is limited to the box minus 3 pixels, and the font size is 9.
    _lienzo.DrawString(
      ThemeDB.FallbackFont,
      caja.Position + new Vector2(2.0f, caja.Size.Y - 2.0f),
      texto,
      HorizontalAlignment.Left,
      caja.Size.X - 3.0f,
      9,
      Colors.White,
      TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
    // Dots step 2.1 pixels down from y=3, so six dots end near y=13.5 inside the 17-pixel box;
    // stacks beyond six are not shown.
    for (int i = 0; i < Math.Min(estado.Acumulaciones, 6); i++)
    {
      Vector2 posicion = caja.Position + new Vector2(caja.Size.X - 2.0f, 3.0f + i * 2.1f);
      _lienzo.DrawCircle(posicion, 1.0f, Colors.White);
    }
  }

  /// <summary>
  /// Each type gets its own glyph built from lines, arcs and the helpers below; a type with no case
  /// here leaves the icon with only its box, timer and dots.
  /// </summary>
  private void DibujarForma(TipoEstadoCombate tipo, Vector2 centro, float radio, Color color, float grosor)
  {
    switch (tipo)
    {
      case TipoEstadoCombate.Veneno:
        Rombo(centro, radio, color);
        _lienzo.DrawCircle(centro + new Vector2(0.0f, radio * 0.35f), radio * 0.28f, color);
        break;
      case TipoEstadoCombate.Sangrado:
        _lienzo.DrawLine(centro + new Vector2(-radio, -radio), centro + new Vector2(0.0f, radio), color, grosor);
        _lienzo.DrawLine(centro + new Vector2(0.0f, radio), centro + new Vector2(radio, -radio), color, grosor);
        break;
      case TipoEstadoCombate.Quemadura:
        Triangulo(centro, radio, color);
        _lienzo.DrawLine(centro, centro + new Vector2(radio * 0.45f, -radio), color, grosor);
        break;
      case TipoEstadoCombate.Ralentizacion:
        _lienzo.DrawLine(centro + new Vector2(-radio, -radio), centro + new Vector2(radio, -radio), color, grosor);
        _lienzo.DrawLine(centro + new Vector2(-radio, radio), centro + new Vector2(radio, radio), color, grosor);
        _lienzo.DrawLine(centro + new Vector2(-radio, -radio), centro + new Vector2(radio, radio), color, grosor);
        _lienzo.DrawLine(centro + new Vector2(radio, -radio), centro + new Vector2(-radio, radio), color, grosor);
        break;
      case TipoEstadoCombate.Inmovilizacion:
        _lienzo.DrawRect(new Rect2(centro - Vector2.One * radio, Vector2.One * radio * 2.0f), color, false, grosor);
        Cruz(centro, radio * 0.7f, color, grosor);
        break;
      case TipoEstadoCombate.Empuje:
        // Two arrows on the same shaft pointing opposite ways form one double-headed arrow.
        Flecha(centro, Vector2.Right, radio, color, grosor);
        Flecha(centro, Vector2.Left, radio, color, grosor);
        break;
      case TipoEstadoCombate.Atraccion:
        // Shorter arrows are centered 0.45 radius to either side of the center and point inward,
        // so their tips cross near the middle.
        Flecha(centro - new Vector2(radio * 0.45f, 0.0f), Vector2.Right, radio * 0.55f, color, grosor);
        Flecha(centro + new Vector2(radio * 0.45f, 0.0f), Vector2.Left, radio * 0.55f, color, grosor);
        break;
      case TipoEstadoCombate.Silencio:
        _lienzo.DrawArc(centro, radio, 0.0f, Mathf.Tau, 16, color, grosor);
        _lienzo.DrawLine(centro + new Vector2(-radio, radio), centro + new Vector2(radio, -radio), color, grosor);
        break;
      case TipoEstadoCombate.Desarme:
        _lienzo.DrawLine(centro + new Vector2(-radio, radio), centro + new Vector2(radio, -radio), color, grosor + 1.0f);
        _lienzo.DrawLine(centro + new Vector2(-radio, -radio), centro + new Vector2(radio, radio), color, grosor);
        break;
      case TipoEstadoCombate.Aturdimiento:
        Estrella(centro, radio, color);
        break;
      case TipoEstadoCombate.DebilidadDefensa:
        Escudo(centro, radio, color);
        _lienzo.DrawLine(centro + new Vector2(-radio * 0.2f, -radio), centro + new Vector2(radio * 0.25f, radio), color, grosor);
        break;
      case TipoEstadoCombate.DebilidadPrecision:
        _lienzo.DrawArc(centro, radio, 0.0f, Mathf.Tau, 16, color, grosor);
        _lienzo.DrawCircle(centro, radio * 0.28f, color);
        _lienzo.DrawLine(centro + new Vector2(-radio, radio), centro + new Vector2(radio, -radio), color, grosor);
        break;
      case TipoEstadoCombate.DebilidadCuracion:
        Cruz(centro, radio, color, grosor + 1.0f);
        _lienzo.DrawLine(centro + new Vector2(-radio, radio), centro + new Vector2(radio, -radio), color, grosor);
        break;
      case TipoEstadoCombate.DebilidadResistencia:
        Hexagono(centro, radio, color);
        _lienzo.DrawCircle(centro, radio * 0.24f, color);
        break;
    }
  }

  /// <summary>
  /// Lays out a row (top or bottom) or a column (left or right) of cantidad slots centered on the
  /// tile's center. Example with casilla 32, pitch 19, the top anchor and three slots: the row
  /// starts at X+16-28.5 = X-12.5, so slot 0 is at X-12.5 and slot 2 is at X+25.5, and all of them
  /// sit at Y-24, seven pixels above the tile.
  /// </summary>
  private Rect2 CajaPara(Vector2 esquina, AnclajeEstado anclaje, int indice, int cantidad)
  {
    float inicio = esquina.X + _casilla / 2.0f;
    float inicioVertical = esquina.Y + _casilla / 2.0f;
    float paso = LadoIcono + Separacion;
    // The side columns sit 5 pixels outside the tile's left or right edge; the default arm is the
    // bottom row, 5 pixels below the tile.
    return anclaje switch
    {
      AnclajeEstado.Arriba => new Rect2(inicio - cantidad * paso / 2.0f + indice * paso, esquina.Y - LadoIcono - 7.0f, LadoIcono, LadoIcono),
      AnclajeEstado.Izquierda => new Rect2(esquina.X - LadoIcono - 5.0f, inicioVertical - cantidad * paso / 2.0f + indice * paso, LadoIcono, LadoIcono),
      AnclajeEstado.Derecha => new Rect2(esquina.X + _casilla + 5.0f, inicioVertical - cantidad * paso / 2.0f + indice * paso, LadoIcono, LadoIcono),
      _ => new Rect2(inicio - cantidad * paso / 2.0f + indice * paso, esquina.Y + _casilla + 5.0f, LadoIcono, LadoIcono),
    };
  }

  /// <summary>
  /// Veneno, Sangrado and Quemadura share the top row, four types share the left column, three
  /// share the right column and four share the bottom row. Each index and count must agree with the
  /// other entries on the same side, or icons overlap or leave gaps. Any type not listed takes the
  /// last bottom slot.
  /// </summary>
  private static UbicacionEstado UbicacionDe(TipoEstadoCombate tipo) => tipo switch
  {
    TipoEstadoCombate.Veneno => new(AnclajeEstado.Arriba, 0, 3),
    TipoEstadoCombate.Sangrado => new(AnclajeEstado.Arriba, 1, 3),
    TipoEstadoCombate.Quemadura => new(AnclajeEstado.Arriba, 2, 3),
    TipoEstadoCombate.Ralentizacion => new(AnclajeEstado.Izquierda, 0, 4),
    TipoEstadoCombate.Inmovilizacion => new(AnclajeEstado.Izquierda, 1, 4),
    TipoEstadoCombate.Empuje => new(AnclajeEstado.Izquierda, 2, 4),
    TipoEstadoCombate.Atraccion => new(AnclajeEstado.Izquierda, 3, 4),
    TipoEstadoCombate.Silencio => new(AnclajeEstado.Derecha, 0, 3),
    TipoEstadoCombate.Desarme => new(AnclajeEstado.Derecha, 1, 3),
    TipoEstadoCombate.Aturdimiento => new(AnclajeEstado.Derecha, 2, 3),
    TipoEstadoCombate.DebilidadDefensa => new(AnclajeEstado.Abajo, 0, 4),
    TipoEstadoCombate.DebilidadPrecision => new(AnclajeEstado.Abajo, 1, 4),
    TipoEstadoCombate.DebilidadCuracion => new(AnclajeEstado.Abajo, 2, 4),
    _ => new(AnclajeEstado.Abajo, 3, 4),
  };

  /// <summary>
  /// Gives the border, shape and detail color for each type; any type not listed, including
  /// DebilidadResistencia, gets the default color.
  /// </summary>
  private static Color ColorDe(TipoEstadoCombate tipo) => tipo switch
  {
    TipoEstadoCombate.Veneno => new Color(0.38f, 0.88f, 0.28f),
    TipoEstadoCombate.Sangrado => new Color(0.92f, 0.18f, 0.24f),
    TipoEstadoCombate.Quemadura => new Color(1.00f, 0.48f, 0.12f),
    TipoEstadoCombate.Ralentizacion => new Color(0.28f, 0.72f, 1.00f),
    TipoEstadoCombate.Inmovilizacion => new Color(0.32f, 0.90f, 0.92f),
    TipoEstadoCombate.Empuje => new Color(1.00f, 0.82f, 0.20f),
    TipoEstadoCombate.Atraccion => new Color(0.76f, 0.48f, 1.00f),
    TipoEstadoCombate.Silencio => new Color(0.64f, 0.42f, 0.90f),
    TipoEstadoCombate.Desarme => new Color(0.82f, 0.66f, 0.36f),
    TipoEstadoCombate.Aturdimiento => new Color(1.00f, 0.94f, 0.28f),
    TipoEstadoCombate.DebilidadDefensa => new Color(0.74f, 0.55f, 0.44f),
    TipoEstadoCombate.DebilidadPrecision => new Color(0.92f, 0.42f, 0.68f),
    TipoEstadoCombate.DebilidadCuracion => new Color(0.56f, 0.92f, 0.64f),
    _ => new Color(0.72f, 0.78f, 0.92f),
  };

  /// <summary>
  /// Filled, unlike the outline helpers below.
  /// </summary>
  private void Rombo(Vector2 c, float r, Color color) => _lienzo.DrawColoredPolygon([
    c + new Vector2(0.0f, -r), c + new Vector2(r, 0.0f), c + new Vector2(0.0f, r), c + new Vector2(-r, 0.0f)], color);

  /// <summary>
  /// The first point is repeated at the end so the polyline closes the triangle.
  /// </summary>
  private void Triangulo(Vector2 c, float r, Color color) => _lienzo.DrawPolyline([
    c + new Vector2(0.0f, -r), c + new Vector2(r, r), c + new Vector2(-r, r), c + new Vector2(0.0f, -r)], color, 2.0f);

  private void Hexagono(Vector2 c, float r, Color color)
  {
    // Seven points at 60-degree steps: the seventh equals the first and closes the outline.
    Vector2[] puntos = Enumerable.Range(0, 7).Select(i => c + Vector2.Right.Rotated(i * Mathf.Tau / 6.0f) * r).ToArray();
    _lienzo.DrawPolyline(puntos, color, 2.0f);
  }

  private void Estrella(Vector2 c, float r, Color color)
  {
    // Eleven points at 36-degree steps alternate between the full radius on even indices and 0.42
    // of it on odd ones. This gives a five-pointed star that starts straight up, since Godot's Up
    // is negative Y, and closes on itself.
    Vector2[] puntos = Enumerable.Range(0, 11)
      .Select(i => c + Vector2.Up.Rotated(i * Mathf.Tau / 10.0f) * (i % 2 == 0 ? r : r * 0.42f)).ToArray();
    _lienzo.DrawPolyline(puntos, color, 2.0f);
  }

  /// <summary>
  /// Flat top, sides narrowing to 0.75 radius, and a point at the bottom; the last point repeats
  /// the first to close the outline.
  /// </summary>
  private void Escudo(Vector2 c, float r, Color color) => _lienzo.DrawPolyline([
    c + new Vector2(-r, -r), c + new Vector2(r, -r), c + new Vector2(r * 0.75f, r * 0.45f), c + new Vector2(0.0f, r), c + new Vector2(-r * 0.75f, r * 0.45f), c + new Vector2(-r, -r)], color, 2.0f);

  private void Cruz(Vector2 c, float r, Color color, float grosor)
  {
    _lienzo.DrawLine(c + new Vector2(-r, 0.0f), c + new Vector2(r, 0.0f), color, grosor);
    _lienzo.DrawLine(c + new Vector2(0.0f, -r), c + new Vector2(0.0f, r), color, grosor);
  }

  /// <summary>
  /// Draws a shaft of length 2r centered on c along direccion, with the head at the positive end;
  /// every call here passes a unit vector, so r is the shaft's half-length.
  /// </summary>
  private void Flecha(Vector2 c, Vector2 direccion, float r, Color color, float grosor)
  {
    // Perpendicular to the direction, used to spread the two barbs apart.
    Vector2 lateral = new(-direccion.Y, direccion.X);
    Vector2 punta = c + direccion * r;
    _lienzo.DrawLine(c - direccion * r, punta, color, grosor);
    // Each barb runs from the tip back 0.65 r along the shaft and out 0.45 r to one side.
    _lienzo.DrawLine(punta, punta - direccion * r * 0.65f + lateral * r * 0.45f, color, grosor);
    _lienzo.DrawLine(punta, punta - direccion * r * 0.65f - lateral * r * 0.45f, color, grosor);
  }

  private enum AnclajeEstado
  {
    Arriba,
    Izquierda,
    Derecha,
    Abajo
  }

  /// <summary>
  /// Where a type's icon goes: the side, its slot on that side, and how many slots that side has,
  /// which is needed for centering.
  /// </summary>
  private readonly record struct UbicacionEstado(AnclajeEstado Anclaje, int Indice, int Cantidad);
}

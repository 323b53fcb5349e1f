/*
 * Draws on-screen markers for a gathering objective's load points and its delivery point, but only
 * when the objective is active on the current map and floor. Grid positions become screen
 * positions as origen plus the position times the tile size. Each label comes from the translator,
 * and the load-point template is filled with that point's number.
 */
using System;
using Godot;
using MelviVia.Reglas.Interacciones;

namespace MelviVia.Cliente.Render;

public static class RenderObjetivoRecoleccion
{
  public static void Dibujar(CanvasItem lienzo, EstadoFotogramaMundo estado, Vector2 origen, Vector2 pantalla, int casilla, Func<string, string> traducir, MelviVia.Reglas.Interacciones.DefinicionObjetivoRecoleccion objetivo)
  {
    if (!objetivo.ActivaEn(estado.Rejilla.MapaId, estado.Rejilla.Piso)) return;
    Font fuente = ThemeDB.FallbackFont;
    foreach (PuntoObjetivoRecoleccion punto in objetivo.Puntos)
      Marcador(lienzo, origen + new Vector2(punto.Posicion.X, punto.Posicion.Y) * casilla, casilla, pantalla, fuente, string.Format(traducir(objetivo.Clave("marcador.carga")), punto.Numero));
    Marcador(lienzo, origen + new Vector2(objetivo.Entrega.X, objetivo.Entrega.Y) * casilla, casilla, pantalla, fuente, traducir(objetivo.Clave("marcador.entrega")));
  }

  private static void Marcador(CanvasItem lienzo, Vector2 pos, int casilla, Vector2 pantalla, Font fuente, string texto)
  {
    // Skips markers whose tile corner is more than one tile off the top or left, or past the
    // screen's right or bottom edge.
    if (pos.X < -casilla || pos.Y < -casilla || pos.X > pantalla.X || pos.Y > pantalla.Y) return;
    Color color = new(0.96f, 0.81f, 0.41f, 0.9f);
    // The outline is inset 7 pixels on each side of the tile.
    lienzo.DrawRect(new Rect2(pos + new Vector2(7, 7), new Vector2(casilla - 14, casilla - 14)), color, false, 2f);
    float ancho = fuente.GetStringSize(texto, HorizontalAlignment.Left, -1f, 15).X;
    // The label is centered over the tile with its baseline 9 pixels above the tile's top, on a
    // dark backdrop padded 6 pixels on each side.
    Vector2 origen = pos + new Vector2((casilla - ancho) / 2, -9);
    lienzo.DrawRect(new Rect2(origen + new Vector2(-6, -17), new Vector2(ancho + 12, 23)), new Color(0.06f, 0.08f, 0.07f, 0.86f));
    lienzo.DrawString(fuente, origen, texto, HorizontalAlignment.Left, -1f, 15, color);
  }
}

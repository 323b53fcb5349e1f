using Godot;
using MelviVia.Reglas.Interacciones;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Pintura de la cueva del troll: el CUADRO de <see cref="RenderObjetivoRecoleccion"/> con la
/// definición de la cueva.
/// </summary>
public static class RenderCuevaTroll
{
    /// <summary>
    /// All the drawing lives in RenderObjetivoRecoleccion. This only supplies the cave's
    /// definition.
    /// </summary>
    public static void Dibujar(CanvasItem lienzo, EstadoFotogramaMundo estado, Vector2 origen, Vector2 pantalla, int casilla, System.Func<string, string> traducir)
        => RenderObjetivoRecoleccion.Dibujar(lienzo, estado, origen, pantalla, casilla, traducir, ObjetivoCuevaTroll.Definicion);
}

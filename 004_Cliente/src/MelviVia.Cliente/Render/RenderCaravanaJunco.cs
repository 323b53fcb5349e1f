using Godot;
using MelviVia.Reglas.Interacciones;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Pintura de la caravana de junco legacy: el mismo cuadro por
/// objetivo que el de la cueva del troll. La política vive en las reglas; esto dibuja y
/// nada más (autoridad del cliente: cero).
/// </summary>
public static class RenderCaravanaJunco
{
    /// <summary>
    /// Draws with the shared collection-objective painter. Only the objective definition passed in
    /// differs.
    /// </summary>
    public static void Dibujar(CanvasItem lienzo, EstadoFotogramaMundo estado, Vector2 origen, Vector2 pantalla, int casilla, System.Func<string, string> traducir)
        => RenderObjetivoRecoleccion.Dibujar(lienzo, estado, origen, pantalla, casilla, traducir, ObjetivoCaravanaJunco.Definicion);
}

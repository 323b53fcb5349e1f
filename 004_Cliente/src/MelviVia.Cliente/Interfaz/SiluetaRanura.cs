/*
 * Draws the shape of an equipment slot inside a box on a Godot canvas item, for an empty slot.
 * Dibujar fits a square to the box and picks the routine for the slot. Each routine lists its
 * shape as points in a unit square. Rellenar and Trazar pass those points to Proyectar, which
 * scales them to the square and offsets them, then fill a polygon or stroke a polyline. Nothing is
 * kept between calls.
 */
using System;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Silueta vectorial de cada hueco del equipo, para pintarla en una ranura vacía. `hueco` se
/// recorre de forma exhaustiva: un hueco nuevo en HuecoEquipo sin forma aquí es un error, no una
/// ranura en blanco.
/// </summary>
public static class SiluetaRanura
{
    /// <summary>Huecos del equipo.</summary>
    public enum HuecoEquipo
    {
        Casco,
        Collar,
        Armadura,
        Arma,
        Escudo,
        Piernas,
        Botas,
        Anillo,
    }

    /// <summary>Dibuja la silueta centrada en la caja de la ranura, ajustada a su lado menor.</summary>
    public static void Dibujar(CanvasItem lienzo, Rect2 caja, HuecoEquipo hueco, Color tinte)
    {
        // A null canvas throws at once, before any size check or drawing.
        ArgumentNullException.ThrowIfNull(lienzo);
        // The square is 64% of the box's shorter side, so the shape keeps its proportions in any
        // box; for a 100×60 box, lado is 60 × 0.64 = 38.4.
        float lado = Mathf.Min(caja.Size.X, caja.Size.Y) * 0.64f;
        // A box with zero or negative width or height leaves nothing to draw, so this returns
        // before any drawing call.
        if (lado <= 0)
        {
            return;
        }

        // Centres the square in the box: in the 100×60 example the offset from the box's corner is
        // ((100−38.4)/2, (60−38.4)/2) = (30.8, 10.8).
        Vector2 origen = caja.Position + (caja.Size - new Vector2(lado, lado)) * 0.5f;
        // Line width is 7.5% of the square, with a floor of one pixel: 38.4 gives 2.88, while a
        // square of 10 would give 0.75 and so draws at 1.
        float grosor = Mathf.Max(1f, lado * 0.075f);

        switch (hueco)
        {
            case SiluetaRanura.HuecoEquipo.Casco:
                DibujarCasco(lienzo, origen, lado, grosor, tinte);
                break;
            case SiluetaRanura.HuecoEquipo.Collar:
                DibujarCollar(lienzo, origen, lado, grosor, tinte);
                break;
            case SiluetaRanura.HuecoEquipo.Armadura:
                DibujarArmadura(lienzo, origen, lado, grosor, tinte);
                break;
            case SiluetaRanura.HuecoEquipo.Arma:
                DibujarArma(lienzo, origen, lado, tinte);
                break;
            case SiluetaRanura.HuecoEquipo.Escudo:
                DibujarEscudo(lienzo, origen, lado, grosor, tinte);
                break;
            case SiluetaRanura.HuecoEquipo.Piernas:
                DibujarPiernas(lienzo, origen, lado, grosor, tinte);
                break;
            case SiluetaRanura.HuecoEquipo.Botas:
                DibujarBotas(lienzo, origen, lado, grosor, tinte);
                break;
            case SiluetaRanura.HuecoEquipo.Anillo:
                DibujarAnillo(lienzo, origen, lado, grosor, tinte);
                break;
            // Reached by an integer cast to HuecoEquipo that names no member, or by a member added
            // without a case here; it throws instead of leaving the slot blank.
            default:
                throw new ArgumentOutOfRangeException(nameof(hueco), hueco, null);
        }
    }

    private static void DibujarCasco(CanvasItem lienzo, Vector2 origen, float lado, float grosor, Color tinte)
    {
        Rellenar(
            lienzo,
            [
                new(0.16f, 0.76f),
                new(0.15f, 0.43f),
                new(0.23f, 0.24f),
                new(0.38f, 0.11f),
                new(0.62f, 0.11f),
                new(0.77f, 0.24f),
                new(0.85f, 0.43f),
                new(0.84f, 0.76f),
                new(0.68f, 0.86f),
                new(0.68f, 0.59f),
                new(0.32f, 0.59f),
                new(0.32f, 0.86f),
            ],
            origen,
            lado,
            tinte
        );
        // A horizontal stroke across the filled shape, drawn after the fill so it lands on top of
        // it.
        Trazar(lienzo, [new(0.18f, 0.48f), new(0.82f, 0.48f)], origen, lado, grosor, tinte);
    }

    private static void DibujarCollar(CanvasItem lienzo, Vector2 origen, float lado, float grosor, Color tinte)
    {
        Trazar(
            lienzo,
            [new(0.12f, 0.20f), new(0.22f, 0.36f), new(0.36f, 0.53f), new(0.50f, 0.70f), new(0.64f, 0.53f), new(0.78f, 0.36f), new(0.88f, 0.20f)],
            origen,
            lado,
            grosor,
            tinte
        );
        // The pendant is filled after the chain, so it covers the chain's lowest point at (0.50,
        // 0.70), which lies inside its outline.
        Rellenar(lienzo, [new(0.50f, 0.65f), new(0.62f, 0.78f), new(0.50f, 0.94f), new(0.38f, 0.78f)], origen, lado, tinte);
    }

    private static void DibujarArmadura(CanvasItem lienzo, Vector2 origen, float lado, float grosor, Color tinte)
    {
        Rellenar(
            lienzo,
            [
                new(0.08f, 0.30f),
                new(0.31f, 0.11f),
                new(0.40f, 0.16f),
                new(0.43f, 0.29f),
                new(0.57f, 0.29f),
                new(0.60f, 0.16f),
                new(0.69f, 0.11f),
                new(0.92f, 0.30f),
                new(0.79f, 0.48f),
                new(0.69f, 0.42f),
                new(0.65f, 0.88f),
                new(0.35f, 0.88f),
                new(0.31f, 0.42f),
                new(0.21f, 0.48f),
            ],
            origen,
            lado,
            tinte
        );
        Trazar(lienzo, [new(0.35f, 0.72f), new(0.50f, 0.76f), new(0.65f, 0.72f)], origen, lado, grosor, tinte);
    }

    /// <summary>
    /// This routine is made only of fills, so unlike the others it takes no stroke width. Its three
    /// polygons are drawn separately and may overlap.
    /// </summary>
    private static void DibujarArma(CanvasItem lienzo, Vector2 origen, float lado, Color tinte)
    {
        Rellenar(lienzo, [new(0.89f, 0.07f), new(0.76f, 0.39f), new(0.55f, 0.60f), new(0.46f, 0.51f), new(0.67f, 0.30f)], origen, lado, tinte);
        Rellenar(lienzo, [new(0.35f, 0.45f), new(0.31f, 0.52f), new(0.55f, 0.70f), new(0.62f, 0.63f)], origen, lado, tinte);
        Rellenar(lienzo, [new(0.43f, 0.61f), new(0.51f, 0.69f), new(0.32f, 0.88f), new(0.31f, 0.92f), new(0.22f, 0.97f), new(0.13f, 0.88f), new(0.18f, 0.80f), new(0.24f, 0.82f)], origen, lado, tinte);
    }

    private static void DibujarEscudo(CanvasItem lienzo, Vector2 origen, float lado, float grosor, Color tinte)
    {
        Rellenar(lienzo, [new(0.14f, 0.18f), new(0.86f, 0.18f), new(0.82f, 0.55f), new(0.68f, 0.77f), new(0.50f, 0.93f), new(0.32f, 0.77f), new(0.18f, 0.55f)], origen, lado, tinte);
        Trazar(lienzo, [new(0.50f, 0.27f), new(0.50f, 0.76f)], origen, lado, grosor, tinte);
    }

    private static void DibujarPiernas(CanvasItem lienzo, Vector2 origen, float lado, float grosor, Color tinte)
    {
        Rellenar(lienzo, [new(0.17f, 0.16f), new(0.48f, 0.16f), new(0.46f, 0.45f), new(0.39f, 0.89f), new(0.15f, 0.89f), new(0.24f, 0.45f)], origen, lado, tinte);
        Rellenar(lienzo, [new(0.52f, 0.16f), new(0.83f, 0.16f), new(0.76f, 0.45f), new(0.85f, 0.89f), new(0.61f, 0.89f), new(0.54f, 0.45f)], origen, lado, tinte);
        Trazar(lienzo, [new(0.17f, 0.17f), new(0.83f, 0.17f)], origen, lado, grosor, tinte);
    }

    private static void DibujarBotas(CanvasItem lienzo, Vector2 origen, float lado, float grosor, Color tinte)
    {
        Rellenar(lienzo, [new(0.29f, 0.09f), new(0.63f, 0.09f), new(0.60f, 0.57f), new(0.76f, 0.69f), new(0.91f, 0.74f), new(0.91f, 0.86f), new(0.62f, 0.91f), new(0.17f, 0.87f), new(0.19f, 0.70f), new(0.30f, 0.58f)], origen, lado, tinte);
        Trazar(lienzo, [new(0.18f, 0.84f), new(0.62f, 0.87f), new(0.90f, 0.82f)], origen, lado, grosor, tinte);
    }

    private static void DibujarAnillo(CanvasItem lienzo, Vector2 origen, float lado, float grosor, Color tinte)
    {
        // The last point repeats the first because a polyline is open, and the repeat closes the
        // ring. The band is stroked at 1.8 times the usual width, and the filled shape after it is
        // drawn on top of the ring's upper edge.
        Trazar(
            lienzo,
            [
                new(0.50f, 0.27f),
                new(0.67f, 0.32f),
                new(0.78f, 0.46f),
                new(0.80f, 0.64f),
                new(0.70f, 0.80f),
                new(0.54f, 0.89f),
                new(0.36f, 0.85f),
                new(0.23f, 0.72f),
                new(0.20f, 0.54f),
                new(0.27f, 0.38f),
                new(0.40f, 0.29f),
                new(0.50f, 0.27f),
            ],
            origen,
            lado,
            grosor * 1.8f,
            tinte
        );
        Rellenar(lienzo, [new(0.36f, 0.11f), new(0.64f, 0.11f), new(0.70f, 0.25f), new(0.50f, 0.39f), new(0.30f, 0.25f)], origen, lado, tinte);
    }

    /// <summary>
    /// Fills the outline that the points make, taken in order, with one colour. The points are
    /// unit-square coordinates, not pixels.
    /// </summary>
    private static void Rellenar(CanvasItem lienzo, Vector2[] puntos, Vector2 origen, float lado, Color tinte)
    {
        lienzo.DrawColoredPolygon(Proyectar(puntos, origen, lado), tinte);
    }

    /// <summary>
    /// Strokes an open line through the points in order, with antialiasing. It does not join the
    /// last point back to the first, so a closed outline must repeat its first point.
    /// </summary>
    private static void Trazar(CanvasItem lienzo, Vector2[] puntos, Vector2 origen, float lado, float grosor, Color tinte)
    {
        lienzo.DrawPolyline(Proyectar(puntos, origen, lado), tinte, grosor, antialiased: true);
    }

    /// <summary>
    /// Turns unit-square coordinates into canvas pixels by multiplying each point by lado and
    /// adding origen. For a 100×60 box at the canvas origin, (0.5, 0.5) becomes (50, 30), the
    /// centre of the box. A new array is returned, and the input array is not written to.
    /// </summary>
    private static Vector2[] Proyectar(Vector2[] puntos, Vector2 origen, float lado)
    {
        Vector2[] salida = new Vector2[puntos.Length];
        for (int i = 0; i < puntos.Length; i++)
        {
            salida[i] = origen + (puntos[i] * lado);
        }

        return salida;
    }
}

using System;
using System.Collections.Generic;
using MelviVia.Reglas.Arte;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Un polígono de la silueta, vista desde arriba: pares x, y en radios de la figura, con +x hacia
/// donde mira. Las piezas de sombra se pintan más oscuras (patas, alas, motas).
/// </summary>
internal sealed record PiezaForma(float[] Puntos, bool Sombra = false);

/// <summary>
/// Las siluetas con que se pinta una criatura cuando no hay hoja de sprites para ella: una por
/// familia de cuerpo (bípedo, cuadrúpedo, arácnido, serpiente, alado, espectro, hongo).
/// </summary>
internal static class Formas
{
    /// <summary>
    /// Slim body: a wider shadow ellipse set a little behind centre, and a round head pushed
    /// slightly forward (+x) so the facing reads.
    /// </summary>
    private static readonly IReadOnlyList<PiezaForma> Bipedo =
    [
        new(Elipse(8, 0.32f, 0.5f, -0.05f, 0f), Sombra: true),
        new(Elipse(8, 0.24f, 0.24f, 0.05f, 0f)),
    ];

    /// <summary>
    /// Same layout as Bipedo but larger and with the head further forward. It is used for the heavy
    /// forms and for everything at or after Jefe.
    /// </summary>
    private static readonly IReadOnlyList<PiezaForma> BipedoRecio =
    [
        new(Elipse(8, 0.45f, 0.7f, -0.05f, 0f), Sombra: true),
        new(Elipse(8, 0.3f, 0.3f, 0.1f, 0f)),
    ];

    /// <summary>
    /// Three pieces drawn in this order: the leg rectangle (shadow), the body hexagon over it, and
    /// the head diamond whose tip reaches x = 1 in front.
    /// </summary>
    private static readonly IReadOnlyList<PiezaForma> Cuadrupedo =
    [
        new([0.45f, -0.45f, 0.45f, 0.45f, -0.5f, 0.45f, -0.5f, -0.45f], Sombra: true),
        new([0.55f, -0.25f, 0.65f, 0f, 0.55f, 0.25f, -0.6f, 0.3f, -0.75f, 0f, -0.6f, -0.3f]),
        new([1f, 0f, 0.75f, 0.22f, 0.55f, 0f, 0.75f, -0.22f]),
    ];

    /// <summary>
    /// An 8-point leg star under the body, then the abdomen, then a small head at x = 0.45.
    /// </summary>
    private static readonly IReadOnlyList<PiezaForma> Aracnido =
    [
        new(Estrella(8, 0.35f, 0.95f), Sombra: true),
        new(Elipse(10, 0.5f, 0.42f, -0.1f, 0f)),
        new(Elipse(6, 0.2f, 0.2f, 0.45f, 0f)),
    ];

    /// <summary>
    /// One band 1.8 radii long with one full sine wave. It is 0.26 thick at the head and tapers
    /// towards the tail.
    /// </summary>
    private static readonly IReadOnlyList<PiezaForma> Serpiente = [new(Ondulada(10, 0.9f, 0.3f, 0.13f))];

    /// <summary>
    /// The wing diamond spans y from -1 to 1, so at full width it reaches the figure's radius on
    /// both sides.
    /// </summary>
    private static readonly IReadOnlyList<PiezaForma> Alado =
    [
        new([0.15f, -1f, 0.35f, 0f, 0.15f, 1f, -0.45f, 0f], Sombra: true),
        new(Elipse(8, 0.45f, 0.25f, 0f, 0f)),
        new(Elipse(6, 0.18f, 0.16f, 0.5f, 0f)),
    ];

    private static readonly IReadOnlyList<PiezaForma> Espectro =
    [
        new([0.5f, 0f, 0.3f, 0.35f, -0.2f, 0.4f, -0.7f, 0.15f, -0.55f, 0f, -0.7f, -0.15f, -0.2f, -0.4f, 0.3f, -0.35f]),
    ];

    /// <summary>
    /// A 12-sided cap with two darker spots; the spots come after the cap so they are painted on
    /// top of it.
    /// </summary>
    private static readonly IReadOnlyList<PiezaForma> Hongo =
    [
        new(Elipse(12, 0.65f, 0.65f, 0f, 0f)),
        new(Elipse(6, 0.2f, 0.2f, 0.15f, 0.2f), Sombra: true),
        new(Elipse(6, 0.15f, 0.15f, -0.25f, -0.15f), Sombra: true),
    ];

    /// <summary>Las piezas de la silueta de esa forma, de abajo arriba.</summary>
    internal static IReadOnlyList<PiezaForma> De(FormaCriatura forma) => forma switch
    {
        FormaCriatura.Lobo or FormaCriatura.Oso or FormaCriatura.JabaliPedernal => Cuadrupedo,
        FormaCriatura.Arana or FormaCriatura.Escarabajo or FormaCriatura.EscorpionAmbar => Aracnido,
        FormaCriatura.Serpiente or FormaCriatura.JefeSerpiente => Serpiente,
        FormaCriatura.Dragonezno or FormaCriatura.ArpiaVendaval or FormaCriatura.JefeDragon => Alado,
        FormaCriatura.Espectro or FormaCriatura.JefeVoz or FormaCriatura.JefeAhogado => Espectro,
        FormaCriatura.MiconidoEsporoso => Hongo,
        FormaCriatura.Golem or FormaCriatura.Troll or FormaCriatura.Ciclope or FormaCriatura.Minotauro
            or FormaCriatura.GuardianEscarcha => BipedoRecio,
        >= FormaCriatura.Jefe => BipedoRecio,
        _ => Bipedo,
    };

    /// <summary>
    /// Vertex i sits at angle Tau·i/lados. With lados = 8 the vertices are 45° apart, the first is
    /// at (centroX + radioX, centroY), and the result holds 16 floats.
    /// </summary>
    private static float[] Elipse(int lados, float radioX, float radioY, float centroX, float centroY)
    {
        var puntos = new float[lados * 2];
        for (int i = 0; i < lados; i++)
        {
            float angulo = MathF.Tau * i / lados;
            puntos[i * 2] = centroX + MathF.Cos(angulo) * radioX;
            puntos[i * 2 + 1] = centroY + MathF.Sin(angulo) * radioY;
        }
        return puntos;
    }

    /// <summary>Las patas: una estrella de <paramref name="puntas"/> puntas.</summary>
    private static float[] Estrella(int puntas, float interior, float exterior)
    {
        // Twice as many vertices as points, alternating outer and inner. With puntas = 8 that is
        // 16 vertices 22.5° apart, 32 floats, and vertex 0 is an outer tip on +x.
        var puntos = new float[puntas * 4];
        for (int i = 0; i < puntas * 2; i++)
        {
            float angulo = MathF.PI * i / puntas;
            float radio = i % 2 == 0 ? exterior : interior;
            puntos[i * 2] = MathF.Cos(angulo) * radio;
            puntos[i * 2 + 1] = MathF.Sin(angulo) * radio;
        }
        return puntos;
    }

    /// <summary>Una banda que serpentea a lo largo de x, de grosor 2 × <paramref name="grosor"/>.</summary>
    private static float[] Ondulada(int tramos, float largo, float amplitud, float grosor)
    {
        // The band is a single polygon of (tramos + 1)·2 vertices. The outbound pass fills the
        // first half and the return pass fills the second half from the end backwards, so the
        // outline never crosses itself.
        var puntos = new float[(tramos + 1) * 4];
        for (int i = 0; i <= tramos; i++)
        {
            // x runs from +largo (the head, on the facing side) at i = 0 down to -largo (the tail)
            // at i = tramos.
            float x = largo - 2f * largo * i / tramos;
            float y = amplitud * MathF.Sin(MathF.Tau * i / tramos);
            // Ida por un costado y vuelta por el otro, afinando hacia la cola.
            float ancho = grosor * (1f - 0.6f * i / tramos);
            puntos[i * 2] = x;
            puntos[i * 2 + 1] = y + ancho;
            // For i = 0 with tramos = 10 this is index 42, the last pair of the 44 floats, so the
            // two passes meet at both ends.
            int vuelta = (tramos * 2 + 1 - i) * 2;
            puntos[vuelta] = x;
            puntos[vuelta + 1] = y - ancho;
        }
        return puntos;
    }
}

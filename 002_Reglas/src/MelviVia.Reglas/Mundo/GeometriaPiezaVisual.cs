/*
 * Derives a catalog piece's geometry for a quarter-turn rotation and computes an oriented depth.
 * Resolver normalizes the rotation and returns a geometry remembered for that piece instance and
 * rotation. Otherwise it calls Calcular, which turns the anchors, footprint, light offset and
 * connectors one quarter at a time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MelviVia.Reglas.Mundo;

public static class GeometriaPiezaVisualResolver
{
    /// <summary>
    /// Normalizes any rotation to 0–3 (-1 gives 3) and picks the margin that ends up at the bottom:
    /// abajo, derecha, 1 - arriba or 1 - izquierda, scaled by alto and added to y minus the foot
    /// anchor.
    /// </summary>
    public static float ProfundidadOrientada(float y, float anclaPiesY, float alto, float izquierda, float arriba, float derecha, float abajo, int rotacion) => y - anclaPiesY + alto * ((rotacion % 4 + 4) % 4) switch { 0 => abajo, 1 => derecha, 2 => 1f - arriba, _ => 1f - izquierda };
    /// <summary>
    /// One slot per normalized rotation for each piece instance; the entry goes away with the piece
    /// object.
    /// </summary>
    private static readonly ConditionalWeakTable<PiezaVisualCatalogo, GeometriaPiezaVisual?[]> Recordadas = new();
    public static GeometriaPiezaVisual Resolver(PiezaVisualCatalogo pieza, int rotacionCuartos)
    {
        ArgumentNullException.ThrowIfNull(pieza);
        var r = (rotacionCuartos % 4 + 4) % 4;
        if (Recordadas.GetValue(pieza, static _ => new GeometriaPiezaVisual?[4])[r] is { } existente) return existente;
        var calculada = Calcular(pieza, r);
        Recordadas.GetValue(pieza, static _ => new GeometriaPiezaVisual?[4])[r] = calculada;
        return calculada;
    }
    private static GeometriaPiezaVisual Calcular(PiezaVisualCatalogo pieza, int rotacion)
    {
        // A piece with no rotation set only allows rotation zero.
        IReadOnlySet<int> rotaciones = pieza.RotacionesPermitidas ?? new HashSet<int> { 0 };
        if (!rotaciones.Contains(rotacion)) throw new ArgumentException($"La pieza '{pieza.Slug}' no permite rotacion {rotacion}.", "rotacionCuartos");
        if (rotacion != 0 && (pieza.Ancho % 1f != 0 || pieza.Alto % 1f != 0)) throw new ArgumentException($"Las dimensiones fraccionarias de '{pieza.Slug}' solo admiten rotacion cero.", "rotacionCuartos");
        var ancho = pieza.Ancho;
        var alto = pieza.Alto;
        var ax = pieza.AnclaPiesX; var ay = pieza.AnclaPiesY; var rx = pieza.AnclaCeldaReglaX; var ry = pieza.AnclaCeldaReglaY;
        var huella = pieza.HuellaBloqueada.ToList();
        LuzPiezaVisual? luz = pieza.Luz;
        var conectores = pieza.Conectores ?? new ConectoresVisuales(null, null, null, null);
        for (var i = 0; i < rotacion; i++)
        {
            // Each pass is a quarter turn that uses the height before the swap at the end of the
            // loop. A point (x, y) becomes (alto - y, x) and a footprint cell becomes (alto - 1 -
            // y, x). On a piece 2 wide and 3 tall, cell (1, 0) becomes (2, 1) in the new 3-by-2
            // box.
            var nx = alto - ay; ay = ax; ax = nx;
            var nrx = alto - ry; ry = rx; rx = nrx;
            // Nonzero rotations reach here only with whole dimensions, so this cast loses nothing.
            var altoEntero = checked((int)alto);
            huella = huella.Select(p => (altoEntero - 1 - p.Y, p.X)).ToList();
            if (luz is not null) luz = luz with { Dx = -luz.Dy, Dy = luz.Dx };
            conectores = new(conectores.Oeste, conectores.Norte, conectores.Este, conectores.Sur);
            (ancho, alto) = (alto, ancho);
        }
        return new(ancho, alto, ax, ay, rx, ry, Array.AsReadOnly(huella.ToArray()), luz, conectores, rotacion);
    }
}

public sealed record GeometriaPiezaVisual(float Ancho, float Alto, float AnclaPiesX, float AnclaPiesY, float AnclaCeldaReglaX, float AnclaCeldaReglaY, IReadOnlyList<(int X, int Y)> HuellaBloqueada, LuzPiezaVisual? Luz, ConectoresVisuales Conectores, int RotacionCuartos);

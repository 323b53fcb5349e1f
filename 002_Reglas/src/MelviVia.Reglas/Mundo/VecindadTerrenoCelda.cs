using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Contexto vecino de una casilla después de resolver su apariencia: la apariencia
/// resuelta, si es camino visual, y qué lados de linde, orilla y sombra de borde hay que
/// pintar.
/// </summary>
public readonly record struct VecindadTerrenoCelda(
    int X,
    int Y,
    ResultadoTerrenoResuelto Resultado,
    bool EsCaminoVisual,
    bool DibujaLinde,
    LadoVecindad MascaraLinde,
    bool EsAgua,
    LadoVecindad MascaraOrilla,
    bool DibujaSombraBorde,
    LadoVecindad MascaraSombraBorde)
{
    /// <summary>
    /// An empty cell keeps DibujaSombraBorde true but has a Ninguno mask, so no side is actually
    /// shaded.
    /// </summary>
    public static VecindadTerrenoCelda Vacia(int x, int y) =>
        new(x, y, ResultadoTerrenoResuelto.Ausente, false, false, LadoVecindad.Ninguno, false, LadoVecindad.Ninguno, true, LadoVecindad.Ninguno);

    /// <summary>Linde a pintar, según
    /// <see cref="SemanticaTerrenoVisual.SinDiagonalesTapadas"/>.</summary>
    public LadoVecindad MascaraLindeDibujable =>
        SemanticaTerrenoVisual.SinDiagonalesTapadas(MascaraLinde);

    /// <summary>Ídem para la orilla.</summary>
    public LadoVecindad MascaraOrillaDibujable =>
        SemanticaTerrenoVisual.SinDiagonalesTapadas(MascaraOrilla);

    /// <summary>
    /// Coastal depends only on whether any shore side is set, not on EsAgua.
    /// </summary>
    public bool Costera => MascaraOrilla != LadoVecindad.Ninguno;

    /// <summary>
    /// This uses value equality. A resolved cell whose fields all match Vacia also counts as empty.
    /// </summary>
    public bool EstaVacia => this == Vacia(X, Y);
}

/// <summary>
/// Vecindad de una zona completa. <see cref="En"/> responde con
/// <see cref="VecindadTerrenoCelda.Vacia"/> para las casillas que no contiene.
/// </summary>
public sealed class VecindadTerrenoZona
{
    /// <summary>
    /// Cells are keyed by coordinates, so each casilla has at most one entry.
    /// </summary>
    private readonly Dictionary<(int x, int y), VecindadTerrenoCelda> _porCasilla;

    private VecindadTerrenoZona(VecindadTerrenoCelda[] celdas)
    {
        // Celdas keeps the sorted order: row by row by Y, then by X.
        Celdas = Array.AsReadOnly(celdas);
        _porCasilla = new Dictionary<(int x, int y), VecindadTerrenoCelda>(celdas.Length);
        foreach (var celda in celdas)
        {
            // A duplicate coordinate throws instead of overwriting the earlier cell.
            if (!_porCasilla.TryAdd((celda.X, celda.Y), celda))
            {
                throw new InvalidDataException($"La vecindad de ({celda.X},{celda.Y}) está resuelta dos veces.");
            }
        }
    }

    public IReadOnlyList<VecindadTerrenoCelda> Celdas { get; }

    /// <summary>
    /// A missing casilla never throws. It yields Vacia at the requested coordinates.
    /// </summary>
    public VecindadTerrenoCelda En(int x, int y) =>
        _porCasilla.TryGetValue((x, y), out var celda) ? celda : VecindadTerrenoCelda.Vacia(x, y);

    internal static VecindadTerrenoZona De(IEnumerable<VecindadTerrenoCelda> celdas) =>
        new(Ordenar(celdas));

    public static VecindadTerrenoZona Unir(IEnumerable<VecindadTerrenoZona> zonas)
    {
        ArgumentNullException.ThrowIfNull(zonas);
        // Null zones are skipped. Zones that share a casilla throw from the constructor.
        return new VecindadTerrenoZona(Ordenar(zonas.SelectMany(z => z?.Celdas ?? [])));
    }

    /// <summary>
    /// OrderBy is stable, so input order survives among equal keys before the duplicate check.
    /// </summary>
    private static VecindadTerrenoCelda[] Ordenar(IEnumerable<VecindadTerrenoCelda> celdas) =>
        [.. celdas.OrderBy(c => c.Y).ThenBy(c => c.X)];

    public static VecindadTerrenoZona Vacia { get; } = new([]);
}

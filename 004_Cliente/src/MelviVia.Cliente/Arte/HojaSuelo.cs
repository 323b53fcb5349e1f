using Godot;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Arte;

/// <summary>
/// Recursos del suelo animado del mundo: celdas alineadas con la malla, variantes y fotogramas propios.
/// </summary>
public sealed class HojaSuelo
{
    public required Texture2D Textura { get; init; }

    /// <summary>Tamaño de una celda en la hoja.</summary>
    public required int AnchoCelda { get; init; }

    /// <summary>Ídem verticalmente.</summary>
    public required int AltoCelda { get; init; }

    /// <summary>Fotogramas de la animación.</summary>
    public required int Fotogramas { get; init; }

    /// <summary>Variantes declaradas en el manifiesto.</summary>
    public required int Variantes { get; init; }

    /// <summary>Milisegundos por fotograma.</summary>
    public required int Ms { get; init; }

    /// <summary>Píxeles de celda por casilla del mundo.</summary>
    public int PorCasilla { get; init; } = 32;
}

using Godot;
using System;
using System.Collections.Generic;

namespace MelviVia.Cliente.Arte;

/// <summary>Una hoja de sprites ya cargada: su textura, el tamaño de cada casilla y sus estados de animación.</summary>
public sealed class HojaSprites
{
    public required Texture2D Textura { get; init; }

    /// <summary>
    /// This is the pixel size of one cell, measured after reduction when it succeeded.
    /// </summary>
    public required int Ancho { get; init; }

    public required int Alto { get; init; }

    public float DesplazamientoX { get; init; }

    public float DesplazamientoY { get; init; }

    public float? SombraDesplazamientoY { get; init; }

    public float SombraAncho { get; init; }

    /// <summary>Lo necesario para retenir las piezas; <c>null</c> si la hoja no tiene piezas tenibles.</summary>
    internal DatosTenidoHoja? Tenido { get; init; }

    /// <summary>Fila, fotogramas y milisegundos por fotograma de cada estado.</summary>
    public required Dictionary<EstadoAnimacion, (int Fila, int Fotogramas, int Ms)> Estados { get; init; }

    /// <summary>
    /// The value is DensidadPantalla after reduction; otherwise it comes from the JSON and is at
    /// least 1.
    /// </summary>
    public int PorCasilla { get; init; } = 32;

    public float EscalaVisual { get; init; } = 1f;

    /// <summary>
    /// Cargar only ever sets 4 or 8.
    /// </summary>
    public int Direcciones { get; init; } = 4;

    public double PasosPorCasilla { get; init; } = SecuenciaAnimacion.ZancadasSinMedir;

    public IReadOnlyList<string> Piezas { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Each colour matches the piece at the same index in Piezas.
    /// </summary>
    public IReadOnlyList<int> ColoresSerie { get; init; } = Array.Empty<int>();

    public Dictionary<EstadoAnimacion, int> ColumnasIniciales { get; init; } = new Dictionary<EstadoAnimacion, int>();
}

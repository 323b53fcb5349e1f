using System;
using System.Collections.Generic;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Rejilla mínima necesaria para dibujar o interpretar un minimapa. Se comprime por tiradas
/// (<see cref="RejillaMinimapa.Comprimir"/> / <see cref="RejillaMinimapa.Desde"/>).
/// </summary>
public sealed class RejillaMinimapa
{
    private readonly char[] _casillas;

    private RejillaMinimapa(string zonaId, int ancho, int alto, char[] casillas)
    {
        ZonaId = zonaId;
        Ancho = ancho;
        Alto = alto;
        _casillas = casillas;
    }

    /// <summary>Zona a la que pertenece.</summary>
    public string ZonaId { get; }

    public int Ancho { get; }

    public int Alto { get; }

    /// <summary>Casilla (0,0) es la esquina noroeste. Fuera de los límites devuelve la
    /// intransitable.</summary>
    public char En(int x, int y) =>
        x < 0 || y < 0 || x >= Ancho || y >= Alto ? MapaZona.Bloqueado : _casillas[y * Ancho + x];

    /// <summary>
    /// Recorre el mapa fila a fila y agrupa los adornos iguales consecutivos en tiradas: el
    /// carácter y el número de casillas seguidas que lo repiten.
    /// </summary>
    public static IReadOnlyList<(char Carácter, int Distancia)> Comprimir(MapaZona mapa)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        var tiradas = new List<(char, int)>();
        // The '\0' is only a placeholder. A zero distancia means no run is open, so the first cell
        // always opens one, even if it is '\0' itself.
        var actual = '\0';
        var distancia = 0;
        // Runs are not cut at row ends, so a run can wrap onto the next row. Desde fills the array
        // the same linear way, which keeps the two symmetric.
        for (var y = 0; y < mapa.Alto; y++)
        {
            for (var x = 0; x < mapa.Ancho; x++)
            {
                var carácter = mapa.AdornoEn(new Posicion(x, y, mapa.Piso));
                if (distancia > 0 && carácter == actual)
                {
                    distancia++;
                    continue;
                }
                if (distancia > 0)
                {
                    tiradas.Add((actual, distancia));
                }
                actual = carácter;
                distancia = 1;
            }
        }
        // This adds the last open run. A map with no cells yields no runs at all.
        if (distancia > 0)
        {
            tiradas.Add((actual, distancia));
        }
        return tiradas;
    }

    /// <summary>
    /// Inversa de <see cref="Comprimir"/>: reconstruye la rejilla y prohíbe las entradas
    /// degeneradas.
    /// </summary>
    public static RejillaMinimapa Desde(
        string zonaId, int ancho, int alto, IReadOnlyList<(char Carácter, int Distancia)> tiradas)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zonaId);
        ArgumentNullException.ThrowIfNull(tiradas);
        if (ancho < 1 || ancho > MapaZona.LadoMaximo)
        {
            throw new ArgumentOutOfRangeException(nameof(ancho), ancho, "El ancho debe estar entre 1 y 2048.");
        }
        if (alto < 1 || alto > MapaZona.LadoMaximo)
        {
            throw new ArgumentOutOfRangeException(nameof(alto), alto, "El alto debe estar entre 1 y 2048.");
        }
        // checked makes an overflowing product throw rather than allocate a wrong size.
        var casillas = new char[checked(ancho * alto)];
        var posición = 0;
        foreach (var (carácter, distancia) in tiradas)
        {
            if (distancia < 1)
            {
                throw new ArgumentException("Una tirada del minimapa no puede estar vacia.", nameof(tiradas));
            }
            // Widened to long so that a huge distancia cannot wrap the sum past int and slip past
            // this check.
            if (posición + (long)distancia > casillas.Length)
            {
                throw new ArgumentException("Las tiradas del minimapa desbordan la zona anunciada.", nameof(tiradas));
            }
            casillas.AsSpan(posición, distancia).Fill(carácter);
            posición += distancia;
        }
        // The runs must cover the grid exactly. Input that falls short is rejected instead of
        // leaving '\0' cells.
        if (posición != casillas.Length)
        {
            throw new ArgumentException($"Las tiradas del minimapa cubren {posición} de {casillas.Length} casillas.", nameof(tiradas));
        }
        return new RejillaMinimapa(zonaId, ancho, alto, casillas);
    }
}

using System;

namespace MelviVia.Cliente.Interfaz;

// cs-api:ignore - Tipo de valor puro; la API C# de cliente solo cataloga interfaces y clases.
internal readonly record struct ParcheIndicadorEquipo(RectanguloHud Fuente, RectanguloHud Destino);

// La fila de equipo del HUD pinta un indicador sobre cada ranura ocupada de la silueta. Cada parche
// sale de la hoja de HUD, recortado a la propia ranura y encajado en la posición con que la silueta
// se pinta. Las coordenadas son nativas de la hoja, no píxeles de pantalla, de modo que la política
// no importa Godot.
internal static class PoliticaIndicadorEquipo
{
  /// <summary>
  /// Nine slot regions in sheet coordinates. The index passed to Calcular selects one.
  /// </summary>
  private static readonly RectanguloHud[] RanurasNativas =
  [
    new(25, 64, 56, 58),
    new(93, 22, 74, 80),
    new(22, 141, 70, 105),
    new(95, 119, 74, 96),
    new(179, 141, 76, 105),
    new(96, 230, 71, 83),
    new(181, 263, 70, 67),
    new(96, 325, 71, 80),
    new(182, 341, 70, 64),
  ];

  // El parche se recorta hacia dentro de la ranura para no pisar su borde.
  private const float MargenInterior = 6f;

  internal static ParcheIndicadorEquipo? Calcular(int indice, RectanguloHud destino, bool ocupada)
  {
    // The uint cast rejects negative and too-large indices with a single comparison.
    if ((uint)indice >= (uint)RanurasNativas.Length)
      throw new ArgumentOutOfRangeException(nameof(indice));
    // An empty slot gets no patch.
    if (!ocupada) return null;

    RectanguloHud region = RanurasNativas[indice];
    var interior = new RectanguloHud(
      region.X + MargenInterior,
      region.Y + MargenInterior,
      region.Ancho - 2 * MargenInterior,
      region.Alto - 2 * MargenInterior);

    // El parche se encaja en el destino con la misma escala, eje por eje, que lleva la ranura.
    float escalaX = destino.Ancho / region.Ancho;
    // A 56x58 slot drawn at 112x116 gives a scale of 2 on each axis. The 6 margin becomes a 12 px
    // offset, and the 44x46 interior becomes 88x92.
    float escalaY = destino.Alto / region.Alto;
    var rect = new RectanguloHud(
      destino.X + MargenInterior * escalaX,
      destino.Y + MargenInterior * escalaY,
      interior.Ancho * escalaX,
      interior.Alto * escalaY);
    return new ParcheIndicadorEquipo(interior, rect);
  }
}

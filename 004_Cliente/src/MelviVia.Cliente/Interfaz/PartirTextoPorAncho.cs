using System;
using System.Collections.Generic;
using System.Text;

namespace MelviVia.Cliente.Interfaz;

// cs-api:ignore - La medida llega inyectada y vive aparte, junto a la fuente que la usa.
internal static class PartirTextoPorAncho
{
  private const string Suspensivos = "…";

  // Divide `texto` en `maximoLineas` o menos, sin que ninguna supere `ancho`, tal y como la
  // reporta `medir`. Si el texto aún no cabe en `maximoLineas`, corta por el último renglón y le
  // añade puntos suspensivos, quitando de él las letras que hicieran falta para que quepa con ellos.
  internal static IReadOnlyList<string> Partir(string texto, float ancho, Func<string, float> medir, int maximoLineas)
  {
    var lineas = new List<string>();
    // Blank text or a limit below one gives an empty list.
    if (string.IsNullOrWhiteSpace(texto) || maximoLineas < 1) return lineas;

    var actual = new StringBuilder();
    foreach (string palabra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      // Words are rejoined with one space, so runs of spaces collapse.
      string prueba = actual.Length > 0 ? $"{actual} {palabra}" : palabra;
      if (medir(prueba) <= ancho)
      {
        actual.Clear().Append(prueba);
        continue;
      }
      if (actual.Length > 0)
      {
        lineas.Add(actual.ToString());
        actual.Clear();
      }
      // Una palabra más larga que el renglón se parte letra a letra hasta que cabe.
      string trozo = palabra;
      while (medir(trozo) > ancho && trozo.Length > 1)
      {
        int corte = trozo.Length - 1;
        while (corte > 1 && medir(trozo[..corte]) > ancho) corte--;
        lineas.Add(trozo[..corte]);
        trozo = trozo[corte..];
      }
      // The leftover piece starts a new line that later words may join.
      actual.Append(trozo);
    }
    if (actual.Length > 0) lineas.Add(actual.ToString());

    if (lineas.Count <= maximoLineas) return lineas;

    string ultima = lineas[maximoLineas - 1];
    // TrimEnd keeps a space from sitting before the ellipsis; if even the ellipsis alone is too
    // wide, the last line is just the ellipsis.
    while (ultima.Length > 0 && medir(ultima + Suspensivos) > ancho)
      ultima = ultima[..^1].TrimEnd();
    lineas.RemoveRange(maximoLineas, lineas.Count - maximoLineas);
    lineas[^1] = ultima + Suspensivos;

    return lineas;
  }
}

/*
 * Remembers each (bank, asset, variant) triple it is given; EsPrimeraVez returns true only on that
 * triple's first call.
 */
using System.Collections.Generic;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

internal sealed class RegistroFaltantesVisuales
{
  private readonly HashSet<(BancoPiezaVisual, string, int)> _vistos = new();

  internal bool EsPrimeraVez(BancoPiezaVisual banco, string asset, int variante)
      => _vistos.Add((banco, asset, variante));
}

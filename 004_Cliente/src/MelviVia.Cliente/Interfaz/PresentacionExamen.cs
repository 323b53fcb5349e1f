using System.Collections.Generic;
using System.Linq;
using MelviVia.Reglas.Interacciones;

namespace MelviVia.Cliente.Interfaz;

public static class PresentacionExamen
{
  // Separa el nombre del cuerpo de un examen: el de un NPC sale de su primera línea y el de un tablón
  // llega aparte.
  public static (string? Nombre, IReadOnlyList<LineaExamen> Lineas) Partir(VistaExamen examen, string? nombreNpc, string? nombreTablon)
  {
    // The name is taken only when the first line's FormatoClave equals nombreNpc exactly.
    // Otherwise all lines are kept and no name is returned. A board's name removes no line.
    if (
      examen.Tipo == TipoObjetivoInteraccion.Entidad
      && nombreNpc is not null
      && examen.Lineas.Count > 0
      && examen.Lineas[0].FormatoClave == nombreNpc
    )
    {
      return (nombreNpc, [.. examen.Lineas.Skip(1)]);
    }

    if (examen.Tipo == TipoObjetivoInteraccion.Casilla && nombreTablon is not null)
    {
      return (nombreTablon, examen.Lineas);
    }

    return (null, examen.Lineas);
  }
}

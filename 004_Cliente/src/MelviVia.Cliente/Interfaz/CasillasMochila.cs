using System.Collections.Generic;
using System.Linq;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Casillas numeradas de la mochila: la casilla es el lugar del elemento en el orden
/// de posición, sin contar el monedero.
/// </summary>
public static class CasillasMochila
{
  /// <summary>
  /// Los elementos de la raíz sin monedas, ordenados por posición y luego por
  /// instancia. Devuelve siempre una copia de sólo lectura.
  /// </summary>
  public static System.Collections.Generic.IReadOnlyList<ElementoContenedor> EnOrden(
    System.Collections.Generic.IEnumerable<ElementoContenedor> raiz)
  {
    List<ElementoContenedor> ordenados = new();
    // ThenBy keeps slot numbers stable when positions tie.
    ordenados.AddRange(raiz.Where(e =>
      !Monedero.EsMoneda(e.Linea.ObjetoId))
      .OrderBy(e => e.Posicion).ThenBy(e => e.InstanciaId));
    return ordenados.AsReadOnly();
  }

  /// <summary>
  /// Lo que se dibuja como ranura manejable: la bolsa sin el monedero. El gemelo de
  /// <see cref="EnOrden"/> para las líneas de inventario, con el mismo filtro.
  /// </summary>
  public static System.Collections.Generic.IReadOnlyList<LineaInventario> SinMoneda(
    System.Collections.Generic.IEnumerable<LineaInventario> bolsa)
  {
    List<LineaInventario> compacta = new();
    compacta.AddRange(bolsa.Where(l => !Monedero.EsMoneda(l.ObjetoId)));
    return compacta.AsReadOnly();
  }

  /// <summary>
  /// A negative or past-the-end slot yields null instead of throwing.
  /// </summary>
  public static ElementoContenedor? En(
    System.Collections.Generic.IReadOnlyList<ElementoContenedor> enOrden,
    int casilla) =>
    casilla >= 0 && casilla < enOrden.Count ? enOrden[casilla] : null;

  /// <summary>
  /// Soltar sobre una casilla ocupada por otro elemento toma su posición; sobre la
  /// que ocupa el propio elemento no hace nada; sobre una libre, la siguiente a la
  /// mayor posición ocupada por los demás elementos.
  /// </summary>
  public static int? PosicionParaSoltar(
    System.Collections.Generic.IReadOnlyList<ElementoContenedor> enOrden,
    int casilla,
    int capacidad,
    long instanciaMovida)
  {
    // Slots from enOrden.Count up to capacity count as free.
    if (casilla < 0 || casilla >= capacidad)
      return null;
    var destino = En(enOrden, casilla);
    // Dropping onto its own slot returns null, like an out-of-range slot, so both mean no move.
    if (destino is not null)
      return destino.InstanciaId != instanciaMovida ? destino.Posicion : null;
    // For a free slot, the result is one past the highest position held by the other elements,
    // whatever the slot index. For example, others at 2 and 5 give 6, and none gives 0 through
    // DefaultIfEmpty(-1).
    return enOrden
      .Where(e => e.InstanciaId != instanciaMovida)
      .Select(e => e.Posicion)
      .DefaultIfEmpty(-1)
      .Max() + 1;
  }

  /// <summary>Cantidad abreviada: vacía hasta 1, entera, en miles (k) o en millones (M).</summary>
  public static string TextoCantidad(long cantidad) =>
    cantidad switch
    {
      < 100000 when cantidad > 1 => cantidad.ToString(
        System.Globalization.CultureInfo.InvariantCulture),
      < 100000 => "",
      < 10000000 => $"{cantidad / 1000}k",
      _ => $"{cantidad / 1000000}M",
    };
}

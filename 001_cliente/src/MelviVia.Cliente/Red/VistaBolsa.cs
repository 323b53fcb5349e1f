using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Read-only helpers over inventory lines. Libres is Cantidad minus Equipados: 5 held with 2
/// equipped gives 3 free.
/// </summary>
public static class VistaBolsa
{
	/// <summary>Unidades que se pueden soltar o mover sin deshacer un equipo.</summary>
	public static long Libres(this LineaInventario l) => l.Cantidad - l.Equipados;

	/// <summary>
	/// A zero PiezaId means the line carries no individual piece.
	/// </summary>
	public static bool EsPieza(this LineaInventario l) => l.PiezaId != 0;

	/// <summary>Si la pieza se puede llevar puesta, es decir, si tiene ranura de equipo.</summary>
	public static bool SeLleva(this LineaInventario l) => l.Ranura is not null;

	/// <summary>Pieza con la durabilidad agotada.</summary>
	public static bool Rota(this LineaInventario l) => l.DurabilidadMaxima > 0 && l.Durabilidad <= 0;

	/// <summary>Si el objeto no se puede ceder a nadie.</summary>
	public static bool Vinculada(this LineaInventario l) => !ReglasVinculacion.PuedeComerciarse(l.Vinculacion);
}

using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Red;

/// <summary>Número de daño o curación que nace sobre una casilla y asciende hasta desaparecer.</summary>
public sealed class DanoFlotante
{
	/// <summary>
	/// The tile where the number appears. It is shown from DesdeMs until DesapareceEnMs.
	/// </summary>
	public required Posicion Donde { get; init; }
	public required int Cantidad { get; init; }

	/// <summary>Afinidad de la cantidad, para elegir el color.</summary>
	public required Afinidad Afinidad { get; init; }

	/// <summary>Instante local en que desaparece del todo.</summary>
	public required ulong DesapareceEnMs { get; init; }

	/// <summary>Entidad que recibió la cantidad.</summary>
	public required long ObjetivoId { get; init; }

	/// <summary>Instante local en que empieza a mostrarse.</summary>
	public required ulong DesdeMs { get; init; }

	/// <summary>Daño del propio jugador.</summary>
	public bool AlPropio { get; init; }
}

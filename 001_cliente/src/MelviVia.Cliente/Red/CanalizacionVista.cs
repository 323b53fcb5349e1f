namespace MelviVia.Cliente.Red;

/// <summary>Preparación visible de una canalización entre su inicio y su final.</summary>
public sealed class CanalizacionVista
{
	internal long? VenceServidorMs { get; init; }

	internal int DuracionServidorMs { get; init; }

	/// <summary>Aviso que se muestra durante la canalización.</summary>
	public required string Aviso { get; init; }

	/// <summary>Instante local en que empieza.</summary>
	public required ulong EmpiezaEnMs { get; init; }

	/// <summary>Instante en que se dispara o se abandona.</summary>
	public required ulong TerminaEnMs { get; init; }

	/// <summary>Fracción recorrida de 0 a 1.</summary>
	public float Progreso(ulong ahoraMs)
	{
		float duracion = (float)(TerminaEnMs - EmpiezaEnMs);
		// Equal start and end give zero duration, which reports complete instead of dividing by
		// zero. Example: start 1000, end 3000, now 1500 gives 0.25.
		return duracion <= 0f ? 1f : System.Math.Clamp(((float)ahoraMs - EmpiezaEnMs) / duracion, 0f, 1f);
	}
}

namespace MelviVia.Cliente.Audio;

/// <summary>Pista musical que suena en cada situación.</summary>
public enum MusicaJuego
{
	/// <summary>
	/// First member is zero, so a default-initialised field holds Ninguna.
	/// </summary>
	Ninguna,
	Ciudad,
	Campo,
	Mazmorra,
	Jefe,
}

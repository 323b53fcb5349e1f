namespace MelviVia.Cliente.Audio;

/// <summary>Sonido ambiental de fondo.</summary>
public enum AmbienteJuego
{
	/// <summary>
	/// First member is zero, so a default-initialised field holds Ninguno.
	/// </summary>
	Ninguno,
	Exterior,
	Subterraneo,
}

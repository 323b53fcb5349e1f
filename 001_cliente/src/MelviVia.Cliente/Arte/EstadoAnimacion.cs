namespace MelviVia.Cliente.Arte;

/// <summary>Animación que muestra una entidad.</summary>
public enum EstadoAnimacion
{
	/// <summary>
	/// First member is zero, the default for any uninitialised field of this type.
	/// </summary>
	Quieto,
	Andando,
	Atacando,
	Muriendo,
	Preparando,
	Esquivando,
	Especial,
	Herido,
}

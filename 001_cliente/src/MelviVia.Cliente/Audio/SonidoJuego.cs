namespace MelviVia.Cliente.Audio;

/// <summary>Efectos de sonido del juego.</summary>
public enum SonidoJuego
{
	/// <summary>
	/// Values follow declaration order from zero, so inserting a member shifts every later numeric
	/// value.
	/// </summary>
	GolpeDado,
	GolpeRecibido,
	MuerteCriatura,
	MuertePropia,
	Botin,
	NivelSubido,
	AccionRechazada,
	AvisoTelegrafia,
	FaseJefe,
	Paso,
	Clic,
}

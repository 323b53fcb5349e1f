using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Claves de la localización del cliente:
/// son textos de interfaz o avisos internos y no interpretan prendas del protocolo.
/// Se concentran aquí para que traducir el cliente a otro idioma no exija rastrear literales por todo el código.
/// </summary>
public static class ClavesCliente
{
	/// <summary>
	/// The string values are lookup keys, so renaming one requires renaming the matching entry in
	/// every translation.
	/// </summary>
	public const string MinimapaAlternar = "cliente.minimapa.alternar";

	public const string MinimapaCentrar = "cliente.minimapa.centrar";

	public const string MinimapaAcercar = "cliente.minimapa.acercar";

	public const string MinimapaAlejar = "cliente.minimapa.alejar";

	public const string CanalizacionRota = "encuentro.canalizacion.rota";

	public const string ReconectandoEn = "red.estado.reconectando_en";

	public const string Nivel = "personaje.nivel";

	public const string NivelSubido = "personaje.nivel_subido";

	public const string SesionCerrada = "sesion.cerrada_por_jugador";

	public const string PrivadoRecibido = "chat.aviso.privado_recibido";

	public const string CerrarSesion = "entrada.personajes.cerrar_sesion";

	/// <summary>Aviso de personaje en combate.</summary>
	public const string EnCombate = "personaje.en_combate";

	/// <summary>Estado de una habilidad recién usada.</summary>
	public const string HabilidadUsada = "habilidad.estado.usada";

	/// <summary>Indicación corta de una habilidad recién usada.</summary>
	public const string HabilidadUsadaCorta = "habilidad.estado.usada_corta";

	/// <summary>Coste de la habilidad en su descripción emergente.</summary>
	public const string HabilidadCoste = "habilidad.tooltip.coste";

	/// <summary>Recarga de la habilidad señalada con el cursor.</summary>
	public const string HabilidadRecarga = "habilidad.tooltip.recarga";

	/// <summary>Alcance de una habilidad dirigida.</summary>
	public const string HabilidadAlcance = "habilidad.tooltip.alcance";

	/// <summary>Radio de una habilidad de área.</summary>
	public const string HabilidadRadio = "habilidad.tooltip.radio";

	/// <summary>Una habilidad que sólo puede lanzar su propietario.</summary>
	public const string HabilidadPersonal = "habilidad.tooltip.personal";

	public const string Escribir = "cliente.chat.escribir";

	public const string Bloquear = "cliente.social.bloquear";

	public const string Desbloquear = "cliente.social.desbloquear";

	public const string Denunciar = "cliente.social.denunciar";

	public const string PrivacidadTitulo = "cliente.privacidad.titulo";

	public const string PrivacidadResumen = "cliente.privacidad.resumen";

	public const string PrivacidadEnlace = "cliente.privacidad.enlace";

	/// <summary>Clave localizada del motivo elegido en la lista local de denuncia.</summary>
	/// <param name="motivo">Motivo de la denuncia.</param>
	public static string MotivoDenuncia(MotivoDenuncia motivo)
	{
		// Any motive without its own arm, including members added to the enum later, falls to
		// conducta_automatizada. A new motive therefore needs an explicit arm here.
		string descripcion = motivo switch
		{
			MelviVia.Reglas.Social.MotivoDenuncia.Insultos => "insultos",
			MelviVia.Reglas.Social.MotivoDenuncia.Acoso => "acoso",
			MelviVia.Reglas.Social.MotivoDenuncia.Estafa => "estafa",
			MelviVia.Reglas.Social.MotivoDenuncia.Publicidad => "publicidad",
			MelviVia.Reglas.Social.MotivoDenuncia.NombreInadecuado => "nombre_inadecuado",
			_ => "conducta_automatizada",
		};
		// Example: Acoso yields cliente.denuncia.acoso.
		return "cliente.denuncia." + descripcion;
	}
}

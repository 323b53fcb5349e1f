/*
 * Defines fixed text keys for the part customisation screen, each starting with "personalizar.",
 * plus a helper that builds a key for a single part.
 */
namespace MelviVia.Cliente.Interfaz;

// Claves de texto de la pantalla de personalización de piezas.
internal static class ClavesPersonalizar
{
	internal const string Abrir = "personalizar.abrir";
	internal const string Titulo = "personalizar.titulo";
	internal const string Guardar = "personalizar.guardar";
	internal const string Restablecer = "personalizar.restablecer";
	internal const string Guardando = "personalizar.guardando";
	internal const string Guardado = "personalizar.guardado";
	internal const string SinPiezas = "personalizar.sin_piezas";
	internal const string Girar = "personalizar.girar";

	/// <summary>
	/// Plain concatenation with no check: an id of "a1" gives "pieza.a1", and a null id gives
	/// "pieza.".
	/// </summary>
	internal static string Pieza(string id) => "pieza." + id;
}

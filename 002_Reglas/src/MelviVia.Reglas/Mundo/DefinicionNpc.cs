using System.Collections.Generic;
using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Definici&#xF3;n de un habitante fijo de una zona: aparece al cargarla, camina de su mano y repite dos
/// conversaciones alternadas al estilo gen&#xE9;rico del juego (una de bienvenida y otra de presentaci&#xF3;n o de la
/// guerra). El di&#xE1;logo es un par de l&#xED;neas fijas: el motor no analiza el texto ni sabe qui&#xE9;n es quien.
/// </summary>
/// <param name="ZonaId">mapa de su hogar; el servidor lo busca y aborta el arranque si no es conocido.</param>
/// <param name="Forma">c&#xF3;mo se ve: la misma forma que usan los sustituibles de batalla.</param>
/// <param name="CadenciaMs">pausa m&#xE1;s corta entre dos pasos, en milisegundos.</param>
/// <param name="Ruta">celdas por las que camina y su orden, ya resuelta a posiciones; debe estar vac&#xED;a cuando hay paseo.</param>
/// <param name="Paseo">deambular gen&#xE9;rico; cuando est&#xE1; presente la ruta es ignorada (se describe vac&#xED;a).</param>
/// <param name="Dialogo">las dos conversaciones alternadas; sin ellas la criatura no habla y s&#xED; se mueve igual.</param>
public sealed record DefinicionNpc(
	string Id,
	string NombreClave,
	string ZonaId,
	FormaCriatura Forma,
	int CadenciaMs,
	IReadOnlyList<Posicion> Ruta,
	PaseoNpc Paseo = null,
	IReadOnlyList<LineaDialogoNpc> Dialogo = null);

/// <summary>Pasos de buscarse la vida por la isla en lugar de recorrer una ruta fija.</summary>
/// <param name="Radio">cuánto se aleja de su celda de creación, medido en pasos (metrica de Chebyshev).</param>
/// <param name="PausaMinMs">quieto mínimo entre un paso y el siguiente, en milisegundos.</param>
/// <param name="PausaMaxMs">quieto máximo; el motor sortea entre las dos con aleatoriedad.</param>
public sealed record PaseoNpc(int Radio, int PausaMinMs, int PausaMaxMs);

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Definici&#xF3;n listada de una c&#xE1;mara activa: lo que hace al recinto jugable, no el espacio f&#xED;sico.
/// El plano vive en un fichero de mapa transitorio separado que el servidor levanta como zona bajo el id de
/// la c&#xE1;mara; all&#xED; este registro escribe su jefe y sus cofres con la sem&#xE1;ntica de zona normal. La
/// entrada y la aparici&#xF3;n del jefe son celdas por separado porque pueden no coincidir: se entra por la
/// antesala y se espera dentro del mapa a que aparezca.
/// </summary>
/// <param name="Entrada">celda donde aparecen los que entran; debe caer sobre suelo del plano de la c&#xE1;mara.</param>
/// <param name="AparicionJefe">celda donde se crea el jefe al iniciarse el encuentro; debe caer sobre suelo.</param>
/// <param name="EncuentroId">p&#xE1;gina de la casa que da forma, ataques y pausas a este jefe; no se duplica aqu&#xED;.</param>
/// <param name="ZonaOrigen">zona de regreso y la que muestra el punto de entrada en su mapa del mundo.</param>
/// <param name="EntradaEnElMundo">celda de ZonaOrigen que al ser pisada despliega la recompensa de entrada.</param>
/// <param name="AforoMaximo">jugadores admitidos simult&#xE1;neamente; los que sobren esperan turno en la antesala aunque llamen al d&#xED;a.</param>
/// <param name="SegundosDeGracia">margen desde el &#xFA;ltimo jugador hasta el cierre definitivo de la c&#xE1;mara.</param>
/// <param name="ReglasBotin">las mismas variables, con los mismos nombres y l&#xED;mites, que las de cofres y enemigos.</param>
/// <param name="SelloId">&#xED;tem que marca la bater&#xED;a de jefes; si ya lo llevan, el bot&#xED;n de entrada no vuelve a salir.</param>
public sealed record DefinicionCamara(
	string Id,
	string NombreClave,
	MapaZona Mapa,
	Posicion Entrada,
	Posicion AparicionJefe,
	string Riesgo,
	string EncuentroId,
	string ZonaOrigen,
	Posicion EntradaEnElMundo,
	int AforoMaximo,
	int SegundosDeGracia,
	ReglasBotinCamara ReglasBotin,
	string SelloId = null);

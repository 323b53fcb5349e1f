using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Lee las c&#xE1;maras activas de su JSON: plano, conexiones con el mundo, aparici&#xF3;n del jefe y reglas de
/// acceso. El plano se valida al cargar como el de cualquier zona (anchura uniforme, caracteres declarados) y
/// adem&#xE1;s se comprueba que la entrada y la aparici&#xF3;n del jefe caen sobre suelo transitable: de lo
/// contrario el recinto queda algo que ni el cortafuegos ni el cierre por vac&#xED;o podr&#xED;an recuperar, y el
/// error muerde todav&#xED;a en el taller en lugar de en mitad de la partida.
/// </summary>
public static class CargadorCamaras
{
	public const int AforoPorOmision = 4;

	public static DefinicionCamara Cargar(string rutaFichero) => Cargar(rutaFichero, CatalogoPiezasVisuales.Vacio);

	/// <summary>
	/// Composici&#xF3;n y visual bajo las mismas reglas que el mundo: la c&#xE1;mara admite su plano repartido
	/// en piezas administradas, algo natural para un recinto de autor que interesa volver a ensamblar.
	/// </summary>
	public static DefinicionCamara Cargar(string rutaFichero, CatalogoPiezasVisuales catalogo)
	{
		ArgumentNullException.ThrowIfNull(catalogo);
		using var documento = JsonDocument.Parse(File.ReadAllText(rutaFichero));
		var raiz = documento.RootElement;
		var identificador = raiz.GetProperty("id").GetString()
			?? throw new InvalidDataException($"{rutaFichero}: falta 'id'.");
		var piso = raiz.GetProperty("piso").GetInt32();
		if (piso < -15 || piso > 15)
			throw new InvalidDataException($"{rutaFichero}: piso {piso} fuera de rango; debe estar entre -15 y 15.");
		// The cast cannot overflow because the floor has just been checked to lie between -15 and
		// 15.
		sbyte pisoBase = (sbyte)piso;
		var filas = MapaAutor.Expandir(raiz.GetProperty("mapa"));
		// com&#xFA;n a todo el que lea el plano: el autor dispone las piezas a su antojo y los muros salen envueltos
		if (raiz.TryGetProperty("visual", out var visual)) filas = ComposicionColisionZona.Componer(filas, visual, catalogo);
		var mapaSimple = new MapaZona(identificador, pisoBase, filas);
		// The visual compiler needs a map to compile against, so a map without visual is built
		// first from the already composed rows, then rebuilt with the compiled visual.
		var visualZona = raiz.TryGetProperty("visual", out visual)
			? CompiladorPlanoVisualZona.Compilar(visual, mapaSimple, catalogo)
			: PlanoVisualZona.Vacio;
		var mapa = new MapaZona(identificador, pisoBase, filas, visualZona);
		var entrada = LeerPosicion(raiz, "entrada", pisoBase, rutaFichero);
		var aparicion = LeerPosicion(raiz, "aparicionJefe", pisoBase, rutaFichero);
		// Both cells are checked against the final map, after any composition from "visual" has
		// changed the rows.
		if (!mapa.EsTransitable(entrada))
			throw new InvalidDataException($"{rutaFichero}: la entrada {entrada} no cae sobre suelo transitable.");
		if (!mapa.EsTransitable(aparicion))
			throw new InvalidDataException($"{rutaFichero}: el jefe aparece en {aparicion}, que no es transitable.");
		// Each loot field missing from "reglasBotin" falls back separately: floor 0, group minimum
		// 1, personal share 100.
		var botin = ReglasBotinCamara.PorDefecto;
		if (raiz.TryGetProperty("reglasBotin", out var bt))
			botin = new ReglasBotinCamara(
				bt.TryGetProperty("sueloRepeticion", out var sr) ? sr.GetInt32() : 0,
				bt.TryGetProperty("minimoParaGrupal", out var mg) ? mg.GetInt32() : 1,
				bt.TryGetProperty("porcentajePersonal", out var pp) ? pp.GetInt32() : 100);
		// If "sello" is present, it must carry "objetoId".
		return new DefinicionCamara(
			identificador,
			raiz.GetProperty("nombreClave").GetString() ?? "",
			mapa, entrada, aparicion,
			raiz.TryGetProperty("riesgo", out var rg) ? rg.GetString() ?? "disputada" : "disputada",
			raiz.GetProperty("encuentroId").GetString() ?? throw new InvalidDataException($"{rutaFichero}: falta 'encuentroId'."),
			raiz.GetProperty("zonaOrigen").GetString() ?? throw new InvalidDataException($"{rutaFichero}: falta 'zonaOrigen'."),
			LeerPosicion(raiz, "entradaEnElMundo", pisoBase, rutaFichero),
			raiz.TryGetProperty("aforoMaximo", out var af) ? af.GetInt32() : AforoPorOmision,
			raiz.TryGetProperty("segundosDeGracia", out var gr) ? gr.GetInt32() : 30,
			botin,
			raiz.TryGetProperty("sello", out var se) ? se.GetProperty("objetoId").GetString() : null);
	}

	private static Posicion LeerPosicion(JsonElement raiz, string propiedad, sbyte piso, string ruta)
	{
		if (!raiz.TryGetProperty(propiedad, out var p))
			throw new InvalidDataException($"{ruta}: falta '{propiedad}'.");
		// Every position takes the chamber's own floor, including the world entry; no floor is
		// read per position.
		return new Posicion(p.GetProperty("x").GetInt32(), p.GetProperty("y").GetInt32(), piso);
	}

	public static Dictionary<string, DefinicionCamara> CargarCarpeta(string carpeta, CatalogoPiezasVisuales catalogo = null)
	{
		var resultado = new Dictionary<string, DefinicionCamara>(StringComparer.Ordinal);
		// A missing folder yields an empty dictionary rather than an error.
		if (!Directory.Exists(carpeta)) return resultado;
		// The data root is the folder's parent; its "piezas" sibling is only consulted when no
		// catalog is passed.
		var raizDatos = Directory.GetParent(Path.GetFullPath(carpeta))!.FullName;
		var carpetaPiezas = Path.Combine(raizDatos, "piezas");
		catalogo ??= Directory.Exists(carpetaPiezas)
			? CatalogoPiezasVisuales.DesdeDirectorio(carpetaPiezas, Path.Combine(raizDatos, "identidad", "piezas_visuales.jsonl"))
			: CatalogoPiezasVisuales.Vacio;
		foreach (var ruta in Directory.EnumerateFiles(carpeta, "*.json"))
		{
			var definicion = Cargar(ruta, catalogo);
			// Ids are compared ordinally, so ids differing only in case count as different
			// chambers.
			if (!resultado.TryAdd(definicion.Id, definicion))
				throw new InvalidDataException($"Camara duplicada '{definicion.Id}' en {ruta}.");
		}
		return resultado;
	}

	public static string LocalizarCarpeta()
	{
		// Walks up from the base directory to the filesystem root; returns null when no
		// "data/camaras" is found.
		for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
		{
			var candidata = Path.Combine(d.FullName, "data", "camaras");
			if (Directory.Exists(candidata)) return candidata;
		}
		return null;
	}
}

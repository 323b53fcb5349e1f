using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelviVia.Cliente.Render;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;
using MelviVia.VisualGodot;

namespace MelviVia.Cliente.Visual;

/// <summary>Comprueba en el runtime exportado, no en el editor, que las capas
/// de tiles compartidas existen y respetan su contrato de pintado.</summary>
public sealed partial class SmokeTileMapHibrido : Node
{
	private const string PrefijoZona = "--tilemap-zona=";
	private const string PrefijoCaptura = "--tilemap-capture=";

	public override void _Ready() => EjecutarYSalir();

	/// <summary>
	/// Started from _Ready as async void, so any exception is caught here and turned into exit code
	/// 1 with the reason on stderr. The process always quits and never stays open after a failed
	/// check.
	/// </summary>
	private async void EjecutarYSalir()
	{
		try
		{
			await Comprobar();
		}
		catch (Exception ex)
		{
			GD.PrintErr("tilemap_shared_smoke=error " + ex.Message);
			GetTree().Quit(1);
			return;
		}

		// Exit code 0 is reached only when every check, including the optional zone and capture,
		// completed without throwing.
		GetTree().Quit(0);
	}

	private async Task Comprobar()
	{
		var cargador = new CargadorAtlasTileCliente();
		// Cargar returns null when the atlas breaks its contract, and Motivo then carries the
		// reason for the message.
		var atlas = cargador.Cargar()
			?? throw new InvalidDataException($"el atlas no paso su contrato: motivo={cargador.Motivo}");
		var manifiesto = atlas.Manifiesto;
		var capas = new CapasTileMapa(manifiesto, atlas.TileSet);
		AddChild(capas);
		// The TileSet cell must be square and equal to TilePx; for example, a TilePx of 32
		// requires a TileSize of (32, 32).
		Exigir(capas.Terreno.TileSet.TileSize == Vector2I.One * manifiesto.TilePx,
			"el TileSet no conserva la casilla del manifiesto");
		foreach (var capa in new[] { capas.Base, capas.Terreno, capas.Detalles, capas.Frente })
		{
			Exigir(!capa.CollisionEnabled, $"{capa.Name} activo colision");
			Exigir(!capa.NavigationEnabled, $"{capa.Name} activo navegacion");
		}
		// Negative z keeps Base, Terreno and Detalles under actors drawn at 0, and Frente above
		// them. Base must also stay under Terreno. Detalles is not ordered against Terreno here.
		Exigir(capas.Base.ZIndex < capas.Terreno.ZIndex && capas.Terreno.ZIndex < 0 &&
			capas.Detalles.ZIndex < 0 && capas.Frente.ZIndex > 0,
			"las capas perdieron su orden respecto a los actores");

		// Una celda por estrato, cada una en su propia coordenada.
		var clave = manifiesto.Entradas[0].Clave;
		var celdas = new List<CeldaTileProyectada>();
		var estratos = Enum.GetValues<EstratoTile>();
		// Stratum i goes to column 3 + i on row 4. The checks below assume Terreno, Detalles and
		// Frente land on columns 3, 4 and 5, so reordering EstratoTile moves them.
		for (var i = 0; i < estratos.Length; i++)
			celdas.Add(new CeldaTileProyectada(estratos[i], 3 + i, 4, clave));
		var chunk = new CoordenadaChunk(0, 0);
		capas.AplicarChunk(Proyeccion(chunk, celdas));
		// 0 is the only source the atlas TileSet provides, and Godot reports -1 for an empty cell.
		Exigir(capas.Terreno.GetCellSourceId(new Vector2I(3, 4)) == 0, "el terreno no recibio su celda");
		Exigir(capas.Detalles.GetCellSourceId(new Vector2I(4, 4)) == 0, "los detalles no recibieron su celda");
		Exigir(capas.Frente.GetCellSourceId(new Vector2I(5, 4)) == 0, "el frente no recibio su celda");
		Exigir(capas.ContieneChunk(chunk), "el chunk no quedo registrado");
		capas.QuitarChunk(chunk);
		Exigir(capas.Terreno.GetCellSourceId(new Vector2I(3, 4)) == -1, "quitar el chunk no borro su celda");
		Exigir(!capas.ContieneChunk(chunk), "el chunk sigue registrado tras quitarlo");
		// Prints key=value pairs on one line so the output of the exported runtime can be matched
		// by text.
		GD.Print($"tilemap_shared_smoke=ok layers={capas.GetChildren().OfType<TileMapLayer>().Count()} " +
			$"tile_px={manifiesto.TilePx} " +
			$"cells={celdas.Count} entradas={manifiesto.Entradas.Count} " +
			$"sha={manifiesto.ImagenSha256}");
		ComprobarCruceDeFrontera(manifiesto, atlas.TileSet, clave);
		await ComprobarZona(atlas);
	}

	/// <summary>Sincroniza chunks que entran, salen y se conservan: el que entra
	/// se pinta, el que sale se borra entero, un conservado sin cambios no se
	/// reescribe y un conservado editado se reaplica solo él.</summary>
	private void ComprobarCruceDeFrontera(ManifiestoAtlasTile manifiesto, TileSet tileSet, ClaveAtlasTile clave)
	{
		// Uses a fresh set of layers so the chunk from the first check does not affect these
		// counters.
		var capas = new CapasTileMapa(manifiesto, tileSet);
		AddChild(capas);
		// The fixed columns checked below (32, 64, 37) assume ChunkMapa.Lado is 32. Chunk 1 starts
		// at 32, chunk 2 at 64, and an extra column of 5 in chunk 1 lands on 37.
		ProyeccionTileChunk Columna(int x, int columnaExtra = -1)
		{
			// Cada chunk lleva una celda en su primera columna y, si se pide,
			// otra desplazada dentro del mismo chunk.
			var celdas = new List<CeldaTileProyectada>
			{
				new(EstratoTile.Terreno, x * ChunkMapa.Lado, 0, clave)
			};
			if (columnaExtra >= 0)
				celdas.Add(new(EstratoTile.Terreno, x * ChunkMapa.Lado + columnaExtra, 0, clave));
			return Proyeccion(new CoordenadaChunk(x, 0), celdas);
		}

		// Primera sincronizacion: entran los chunks 0 y 1.
		var inicial = new Dictionary<CoordenadaChunk, ProyeccionTileChunk>
		{
			[new CoordenadaChunk(0, 0)] = Columna(0),
			[new CoordenadaChunk(1, 0)] = Columna(1)
		};
		capas.Sincronizar(inicial);
		// The Ultima* counters describe only the latest Sincronizar call, while CeldasEscritas
		// keeps growing across calls.
		Exigir(capas.ChunksAgregadosUltimaSincronizacion == 2 && capas.ChunksQuitadosUltimaSincronizacion == 0 && capas.ChunksConservadosUltimaSincronizacion == 0, "la primera sincronizacion no agrego los dos chunks");
		var celdasTrasPrimera = capas.CeldasEscritas;
		// The signature of the kept chunk is taken now, to prove that unchanged content yields the
		// same signature after the next sync.
		var firmaConservado = capas.FirmaChunk(new CoordenadaChunk(1, 0));

		// Avanza la serie: entra el chunk 2 y sale el 0. El conservado 1 no se toca.
		var avance = new Dictionary<CoordenadaChunk, ProyeccionTileChunk>
		{
			[new CoordenadaChunk(1, 0)] = Columna(1),
			[new CoordenadaChunk(2, 0)] = Columna(2)
		};
		capas.Sincronizar(avance);
		Exigir(capas.ChunksAgregadosUltimaSincronizacion == 1, $"agregados={capas.ChunksAgregadosUltimaSincronizacion} y debia ser 1");
		Exigir(capas.ChunksQuitadosUltimaSincronizacion == 1, $"quitados={capas.ChunksQuitadosUltimaSincronizacion} y debia ser 1");
		Exigir(capas.ChunksConservadosUltimaSincronizacion == 1, $"conservados={capas.ChunksConservadosUltimaSincronizacion} y debia ser 1");
		Exigir(!capas.ContieneChunk(new CoordenadaChunk(0, 0)), "el chunk (0,0) sigue puesto tras salir de la vista");
		Exigir(capas.ContieneChunk(new CoordenadaChunk(1, 0)), "el chunk (1,0) conservado desaparecio");
		Exigir(capas.ContieneChunk(new CoordenadaChunk(2, 0)), "el chunk (2,0) no entro");
		Exigir(capas.Terreno.GetCellSourceId(new Vector2I(0, 0)) == -1, "la celda del chunk que salio sigue encendida");
		Exigir(capas.Terreno.GetCellSourceId(new Vector2I(32, 0)) == 0, "la celda del chunk conservado se perdio");
		Exigir(capas.Terreno.GetCellSourceId(new Vector2I(64, 0)) == 0, "la celda del chunk nuevo no se puso");
		// El conservado no se reescribe: solo se escribe la celda del chunk nuevo.
		Exigir(capas.ChunksReaplicadosUltimaSincronizacion == 0, $"se reaplicaron {capas.ChunksReaplicadosUltimaSincronizacion} conservados identicos y no debia reaplicarse ninguno");
		// Exactly one more write, the single cell of chunk 2. Clearing chunk 0 and keeping chunk 1
		// must not add to CeldasEscritas.
		Exigir(capas.CeldasEscritas == celdasTrasPrimera + 1, $"se escribieron {capas.CeldasEscritas - celdasTrasPrimera} celdas y solo debia escribirse la del chunk nuevo");
		Exigir(string.Equals(firmaConservado, capas.FirmaChunk(new CoordenadaChunk(1, 0)), StringComparison.Ordinal), "la firma del conservado cambio sin cambiar su contenido");

		// Editar dentro del conservado y volver a sincronizar lo reaplica solo a el,
		// sin agregar ni quitar chunks.
		var celdasTrasAvance = capas.CeldasEscritas;
		var editado = new Dictionary<CoordenadaChunk, ProyeccionTileChunk>
		{
			[new CoordenadaChunk(1, 0)] = Columna(1, 5),
			[new CoordenadaChunk(2, 0)] = Columna(2)
		};
		capas.Sincronizar(editado);
		Exigir(capas.ChunksAgregadosUltimaSincronizacion == 0 && capas.ChunksQuitadosUltimaSincronizacion == 0 && capas.ChunksConservadosUltimaSincronizacion == 2, "editar dentro de un chunk no puede mover ningun chunk");
		Exigir(capas.ChunksReaplicadosUltimaSincronizacion == 1, $"se reaplicaron {capas.ChunksReaplicadosUltimaSincronizacion} y el conservado sucio debia reaplicarse solo el");
		// Plus two because the edited chunk 1 now holds two cells (columns 32 and 37), and all of
		// them are rewritten.
		Exigir(capas.CeldasEscritas == celdasTrasAvance + 2, "reaplicar el conservado sucio no reescribio exactamente sus dos celdas");
		Exigir(capas.Terreno.GetCellSourceId(new Vector2I(37, 0)) == 0, "la celda nueva del conservado sucio no aparecio");
		Exigir(capas.Terreno.GetCellSourceId(new Vector2I(64, 0)) == 0, "reaplicar un chunk borro celdas de su vecino");
		// Going back to the unedited content also counts as a reapplication, and it must clear
		// column 37 while keeping 32.
		capas.Sincronizar(avance);
		Exigir(capas.ChunksReaplicadosUltimaSincronizacion == 1 && capas.Terreno.GetCellSourceId(new Vector2I(37, 0)) == -1
			&& capas.Terreno.GetCellSourceId(new Vector2I(32, 0)) == 0,
			"deshacer la edicion no dejo el chunk como estaba");
		// RemoveChild takes the layers out of the tree at once. QueueFree only frees them at the
		// end of the frame.
		RemoveChild(capas);
		capas.QueueFree();
		GD.Print("tilemap_chunks=ok added=1 removed=1 kept=1");
	}

	/// <summary>Si llega una zona por argumento, resume su paridad de tiles y,
	/// si ademas se pide, guarda una captura de sus capas.</summary>
	private async Task ComprobarZona(AtlasTileCliente atlas)
	{
		// Only user arguments are searched, and the first match wins. Without the argument the
		// zone check is skipped.
		var argZona = OS.GetCmdlineUserArgs().FirstOrDefault(valor => valor.StartsWith(PrefijoZona, StringComparison.Ordinal));
		if (argZona is null) return;
		var ruta = argZona[PrefijoZona.Length..];
		if (!Path.IsPathFullyQualified(ruta))
			throw new InvalidDataException("la zona del smoke exige ruta absoluta y llego «" + ruta + "»");
		// La paridad se calcula sobre el MapaZona ya compuesto (colisión + visual),
		// con las mismas celdas que el runtime llega a escribir.
		var mapa = CargarZona(ruta, atlas.Catalogo);
		var paridad = ParidadTileHibrido.Resumir(mapa, atlas.Catalogo, atlas.Manifiesto);
		// A parity with no cells would hash to an empty summary that matches any other empty one.
		Exigir(paridad.Celdas > 0, "la paridad del cliente salio sin celdas: compararia dos vacios");
		GD.Print($"tilemap_parity_cliente={paridad.Sha256} cells={paridad.Celdas} " +
			$"chunks={paridad.Chunks}");

		// La captura usa las proyecciones de los chunks cargados de la zona.
		var argCaptura = OS.GetCmdlineUserArgs().FirstOrDefault(valor => valor.StartsWith(PrefijoCaptura, StringComparison.Ordinal));
		// A capture is made only alongside a zone, since the loaded map supplies the chunks.
		if (argCaptura is null) return;
		var proyecciones = mapa.CoordenadasChunksCargados
			.Select(chunk => ProyectorTileHibrido.Proyectar(mapa.Visual, atlas.Catalogo, atlas.Manifiesto, chunk))
			.ToArray();
		var captura = await CapturaCapasTileMapa.Guardar(this, atlas.Manifiesto, atlas.TileSet, proyecciones, argCaptura[PrefijoCaptura.Length..]);
		GD.Print($"tilemap_capture_cliente=ok pixels={CapturaCapasTileMapa.Pixeles} " +
			$"size={captura.Ancho}x{captura.Alto} cells={captura.Celdas} " +
			$"chunks={captura.Chunks}");
	}

	/// <summary>Carga una zona con la misma lectura que el composite y deja que
	/// `MapaZona` aplique el visual sobre una colisión ya conservada.</summary>
	private static MapaZona CargarZona(string ruta, CatalogoPiezasVisuales catalogo)
	{
		// Strict parsing: no trailing commas, no comments and at most 32 nesting levels, so
		// malformed zones throw instead of loading.
		using var documento = JsonDocument.Parse(File.ReadAllText(ruta), new JsonDocumentOptions
		{
			AllowTrailingCommas = false,
			CommentHandling = JsonCommentHandling.Disallow,
			MaxDepth = 32
		});
		var raiz = documento.RootElement;
		var id = raiz.GetProperty("id").GetString() ?? throw new InvalidDataException("la zona «" + ruta + "» no declara id");
		// The checked cast throws OverflowException for any piso outside -128..127 instead of
		// wrapping.
		var piso = checked((sbyte)raiz.GetProperty("piso").GetInt32());
		var superficie = MapaAutor.Expandir(raiz.GetProperty("mapa"));
		// Without a visual block the zone keeps only its expanded collision surface.
		if (!raiz.TryGetProperty("visual", out var visualJson))
			return new MapaZona(id, piso, superficie);
		var compuesto = ComposicionColisionZona.Componer(superficie, visualJson, catalogo);
		// The intermediate map without a visual is what CompiladorPlanoVisualZona compiles
		// against. The result is then attached to a map with the same composed collision.
		var segmento = new MapaZona(id, piso, compuesto);
		return new MapaZona(id, piso, compuesto, CompiladorPlanoVisualZona.Compilar(visualJson, segmento, catalogo));
	}

	/// Proyección de un chunk con sus celdas y los conjuntos auxiliares vacíos.
	private static ProyeccionTileChunk Proyeccion(CoordenadaChunk chunk, IReadOnlyList<CeldaTileProyectada> celdas)
		=> new(chunk, celdas, new HashSet<(int, int)>(), new HashSet<int>(), new HashSet<int>());

	/// <summary>
	/// Throws rather than returning, so the first broken rule ends the run through EjecutarYSalir
	/// with its message.
	/// </summary>
	private static void Exigir(bool condicion, string porque)
	{
		if (!condicion) throw new InvalidOperationException(porque);
	}
}

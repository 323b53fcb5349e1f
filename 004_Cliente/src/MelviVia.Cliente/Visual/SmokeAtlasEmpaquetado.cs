using System;
using System.Text.Json;
using System.Globalization;
using Godot;
using MelviVia.Cliente.Render;
namespace MelviVia.Cliente.Visual;

/// <summary>Levanta el cliente real empaquetado y pide uno de sus temas de
/// personaje exactamente como lo haría el composite. Es un verificador de
/// frontera: si el archivo exportado no conserva bytes, caja y atlas, este
/// proceso falla antes de que `composite.exe` produzca una captura sana.</summary>
public partial class SmokeAtlasEmpaquetado : Node
{
	private const string DescriptorRaiz = "res://Arte/personaje.json";

	public override void _Ready()
	{
		try
		{
			var args = OS.GetCmdlineUserArgs();
			// Arguments are, in order, asset, variant, x, y, width and height. Any other count
			// aborts before the package is read.
			if (args.Length != 6) throw new ArgumentException("el smoke atlas requiere asset, variante, x, y, ancho y alto");
			var asset = args[0];
			var variante = Parsear(args[1], "variante");
			var x = Parsear(args[2], "x"); var y = Parsear(args[3], "y");
			var ancho = Parsear(args[4], "ancho"); var alto = Parsear(args[5], "alto");
			if (ancho <= 0 || alto <= 0) throw new ArgumentOutOfRangeException("argumentos", "ancho y alto deben ser positivos");
			if (!Godot.FileAccess.FileExists(DescriptorRaiz))
				throw new InvalidOperationException("descriptor top-level ausente del PCK: " + DescriptorRaiz);
			var expected = Godot.FileAccess.GetFileAsString(DescriptorRaiz);
			if (string.IsNullOrWhiteSpace(expected))
				throw new InvalidOperationException("descriptor top-level vacio dentro del PCK: " + DescriptorRaiz);
			GD.Print("atlas_package_top_level_descriptor=ok path=" + DescriptorRaiz);
			var stamp = new BancoDeStamps().De(asset, variante) ?? throw new InvalidOperationException("asset ausente: " + asset);
			var esperada = new Rect2(x, y, ancho, alto);
			// Exact comparison, so a box off by one pixel in any field fails.
			if (stamp.Region != esperada) throw new InvalidOperationException($"region empaquetada {stamp.Region}, esperada {esperada}");
			GD.Print($"atlas_package_smoke=ok asset={asset} variant={variante} region={esperada}");
			ComprobarAtlasDeCasillas();
			// Exit code 0 only when both the stamp check and the tile atlas check pass. Any
			// exception exits with 1.
			GetTree().Quit(0);
		}
		catch (Exception ex)
		{
			GD.PushError("atlas_package_smoke=error " + ex.GetType().Name + ": " + ex.Message);
			GetTree().Quit(1);
		}
	}

	/// El atlas de casillas viaja el mismo PCK que el cliente. Reverificar los
	/// bytes firmados dentro del ejecutable de exportación convierte un paquete
	/// incompleto en bloqueo de CI, antes de que una captura logre esconder el
	/// problema con terreno de respaldo.
	private static void ComprobarAtlasDeCasillas()
	{
		const string descriptor = "res://Arte/mapa/tilemap/atlas_tiles.json";
		const string imagen = "res://Arte/mapa/tilemap/atlas_tiles.png";
		var json = Godot.FileAccess.GetFileAsString(descriptor);
		var png = Godot.FileAccess.GetFileAsBytes(imagen);
		if (png.Length == 0)
			throw new InvalidOperationException("los bytes originales del atlas de casillas no viajaron en el PCK: " + imagen);
		var cargador = new CargadorAtlasTileCliente();
		var atlas = cargador.Cargar()
			?? throw new InvalidOperationException($"el atlas de casillas no paso su contrato dentro del PCK: " +
				$"motivo={cargador.Motivo}");
		// Ordinal comparison: the catalog's hash must match the one recorded in the manifest
		// character for character, with no case folding.
		if (!StringComparer.Ordinal.Equals(atlas.Catalogo.HuellaSha256, atlas.Manifiesto.CatalogoSha256))
			throw new InvalidOperationException("el catalogo del PCK no es el que firmo el atlas");

		var alterado = (byte[])png.Clone();
		// Flip the lowest bit of the last byte in a copy, so the packaged bytes stay intact for
		// the report below. The empty check above keeps the index valid.
		alterado[^1] ^= 1;
		try
		{
			ContratoAtlasTileCliente.Validar(json, alterado, "atlas_tiles.png");
			// This exception is not a FalloAtlasTileCliente, so the filtered handler lets it
			// through and the run fails. A rejection for any reason other than a different hash
			// also escapes and fails it.
			throw new InvalidOperationException("el contrato acepto un atlas con un byte cambiado");
		}
		catch (FalloAtlasTileCliente fallo) when (fallo.Motivo == MotivoFallbackAtlas.HuellaDistinta)
		{
			// El rechazo por huella distinta es el resultado esperado.
		}
		GD.Print($"atlas_tiles_pck=ok bytes={png.Length} sha={atlas.Manifiesto.ImagenSha256} " +
			$"entradas={atlas.Manifiesto.Entradas.Count} " +
			$"tile_px={atlas.Manifiesto.TilePx} " +
			$"catalogo={atlas.Catalogo.HuellaSha256} " +
			$"piezas={atlas.Catalogo.Piezas.Count} avisos={cargador.AvisosEmitidos}");
	}

	private static int Parsear(string valor, string nombre)
	{
		// Invariant culture with integer style: "-4" parses, while "4.0" and "1,5" are rejected.
		if (!int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var resultado))
			throw new ArgumentException(nombre + " invalido: " + valor);
		return resultado;
	}
}

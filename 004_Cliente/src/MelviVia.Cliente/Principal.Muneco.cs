using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Reglas;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente;

public partial class Principal : Control
{
	internal EnrutadorEntrada<InputEvent> _rutasEntrada => _rutasCreadas ??= DeclararRutasEntrada();

	/// <summary>El muñeco con su equipo. Devuelve el final del panel.</summary>
	private float DibujarMuneco(Rect2 disponible, ulong ahoraMs)
	{
		var fuente = ThemeDB.FallbackFont;
		var medida = PanelEquipo.Calcular(disponible, 1F);
		Panel(medida.Marco);
		foreach (var hueco in medida.Huecos)
		{
			PiezaEquipada puesta = null;
			if (hueco.Ranura is { } r)
			{
				_conexion.Equipado.TryGetValue(r, out puesta);
			}
			RanuraCaja(hueco.Caja, puesta != null, !hueco.Existe);
			// Una ranura que no existe se ve claro que no se arma; sin esto
			// el muñeco no dice si el marco es para una pieza que todavía no
			// se tiene o para una que no se puede llegar a tener nunca.
			if (hueco.Existe && puesta == null && !_arrastre.EsArrastreDeVerdad)
			{
				_lienzo.DrawRect(hueco.Caja, new Color(0.45f, 0.38f, 0.24f), false);
			}
			if (puesta == null)
			{
				SiluetaRanura.Dibujar(
					_lienzo, hueco.Caja, hueco.Que,
					hueco.Existe
						? new Color(0.52f, 0.56f, 0.64f, 0.30f)
						: new Color(0.40f, 0.42f, 0.48f, 0.13f));
			}
			if (puesta != null)
			{
				DibujarIcono(
					hueco.Caja,
					puesta.ObjetoId,
					Etiqueta(puesta.ObjetoId, puesta.Mejora),
					new Color(0.85f, 0.9f, 0.7f),
					puesta.DurabilidadMaxima > 0 && puesta.Durabilidad <= 0,
					equipado: true);
				if (puesta.DurabilidadMaxima > 0)
				{
					// The durability strip spans the slot width times the remaining fraction.
					// Below 25% it turns red: 20/100 fills a fifth and is red.
					float tanto = Math.Clamp(
						(float)puesta.Durabilidad / puesta.DurabilidadMaxima, 0F, 1F);
					var rotura = new Rect2(
						hueco.Caja.Position.X + 3F, hueco.Caja.End.Y - 5F,
						(hueco.Caja.Size.X - 6F) * tanto, 2F);
					_lienzo.DrawRect(
						rotura,
						tanto < 0.25F ? new Color(0.9f, 0.4f, 0.32f)
							: new Color(0.55f, 0.72f, 0.45f));
				}
			}
			if (hueco.Ranura is { } rr)
			{
				_zonasMuneco.Add((hueco.Caja, rr));
				if (_arrastre.EsArrastreDeVerdad)
				{
					bool encima = hueco.Caja.HasPoint(_arrastre.Donde);
					if (_arrastreDesde == rr)
					{
						// El hueco del que se la agarró no se lee como un destino:
						// es donde estaba, y así marca de dónde salió sola, no a
						// dónde iba.
						_lienzo.DrawRect(
							hueco.Caja.Grow(1F),
							new Color(0.6F, 0.64F, 0.72F, encima ? 0.75F : 0.3F), false, 2F);
					}
					else
					{
						// The drop check uses the player's level. The outline is at full alpha
						// only while the cursor is over the slot.
						bool admitiria = _arrastre.PuedeSoltar(rr, _conexion.Nivel)
							== MotivoEquipo.Permitido;
						_lienzo.DrawRect(
							hueco.Caja.Grow(1F),
							admitiria
								? new Color(0.55F, 0.85F, 0.5F, encima ? 1F : 0.55F)
								: new Color(0.88F, 0.35F, 0.3F, encima ? 1F : 0.55F), false, 2F);
					}
				}
			}
			else
			{
				// Slots with no Ranura still take a click, which goes to MarcarHuecoReservado.
				_zonasMarco.Add((hueco.Caja, MarcarHuecoReservado));
			}
		}
		string resumen = Resumen(_conexion.AtributosDelEquipo);
		if (_avisoEquipo is { } aviso && ahoraMs - aviso.Item2 < AvisoEquipoMs)
		{
			// Alpha is min(1, remaining × 3), so the notice stays opaque for the first two thirds
			// and fades in the last third.
			float tanto = 1F - (ahoraMs - aviso.Item2) / (float)AvisoEquipoMs;
			_lienzo.DrawString(
				fuente,
				medida.Totales.Position + new Vector2(0F, 12F),
				aviso.Item1, HorizontalAlignment.Center, medida.Totales.Size.X,
				CuerpoQueCabe(fuente, aviso.Item1, medida.Totales.Size.X, 13, 9), new Color(0.94F, 0.62F, 0.48F, Math.Min(1F, tanto * 3F)), TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
		}
		else
		{
			string linea = resumen.Length > 0
				? resumen
				: Tr("equipo.titulo.sin_equipo");
			_lienzo.DrawString(
				fuente,
				medida.Totales.Position + new Vector2(0F, 12F),
				linea, HorizontalAlignment.Center, medida.Totales.Size.X,
				CuerpoQueCabe(fuente, linea, medida.Totales.Size.X, 13, 9), resumen.Length > 0
					? new Color(0.82f, 0.86f, 0.68f)
					: new Color(0.42f, 0.45f, 0.5f), TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
		}
		// The 10 px added here is the gap before whatever the caller draws next.
		return medida.Marco.End.Y + 10F;
	}

	/// <summary>
	/// La misma ficha de equipo que la de ordenador, en la proporción que su
	/// recurso define.
	/// </summary>
	private float DibujarMunecoTactil(Rect2 disponible)
	{
		var marco = DisposicionTactil.MedirMarcoEquipo(
			new CajaTactil(
				disponible.Position.X, disponible.Position.Y,
				disponible.Size.X, disponible.Size.Y));
		var caja = new Rect2(marco.X, marco.Y, marco.Ancho, marco.Alto);
		// The textures are loaded once and kept. A failed load throws instead of drawing without
		// them.
		if (_panelEquipoTactil == null)
		{
			_panelEquipoTactil = GD.Load<Texture2D>("res://Arte/interfaz/panel_equipo_referencia.png")
				?? throw new InvalidOperationException(
					"No se pudo cargar el panel de equipo táctil autorizado.");
		}
		if (_parchesEquipoOcupadoTactil == null)
		{
			_parchesEquipoOcupadoTactil = GD.Load<Texture2D>("res://Arte/interfaz/panel_equipo_parches_ocupados.png")
				?? throw new InvalidOperationException(
					"No se pudo cargar la restauración del equipo táctil.");
		}
		_lienzo.DrawTextureRect(_panelEquipoTactil, caja, false);
		var plano = DisposicionTactil.MedirEquipo(
			new CajaTactil(caja.Position.X, caja.Position.Y, caja.Size.X, caja.Size.Y));
		for (int i = 0; i < plano.Huecos.Count; i++)
		{
			var hueco = plano.Huecos[i];
			var marcoHueco = new Rect2(
				hueco.Caja.X, hueco.Caja.Y, hueco.Caja.Ancho, hueco.Caja.Alto);
			if (hueco.Ranura is not { } ranura)
			{
				_zonasMarco.Add((marcoHueco, MarcarHuecoReservado));
				continue;
			}
			_zonasMuneco.Add((marcoHueco, ranura));
			_conexion.Equipado.TryGetValue(ranura, out var puesta);
			if (puesta != null)
			{
				// Cavidad grabada, ligeramente mayor y más clara que el balde.
				// El contraste de valor distingue colocado sin letras ni un disco
				// interior que compita con la familia visual.
				TemaOrnamentado.DibujarCavidadEquipo(
					_lienzo, _parchesEquipoOcupadoTactil, i, marcoHueco);
				// The icon takes 72% of the slot's shorter side and is centred.
				float lado = MathF.Min(marcoHueco.Size.X, marcoHueco.Size.Y) * 0.72F;
				var cuadro = new Rect2(
					marcoHueco.GetCenter() - Vector2.One * lado / 2F,
					Vector2.One * lado);
				DibujarIcono(
					cuadro,
					puesta.ObjetoId,
					Etiqueta(puesta.ObjetoId, puesta.Mejora),
					new Color(0.85f, 0.9f, 0.7f),
					puesta.DurabilidadMaxima > 0 && puesta.Durabilidad <= 0,
					equipado: true);
				if (puesta.DurabilidadMaxima > 0)
				{
					float tanto = Math.Clamp(
						(float)puesta.Durabilidad / puesta.DurabilidadMaxima, 0F, 1F);
					var rotura = new Rect2(
						marcoHueco.Position.X + 8F, marcoHueco.End.Y - 9F,
						(marcoHueco.Size.X - 16F) * tanto, 3F);
					_lienzo.DrawRect(
						rotura,
						tanto < 0.25F ? new Color(0.9f, 0.4f, 0.32f)
							: new Color(0.55f, 0.72f, 0.45f));
				}
			}
			// Destino durante un agarre: color y grosor bastan; el texto no cabe en
			// las ranuras pequeñas del retrato y el estado ya está codificado.
			if (_arrastre.EsArrastreDeVerdad)
			{
				bool encima = marcoHueco.HasPoint(_arrastre.Donde);
				if (_arrastreDesde == ranura)
				{
					_lienzo.DrawRect(
						marcoHueco.Grow(1F),
						new Color(0.6F, 0.64F, 0.72F, encima ? 0.75F : 0.3F),
						false, 2F);
				}
				else
				{
					bool admitira = _arrastre.PuedeSoltar(ranura, _conexion.Nivel)
						== MotivoEquipo.Permitido;
					_lienzo.DrawRect(
						marcoHueco.Grow(1F),
						admitira
							? new Color(0.55F, 0.85F, 0.5F, encima ? 1F : 0.55F)
							: new Color(0.88F, 0.35F, 0.3F, encima ? 1F : 0.55F),
						false, 2F);
				}
			}
		}
		return caja.End.Y + 10F;
	}

	private void RanuraCaja(Rect2 r, bool ocupada, bool apagada = false)
	{
		_lienzo.DrawRect(r,
			apagada ? new Color(0.05f, 0.055f, 0.065f)
				: new Color(0.09f, 0.1f, 0.13f), true);
		// Borde incisión: oscuro arriba-izquierda, claro abajo-derecha,
		// sensación de hueco excavado en lugar de cuadrado flotando.
		if (!apagada)
		{
			_lienzo.DrawLine(r.Position, r.Position + new Vector2(r.Size.X, 0), new Color(0, 0, 0, 0.55f), 1f);
			_lienzo.DrawLine(r.Position, r.Position + new Vector2(0, r.Size.Y), new Color(0, 0, 0, 0.55f), 1f);
			_lienzo.DrawLine(new Vector2(r.Position.X, r.End.Y - 1), r.End - Vector2.One, new Color(0.45f, 0.42f, 0.36f, 0.30f), 1f);
			_lienzo.DrawLine(new Vector2(r.End.X - 1, r.Position.Y), r.End - Vector2.One, new Color(0.45f, 0.42f, 0.36f, 0.30f), 1f);
		}
		_lienzo.DrawRect(r, apagada ? new Color(0.14f, 0.15f, 0.18f)
			: ocupada ? new Color(0.58f, 0.48f, 0.26f) : new Color(0.24f, 0.26f, 0.31f),
			false);
	}

	private void Barra(Rect2 r, float fraccion, Color color, string texto)
	{
		_lienzo.DrawRect(r, new Color(0.04f, 0.045f, 0.055f), true);
		_lienzo.DrawRect(
			new Rect2(r.Position, new Vector2(r.Size.X * Math.Clamp(fraccion, 0f, 1f), r.Size.Y)),
			color, true);
		_lienzo.DrawRect(r, new Color(0.3f, 0.32f, 0.38f), false);
		_lienzo.DrawString(ThemeDB.FallbackFont,
			new Vector2(r.End.X + 8, r.Position.Y + r.Size.Y - 1),
			texto, HorizontalAlignment.Left, -1, 12, new Color(0.7f, 0.74f, 0.8f));
	}

	/// <summary>El marco común de los paneles del HUD: un papiro con dos filetes
	/// y los cuatro puntos del rincón.</summary>
	private void Panel(Rect2 r)
	{
		_lienzo.DrawRect(r, new Color(0.055f, 0.060f, 0.075f, 0.97f), true);
		// El marco de la pantalla de las cuentas, por dentro y por el
		// lomo. El filete más claro arriba-izquierda es el lomo en blanco.
		_lienzo.DrawRect(
			new Rect2(r.Position + Vector2.One, r.Size - Vector2.One * 2F),
			new Color(0.16f, 0.170f, 0.210f), false);
		_lienzo.DrawRect(
			new Rect2(
				r.Position + Vector2.One * 3F,
				r.Size - Vector2.One * 6F),
			new Color(0.44f, 0.370f, 0.20f, 0.55f),
			false);
		_lienzo.DrawRect(r, new Color(0.32f, 0.340f, 0.40f), false);
		// Remaches en las cuatro esquinas.
		foreach (var c in new[]
		{
			r.Position + new Vector2(2F, 2F),
			new Vector2(r.End.X - 5F, r.Position.Y + 2F),
			new Vector2(r.Position.X + 2F, r.End.Y - 5F),
			r.End - new Vector2(5F, 5F),
		})
		{
			_lienzo.DrawRect(
				new Rect2(c, new Vector2(3F, 3F)),
				new Color(0.55f, 0.48f, 0.30f, 1F), true);
		}
	}

	/// <summary>El dibujo es de cada parte del mapa, no de cada cliente; aquí
	/// sólo se pasa el id y el color.</summary>
	private void DibujarIcono(Rect2 caja, string objetoId, string etiqueta, Color color,
		bool rota, bool enSuelo = false, bool equipado = false)
	{
		_pincel.DibujarIcono(caja, objetoId, etiqueta, color, rota, enSuelo, equipado);
	}

	private int IndiceBarraEn(Vector2 punto)
	{
		var barras = DisposicionMarea().Barras;
		for (int i = 0; i < barras.Count; i++)
		{
			if (barras[i].HasPoint(punto))
			{
				return i;
			}
		}
		return -1;
	}

	private void ActualizarEstadoHotbar(InputEvent evento)
	{
		if (!HudDeMaqueta)
		{
			// Outside the mock HUD, hover and press are cleared once. A redraw happens only if
			// something was set, not on every event.
			if (_hotbarHover == -1 && _hotbarPulsada == -1 && _mochilaHover == -1)
			{
				return;
			}
			_hotbarHover = -1;
			_hotbarPulsada = -1;
			_mochilaHover = -1;
			Redibujar();
			return;
		}

		if (evento is InputEventMouseMotion motion)
		{
			CambiarIndiceHotbar(ref _hotbarHover, IndiceHotbarEn(motion.Position));
			CambiarIndiceHotbar(ref _barraHover, IndiceBarraEn(motion.Position));
			CambiarIndiceHotbar(ref _mochilaHover, IndiceMochilaEn(motion.Position));
		}
		else if (evento is InputEventMouseButton boton)
		{
			if (boton.Pressed && boton.ButtonIndex == MouseButton.Left)
			{
				CambiarIndiceHotbar(ref _hotbarPulsada, IndiceHotbarEn(boton.Position));
			}
			else if (!boton.Pressed && boton.ButtonIndex == MouseButton.Left)
			{
				CambiarIndiceHotbar(ref _hotbarPulsada, -1);
			}
		}
	}

	/// <summary>Qué da el objeto, en una línea.</summary>
	private string ResumenObjeto(LineaInventario linea)
	{
		// Unlike Resumen, any non-zero stat is listed here, negative values included.
		var a = linea.Estadisticas;
		var partes = new List<string>();
		if (a.Dano != 0) partes.Add($"{Tr("panel_estado.dano")} {a.Dano}");
		if (a.Armadura != 0) partes.Add($"{Tr("panel_estado.armadura")} {a.Armadura}");
		if (a.Vida != 0) partes.Add($"{Tr("panel_estado.vida_equipo")} {a.Vida}");
		if (a.Recurso != 0) partes.Add($"{Tr("panel_estado.recurso_equipo")} {a.Recurso}");
		return string.Join(" · ", partes);
	}

	private int IndiceMochilaEn(Vector2 punto)
	{
		foreach (var (caja, i) in _zonasCasillasMochila)
		{
			if (caja.HasPoint(punto)) return i;
		}
		return -1;
	}

	private int IndiceHotbarEn(Vector2 punto)
	{
		for (int i = 0; i < _zonasHotbar.Count; i++)
		{
			if (_zonasHotbar[i].HasPoint(punto)) return i;
		}
		return -1;
	}

	private void CambiarIndiceHotbar(ref int actual, int siguiente)
	{
		// Redraws only when the index actually changes.
		if (actual == siguiente)
		{
			return;
		}
		actual = siguiente;
		Redibujar();
	}

	/// <summary>
	/// Ejecuta la acción del marco que hay bajo el punto, si lo hay, y
	/// vuelve a dibujar.
	/// </summary>
	private bool TocarMarco(Vector2 punto)
	{
		foreach (var (zona, accion) in _zonasMarco)
		{
			// The first zone containing the point wins. Returning true tells the caller the touch
			// was used.
			if (zona.HasPoint(punto))
			{
				accion();
				Redibujar();
				return true;
			}
		}
		return false;
	}

	private Vector2 PosicionMinimapa()
	{
		return new Vector2(_conexion.MiPosicion.X, _conexion.MiPosicion.Y);
	}

	private IReadOnlyList<Vector2> ObjetivosEnMinimapa()
	{
		var fotograma = _minimapaFotograma;
		if (fotograma.Textura == null)
		{
			return Array.Empty<Vector2>();
		}
		return ObjetivosEn(fotograma.Zona, fotograma.Piso);
	}

	/// <summary>Las casillas de los NPC a los que llevan los siguientes pasos de
	/// los encargos, en esta zona y piso. Vacío si no hay encargos.</summary>
	private IReadOnlyList<Vector2> ObjetivosEn(string zona, sbyte piso)
	{
		if (_conexion.Misiones.Count == 0)
		{
			return Array.Empty<Vector2>();
		}
		return ComposicionMarcasEncargo.SiguientesPasos(RenderEncargosAlbor.Componer(_conexion.Misiones, _conexion.MisionesAceptables), id =>
				NpcsEmpaquetados.DeId(id)?.Casa)
			.Where(p => p.Zona == zona && p.Piso == piso)
			.Select(p => new Vector2(p.X, p.Y))
			.ToArray();
	}

	/// <summary>El camino de guía entre el personaje y la casilla objetivo más
	/// cercana de la zona a la vista. Vacío si no hay objetivo o el mapa cargado
	/// no es el de esa zona. Va guardado y se recorta mientras se siga la ruta.</summary>
	private IReadOnlyList<Vector2> CaminoGuia(string zona, sbyte piso, Posicion yo)
	{
		var objetivos = ObjetivosEn(zona, piso);
		if (objetivos.Count == 0 || _conexion.Mapa is not { } mapa
			|| mapa.Id != zona)
		{
			// Emptying the cache makes the Count > 0 check fail, so a later call cannot reuse a
			// path from another zone.
			_caminoGuia.Item4 = Array.Empty<Vector2>();
			return Array.Empty<Vector2>();
		}
		var donde = new Vector2(yo.X, yo.Y);
		// The nearest target is picked by the larger of the two axis distances. On a tie, MinBy
		// keeps the first one.
		var hasta = objetivos.MinBy(o => MathF.Max(
			MathF.Abs(o.X - yo.X), MathF.Abs(o.Y - yo.Y)));
		var g = _caminoGuia;
		if (g.Item1 == zona && g.Item2 == piso && g.Item3 == hasta
			&& g.Item4.Count > 0)
		{
			// El camino la va recortando por el primer tramo, en vez de
			// recalcularse cada paso. Sólo se rehace cuando el jugador se
			// sale de la ruta: cambia de mapa, la casilla invitada o
			// camina por donde no iba.
			int posicion = -1;
			// The cached path starts on the player's tile. At index 0 it is returned as is. At a
			// later index the walked prefix is dropped: at 3 of 10, 7 points remain. If the tile
			// is not on the path, the path is computed again.
			for (int i = 0; i < g.Item4.Count && posicion < 0; i++)
			{
				if (g.Item4[i] == donde)
				{
					posicion = i;
				}
			}
			if (posicion == 0)
			{
				return g.Item4;
			}
			if (posicion > 0)
			{
				var restante = g.Item4.Skip(posicion).ToArray();
				_caminoGuia = (zona, piso, hasta, restante);
				return restante;
			}
		}
		var rejilla = _conexion.RejillaMinimapa;
		IReadOnlyList<Posicion> ruta = RutaPorClic.CaminoGuia(
			mapa.Ancho, mapa.Alto,
			rejilla != null && rejilla.ZonaId == zona
				? (x, y) => MapaZona.Terreno(rejilla.En(x, y)) == '.'
				: (x, y) => mapa.EsTransitable(new Posicion(x, y, piso)),
			yo, new Posicion((int)hasta.X, (int)hasta.Y, piso), 60000);
		// The path is prefixed with the player's tile, which lets the reuse check above find index
		// 0. A null route caches as empty and is retried on the next call.
		IReadOnlyList<Vector2> camino = ruta is null
			? Array.Empty<Vector2>()
			: new List<Vector2> { donde }
				.Concat(ruta.Select(p => new Vector2(p.X, p.Y))).ToArray();
		_caminoGuia = (zona, piso, hasta, camino);
		return camino;
	}

	private MinimapaFotograma PrepararMinimapaDelFotograma(EstadoFotogramaMundo estado)
	{
		var textura = PrepararMinimapa();
		ActorFotograma propio = estado.Propio;
		return new MinimapaFotograma(
			textura,
			estado.Rejilla.Ancho,
			estado.Rejilla.Alto,
			propio is null ? Vector2.Zero : new Vector2(propio.X, propio.Y),
			estado.Rejilla.MapaId,
			estado.Rejilla.Piso,
			textura is null ? Array.Empty<Vector2>()
				: CaminoGuia(
					estado.Rejilla.MapaId, estado.Rejilla.Piso, _conexion.MiPosicion));
	}

	/// <summary>La textura del minimapa de la zona actual. Sólo se rehace la
	/// imagen cuando cambia la generación de la caché.</summary>
	internal ImageTexture PrepararMinimapa()
	{
		MapaZona mapa = _conexion.Mapa;
		if (mapa == null) return null;
		// A new map resets the navigator before it follows the position.
		if (_mapaDelMinimapa != mapa)
		{
			_mapaDelMinimapa = mapa;
			_navegacionMinimapa.Reiniciar(PosicionMinimapa());
		}
		_navegacionMinimapa.Seguir(PosicionMinimapa());

		_cacheMinimapa.Obtener(mapa, _conexion.RejillaMinimapa);
		// The image is rebuilt only when the cache generation changes. It is updated in place if
		// the size matches, otherwise a new texture is created.
		if (_minimapaGeneracion != _cacheMinimapa.Generacion)
		{
			using var imagen = Image.CreateFromData(mapa.Ancho, mapa.Alto, false,
				Image.Format.Rgba8, _cacheMinimapa.Rgba8);
			if (_minimapa is not null
				&& _minimapa.GetWidth() == mapa.Ancho
				&& _minimapa.GetHeight() == mapa.Alto)
			{
				_minimapa.Update(imagen);
			}
			else
			{
				_minimapa = ImageTexture.CreateFromImage(imagen);
			}
			_minimapaGeneracion = _cacheMinimapa.Generacion;
		}
		return _minimapa;
	}
}

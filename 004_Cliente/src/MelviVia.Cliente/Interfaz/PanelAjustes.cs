/*
 * Builds a two-tab settings window. The game tab covers language, interface scale, fullscreen and
 * volume, and these are stored locally through PreferenciasJuego and VolumenJuego. The social tab
 * covers language-filter categories, three audiences and three permissions, which are passed to
 * the connection's GuardarPreferenciasSociales. Configurar must run first: it stores the
 * connection and translator, builds every control, and subscribes Actualizar so the widgets mirror
 * the connection's editable preferences. The _actualizando flag keeps those programmatic refreshes
 * from being saved back. Style boxes are created once, shared by all controls, and disposed when
 * the panel leaves the tree.
 */
using Godot;
using System;
using MelviVia.Reglas.Social;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Entrada;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Panel de ajustes: preferencias de juego y preferencias sociales del jugador.</summary>
public partial class PanelAjustes : Control, IPanelHud
{
    /// <summary>
    /// The accessors are empty, so subscribing or unsubscribing has no effect and this panel never
    /// raises the event.
    /// </summary>
    public event Action? CierreSolicitado { add { } remove { } }

    // Las preferencias sociales se envían al servidor al cambiar y la vista se
    // refresca cuando llega la confirmación (SocialCambio).
    private ConexionServidor _conexion = null!;
    /// <summary>
    /// Translator from key to text. Labels call it inside lambdas rather than once, so they pick up
    /// the text again when the translation callback reruns.
    /// </summary>
    private System.Func<string, string> _tr = null!;
    internal Button _filtrarInsultos = null!;
    private Button _filtrarVulgaridad = null!;
    internal OptionButton _presencia = null!, _ubicacion = null!, _actividad = null!;
    private Button _permitirSolicitudes = null!, _permitirInvitaciones = null!, _permitirPrivados = null!;
    private HSlider _volumen = null!;
    internal OptionButton _idioma = null!;
    internal HSlider _escala = null!;
    internal Button _pantallaCompleta = null!;
    internal Button _pestanaJuego = null!, _pestanaSocial = null!;
    private VBoxContainer _juego = null!, _social = null!;
    /// <summary>
    /// True between DragStarted and DragEnded of the scale slider; while set, ValueChanged does not
    /// save.
    /// </summary>
    private bool _arrastrandoEscala;

    // Márgenes y separaciones los resuelve `MetricasPanelAjustes` según el alto
    // del panel.
    private MarginContainer _margen = null!;
    private VBoxContainer _raiz = null!, _categorias = null!;
    private GridContainer _privacidad = null!;
    /// <summary>
    /// Null until the first AjustarMetricas call. It is compared with each newly resolved value so
    /// identical metrics are not reapplied on every resize.
    /// </summary>
    private MetricasPanelAjustes? _metricas;

    private StyleBoxFlat _placaNormal = null!, _placaEncima = null!, _placaPulsada = null!, _placaEnfocada = null!;
    private StyleBoxLine _filete = null!;
    private StyleBoxFlat _veloDeBronce = null!;
    private StyleBoxEmpty _huecoDeLaMarca = null!;
    /// <summary>
    /// Side in pixels of the hand-drawn check mark. The 26-pixel left content margin of
    /// _huecoDeLaMarca leaves 8 pixels between the mark and the text.
    /// </summary>
    private const int LadoMarca = 18;

	/// <summary>
	/// Everything else depends on this call, since every control field stays null until Construir.
	/// Construir runs before the SocialCambio subscription so Actualizar always finds built
	/// widgets. The root ignores the mouse, and the full-rect canvas child stops clicks instead.
	/// </summary>
	public void Configurar(ConexionServidor conexion, System.Func<string, string> traducir)
	{
		_conexion = conexion;
		_tr = traducir;
		MouseFilter = MouseFilterEnum.Ignore;
		Construir();
		_conexion.SocialCambio += Actualizar;
		TextosLocalizados.ConTraduccion(this, _ => Actualizar());
	}

	/// <summary>
	/// Undoes everything that outlives the node: the SocialCambio handler, a pending frame wait
	/// from the fixture path, its callback and the shared style boxes. The null check covers a
	/// panel that leaves the tree without Configurar ever being called.
	/// </summary>
	public override void _ExitTree()
	{
		if (_conexion is not null)
			_conexion.SocialCambio -= Actualizar;
		if (_esperandoParaDesplegar)
		{
			GetTree().ProcessFrame -= EsperarParaDesplegar;
			_esperandoParaDesplegar = false;
		}
		_alQuedarAbiertaLaAudiencia = null;
		SoltarPiezasDeTema();
	}

	/// <summary>
	/// Requests the friends list and rereads the stored game preferences, so the game tab shows the
	/// saved values each time the HUD opens it.
	/// </summary>
	public void AbrirDesdeHud()
	{
		_conexion.PedirAmigos();
		LeerPreferenciasDeJuego();
	}

	void LeerPreferenciasDeJuego()
	{
		// The NoSignal setters below keep this reload from firing the save handlers. Locale "en"
		// maps to index 1; any other value maps to 0.
		var preferencias = AlmacenPreferenciasEntrada.CargarSeguras();
		_volumen.SetValueNoSignal(preferencias.VolumenGeneral);
		_escala.SetValueNoSignal(preferencias.EscalaInterfaz);
		_pantallaCompleta.SetPressedNoSignal(preferencias.PantallaCompleta);
		_pantallaCompleta.QueueRedraw();
		_idioma.Select(preferencias.Locale == "en" ? 1 : 0);
	}

	/// <summary>
	/// Shows exactly one of the two tab bodies. Setting the pressed state without signals keeps the
	/// tab buttons in step without triggering their handlers again.
	/// </summary>
	internal void MostrarPestana(bool juego)
	{
		_juego.Visible = juego;
		_social.Visible = !juego;
		_pestanaJuego.SetPressedNoSignal(juego);
		_pestanaSocial.SetPressedNoSignal(!juego);
	}

	void Construir()
	{
		CrearPiezasDeTema();
		// The canvas draws the window frame and its translated title behind the content, and
		// redraws whenever its size changes.
		var lienzo = new Control { MouseFilter = MouseFilterEnum.Stop, Visible = true };
		AddChild(lienzo);
		lienzo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		lienzo.Draw += () => HudMaqueta.DibujarVentanaDeFamilia(lienzo, new Rect2(Vector2.Zero, lienzo.Size), _tr("ajustes.titulo"));
		lienzo.Resized += lienzo.QueueRedraw;

		_margen = new MarginContainer();
		lienzo.AddChild(_margen);
		_margen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_raiz = new VBoxContainer();
		_margen.AddChild(_raiz);

		var pestanas = new HBoxContainer();
		pestanas.AddThemeConstantOverride("separation", 8);
		_raiz.AddChild(pestanas);
		// The shared ButtonGroup lets only one tab stay pressed at a time.
		var grupo = new ButtonGroup();
		_pestanaJuego = Pestana("ajustes.pestana.juego", grupo);
		_pestanaJuego.Pressed += () => MostrarPestana(true);
		pestanas.AddChild(_pestanaJuego);
		_pestanaSocial = Pestana("ajustes.pestana.social", grupo);
		_pestanaSocial.Pressed += () => MostrarPestana(false);
		pestanas.AddChild(_pestanaSocial);

		// --- Juego ---
		_juego = new VBoxContainer();
		_raiz.AddChild(_juego);
		var opciones = new GridContainer { Columns = 2 };
		opciones.AddThemeConstantOverride("h_separation", 10);
		opciones.AddThemeConstantOverride("v_separation", 8);
		_juego.AddChild(opciones);
		_idioma = AgregarIdioma(opciones);
		_escala = AgregarEscala(opciones);
		opciones.AddChild(Rotulo("entrada.opciones.pantalla_completa"));
		// The text is empty because the row's label sits in the left grid column.
		_pantallaCompleta = Casilla(string.Empty);
		_pantallaCompleta.Toggled += completa =>
			PreferenciasJuego.Cambiar(GetWindow(), p => p with { PantallaCompleta = completa });
		opciones.AddChild(_pantallaCompleta);
		_volumen = AgregarVolumen(opciones);

		// --- Social ---
		_social = new VBoxContainer();
		_raiz.AddChild(_social);
		_social.AddChild(Rotulo("ajustes.filtro_lenguaje.nombre"));
		// Long explanatory text in the muted tone, translated through _tr like the other labels.
		var explicacion = TextosLocalizados.ConTraduccion(
			EtiquetasPanelHud.TextoLargo(string.Empty, HudMaqueta.AltoRotuloVentana),
			control => control.Text = _tr("ajustes.filtro_lenguaje.explicacion"));
		Entonar(explicacion, HudMaqueta.TonoTextoApagado);
		_social.AddChild(explicacion);
		_categorias = new VBoxContainer();
		_filtrarInsultos = CasillaTraducida("ajustes.filtro_lenguaje.categoria.insulto_fuerte");
		// The filter toggles go through AlAlternarFiltro, while the other six controls call
		// GuardarPreferencias directly below; both paths end at the same _actualizando guard.
		_filtrarInsultos.Toggled += AlAlternarFiltro;
		_categorias.AddChild(_filtrarInsultos);
		_filtrarVulgaridad = CasillaTraducida("ajustes.filtro_lenguaje.categoria.vulgaridad_leve");
		_filtrarVulgaridad.Toggled += AlAlternarFiltro;
		_categorias.AddChild(_filtrarVulgaridad);
		_social.AddChild(_categorias);
		_social.AddChild(Regla());
		_privacidad = new GridContainer { Columns = 2 };
		_privacidad.AddThemeConstantOverride("h_separation", 10);
		_social.AddChild(_privacidad);
		_presencia = AgregarAudiencia(_privacidad, "social.preferencia.presencia");
		_ubicacion = AgregarAudiencia(_privacidad, "social.preferencia.ubicacion");
		_actividad = AgregarAudiencia(_privacidad, "social.preferencia.actividad");
		_permitirSolicitudes = AgregarPermiso(_privacidad, "social.preferencia.permitir_solicitudes");
		_permitirInvitaciones = AgregarPermiso(_privacidad, "social.preferencia.permitir_invitaciones");
		_permitirPrivados = AgregarPermiso(_privacidad, "social.preferencia.permitir_privados");
		// The game tab is the one shown after construction.
		MostrarPestana(true);

		_presencia.ItemSelected += _ => GuardarPreferencias();
		_ubicacion.ItemSelected += _ => GuardarPreferencias();
		_actividad.ItemSelected += _ => GuardarPreferencias();
		_permitirSolicitudes.Toggled += _ => GuardarPreferencias();
		_permitirInvitaciones.Toggled += _ => GuardarPreferencias();
		_permitirPrivados.Toggled += _ => GuardarPreferencias();

		// Metrics depend on the panel height, so they are resolved again on every resize and once
		// immediately.
		Resized += AjustarMetricas;
		AjustarMetricas();
	}

	void AjustarMetricas()
	{
		// Top margin is the rounded chrome height plus the metric margin. For example, chrome 40.4
		// and a margin of 12 give 52.
		var metricas = MetricasPanelAjustes.Resolver(Size.Y);
		if (_metricas == metricas)
			return;
		_metricas = metricas;
		_margen.AddThemeConstantOverride("margin_left", metricas.MargenLateral);
		_margen.AddThemeConstantOverride("margin_right", metricas.MargenLateral);
		_margen.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(HudMaqueta.AltoCromoSuperior) + metricas.MargenSuperior);
		_margen.AddThemeConstantOverride("margin_bottom", metricas.MargenInferior);
		_raiz.AddThemeConstantOverride("separation", metricas.SeparacionBloques);
		_social.AddThemeConstantOverride("separation", metricas.SeparacionBloques);
		_categorias.AddThemeConstantOverride("separation", metricas.SeparacionCategorias);
		_privacidad.AddThemeConstantOverride("v_separation", metricas.SeparacionRejilla);
	}

/// <summary>
/// Frames still to wait before the presence list opens.
/// </summary>
private int _fotogramasParaDesplegar = 0;
private Action? _alQuedarAbiertaLaAudiencia;
/// <summary>Muestra la pestaña Social y, unos fotogramas después, despliega la
/// lista de presencia; avisa cuando ha quedado abierta.</summary>
internal void DesplegarAudienciaFixture(Action alQuedarAbierta)
{
	// Validates before touching any state, so a null argument leaves the panel unchanged.
	ArgumentNullException.ThrowIfNull(alQuedarAbierta);
	_alQuedarAbiertaLaAudiencia = alQuedarAbierta;
	MostrarPestana(false);
	// EsperarParaDesplegar tests the value before decrementing it. It returns at 3, 2 and 1 and
	// proceeds when it reads 0, so the list opens on the fourth process frame after subscription.
	_fotogramasParaDesplegar = 3;
	_esperandoParaDesplegar = true;
	GetTree().ProcessFrame += EsperarParaDesplegar;
}

/// <summary>
/// Set only while EsperarParaDesplegar is subscribed, so _ExitTree unsubscribes only when needed.
/// </summary>
private bool _esperandoParaDesplegar;

private void EsperarParaDesplegar()
{
	if (_fotogramasParaDesplegar-- > 0)
		return;
	// Unsubscribes before opening, so the list is opened once per wait.
	GetTree().ProcessFrame -= EsperarParaDesplegar;
	_esperandoParaDesplegar = false;
	AbrirAudienciaFixture();
}

private void AbrirAudienciaFixture()
{
	// Places the popup directly under the selector, at the same width, with a height equal to the
	// popup's minimum content height.
	var lista = _presencia.GetPopup();
	var caja = _presencia.GetGlobalRect();
	var alto = Mathf.RoundToInt(lista.GetContentsMinimumSize().Y);
	lista.Popup(new Rect2I(
		Mathf.RoundToInt(caja.Position.X),
		Mathf.RoundToInt(caja.End.Y),
		Mathf.RoundToInt(caja.Size.X),
		alto));
	// Resalta la segunda opción (amigos) en vez de la primera (nadie).
	if (lista.ItemCount > 1)
		lista.SetFocusedItem(1);
	// Prints one line: a key, then a JSON object with the item count, the focused and selected
	// indices, the selector's bottom y and the top y of the list's inner panel.
	GD.Print("panel_ajustes_desplegado_v1=" + "{" +
		$"\"audiencia\":\"presencia\"," +
		$"\"opciones\":{lista.ItemCount}," +
		$"\"resaltada\":{lista.GetFocusedItem()}," +
		$"\"seleccionada\":{_presencia.Selected}," +
		$"\"y_selector\":{Mathf.RoundToInt(caja.End.Y)}," +
		$"\"y_lista\":{BordeSuperiorDeLaPlaca(lista)}" + "}");
	// The callback runs once and is then cleared.
	_alQuedarAbiertaLaAudiencia?.Invoke();
	_alQuedarAbiertaLaAudiencia = null;
}

/// <summary>Borde superior del panel interior de la lista: la posición de la
/// ventana más la de su primer «PanelContainer» interno.</summary>
private static int BordeSuperiorDeLaPlaca(PopupMenu lista)
{
	// Including internal children finds the popup's built-in PanelContainer. Its position is
	// relative to the popup window, so the window's y is added. If no PanelContainer is found, the
	// window's own y is returned.
	foreach (var nino in lista.GetChildren(true))
		if (nino is PanelContainer placa)
			return lista.Position.Y + Mathf.RoundToInt(placa.Position.Y);
	return lista.Position.Y;
}

	void Actualizar()
	{
		// Setting ButtonPressed emits Toggled, so the flag makes the save handlers return during
		// this refresh. The finally block resets it even if a step throws.
		_actualizando = true;
		try
		{
			// --- Lenguaje ---
			var categorias = _conexion.PreferenciasSocialesEditables.FiltroLenguaje;
			_filtrarInsultos.ButtonPressed = (categorias & CategoriasFiltroLenguaje.InsultoFuerte) != 0;
			_filtrarVulgaridad.ButtonPressed = (categorias & CategoriasFiltroLenguaje.VulgaridadLeve) != 0;
			// --- Pestaña Social --- las tres audiencias del perfil.
			var preferencias = _conexion.PreferenciasSocialesEditables;
			// The enum value is used directly as the item index. GuardarPreferencias casts
			// Selected back the same way, so the item order must match the VisibilidadSocial
			// numbering.
			_presencia.Select((int)preferencias.Presencia);
			_ubicacion.Select((int)preferencias.Ubicacion);
			_actividad.Select((int)preferencias.Actividad);
			_permitirSolicitudes.ButtonPressed = preferencias.PermitirSolicitudesAmistad;
			_permitirInvitaciones.ButtonPressed = preferencias.PermitirInvitacionesGrupo;
			_permitirPrivados.ButtonPressed = preferencias.PermitirPrivadosDesconocidos;
		}
		finally
		{
			_actualizando = false;
		}
	}

	/// <summary>
	/// The toggle state is ignored because GuardarPreferencias reads every control again.
	/// </summary>
	void AlAlternarFiltro(bool _)
	{
		if (_actualizando) return;
		GuardarPreferencias();
	}

	/// <summary>
	/// True only while Actualizar is writing server values into the widgets.
	/// </summary>
	bool _actualizando;

	/// <summary>
	/// Adds a label and a selector to the grid. The items are added in the order none, friends,
	/// everyone, giving indices 0, 1 and 2, which are cast to and from VisibilidadSocial.
	/// </summary>
	OptionButton AgregarAudiencia(GridContainer rejilla, string tituloClave)
	{
		rejilla.AddChild(Rotulo(tituloClave));
		var opciones = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		TextosLocalizados.AgregarOpcionTraducida(opciones, () => _tr("social.visibilidad.nadie"));
		TextosLocalizados.AgregarOpcionTraducida(opciones, () => _tr("social.visibilidad.amigos"));
		TextosLocalizados.AgregarOpcionTraducida(opciones, () => _tr("social.visibilidad.todos"));
		Entonar(opciones, HudMaqueta.TonoRotulo);
		opciones.AddThemeStyleboxOverride("normal", _placaNormal);
		opciones.AddThemeStyleboxOverride("hover", _placaEncima);
		opciones.AddThemeStyleboxOverride("pressed", _placaPulsada);
		opciones.AddThemeStyleboxOverride("focus", _placaEnfocada);
		opciones.AddThemeColorOverride("icon_normal_color", HudMaqueta.TonoBronce);
		opciones.AddThemeColorOverride("icon_hover_color", HudMaqueta.TonoBronce);
		opciones.AddThemeColorOverride("icon_pressed_color", HudMaqueta.TonoBronce);
		Entonar(opciones.GetPopup());
		rejilla.AddChild(opciones);
		return opciones;
	}

	/// <summary>
	/// Index 0 is Spanish and index 1 is English. A selection writes "en" or "es" into the stored
	/// game preferences through a record copy.
	/// </summary>
	OptionButton AgregarIdioma(GridContainer rejilla)
	{
		rejilla.AddChild(Rotulo("entrada.opciones.idioma"));
		var opciones = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		TextosLocalizados.AgregarOpcionTraducida(opciones, () => _tr("entrada.idioma.es"));
		TextosLocalizados.AgregarOpcionTraducida(opciones, () => _tr("entrada.idioma.en"));
		Entonar(opciones, HudMaqueta.TonoRotulo);
		opciones.AddThemeStyleboxOverride("normal", _placaNormal);
		opciones.AddThemeStyleboxOverride("hover", _placaEncima);
		opciones.AddThemeStyleboxOverride("pressed", _placaPulsada);
		opciones.AddThemeStyleboxOverride("focus", _placaEnfocada);
		opciones.AddThemeColorOverride("icon_normal_color", HudMaqueta.TonoBronce);
		Entonar(opciones.GetPopup());
		// El idioma se guarda como preferencia del juego.
		opciones.Select(AlmacenPreferenciasEntrada.CargarSeguras().Locale == "en" ? 1 : 0);
		opciones.ItemSelected += indice =>
			PreferenciasJuego.Cambiar(GetWindow(), p =>
				p with { Locale = indice == 1 ? "en" : "es" });
		rejilla.AddChild(opciones);
		return opciones;
	}

	HSlider AgregarEscala(GridContainer rejilla)
	{
		rejilla.AddChild(Rotulo("entrada.opciones.escala"));
		// The range is 0.8 to 1.5 in steps of 0.05. GuardarEscala clamps to the same bounds again
		// before storing.
		var escala = new HSlider { MinValue = 0.8, MaxValue = 1.5, Step = 0.05, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(0, 20) };
		escala.SetValueNoSignal(AlmacenPreferenciasEntrada.CargarSeguras().EscalaInterfaz);

		escala.AddThemeStyleboxOverride("slider", _placaNormal);
		// Mientras se arrastra no se guarda; se guarda al soltar.
		escala.DragStarted += () => _arrastrandoEscala = true;
		// Saves on release only if the drag changed the value. Changes made outside a drag, such
		// as a click or a key press, are saved immediately by ValueChanged.
		escala.DragEnded += cambio =>
		{
			_arrastrandoEscala = false;
			if (cambio) GuardarEscala();
		};
		escala.ValueChanged += _ =>
		{ if (!_arrastrandoEscala) GuardarEscala(); };
		rejilla.AddChild(escala);
		return escala;

		void GuardarEscala() =>
			PreferenciasJuego.Cambiar(GetWindow(), p =>
				p with { EscalaInterfaz = Math.Clamp((float)escala.Value, 0.8f, 1.5f) });
	}

	// --- Pestañas ---
	// Cambiar de pestaña no reconstruye ni guarda nada.

	Button Pestana(string clave, ButtonGroup grupo)
	{
		// A toggle tab in the shared group. Its pressed style reuses the focused plate, so the
		// active tab and a focused tab look the same.
		var pestana = new Button { ToggleMode = true, ButtonGroup = grupo, CustomMinimumSize = new Vector2(120, 30) };
		TextosLocalizados.ConTraduccion(pestana, control => control.Text = _tr(clave));
		Entonar(pestana, HudMaqueta.TonoTextoCuerpo);
		pestana.AddThemeColorOverride("font_pressed_color", HudMaqueta.TonoRotulo);
		pestana.AddThemeColorOverride("font_hover_color", HudMaqueta.TonoRotulo);
		pestana.AddThemeStyleboxOverride("normal", _placaNormal);
		pestana.AddThemeStyleboxOverride("hover", _placaEncima);
		pestana.AddThemeStyleboxOverride("pressed", _placaEnfocada);
		pestana.AddThemeStyleboxOverride("focus", _placaEnfocada);
		return pestana;
	}


	// --- Filas ---

	HSlider AgregarVolumen(GridContainer rejilla)
	{
		rejilla.AddChild(Rotulo("entrada.opciones.volumen"));
		// Unlike the scale slider, every change, including each step of a drag, is applied and
		// saved immediately.
		var volumen = new HSlider { MinValue = 0, MaxValue = 1, Step = 0.05, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(0, 20) };
		volumen.SetValueNoSignal(AlmacenPreferenciasEntrada.CargarSeguras().VolumenGeneral);
		volumen.AddThemeStyleboxOverride("slider", _placaNormal);
		volumen.ValueChanged += valor =>
		{
			MelviVia.Cliente.Entrada.VolumenJuego.Aplicar((float)valor);
			MelviVia.Cliente.Entrada.VolumenJuego.Guardar((float)valor);
		};
		rejilla.AddChild(volumen);
		return volumen;
	}

	/// <summary>
	/// Adds a label on the left and an empty-text checkbox on the right; Construir wires its
	/// Toggled handler.
	/// </summary>
	Button AgregarPermiso(GridContainer rejilla, string tituloClave)
	{
		rejilla.AddChild(Rotulo(tituloClave));
		var casilla = Casilla(string.Empty);
		rejilla.AddChild(casilla);
		return casilla;
	}

	// Rótulo que se vuelve a traducir si cambia el idioma.
	Label Rotulo(string clave)
	{
		var rotulo = TextosLocalizados.ConTraduccion(new Label(), control => control.Text = _tr(clave));
		Entonar(rotulo, HudMaqueta.TonoTextoCuerpo);
		return rotulo;
	}

	/// <summary>
	/// A checkbox that carries its own translated text, used in the single-column filter list.
	/// </summary>
	Button CasillaTraducida(string clave) =>
		TextosLocalizados.ConTraduccion(Casilla(string.Empty), control => control.Text = _tr(clave));

	// Casilla alternable: la marca se dibuja a mano a la izquierda del texto.
	Button Casilla(string texto)
	{
		// Every state uses the empty style box, so no background is drawn, and its left margin
		// moves the text past the mark. The mark is painted on Draw, so Toggled queues a redraw to
		// show the new state.
		var casilla = new Button { Text = texto, ToggleMode = true, Alignment = HorizontalAlignment.Left };
		Entonar(casilla, HudMaqueta.TonoTextoCuerpo);
		casilla.AddThemeColorOverride("font_hover_color", HudMaqueta.TonoRotulo);
		casilla.AddThemeColorOverride("font_pressed_color", HudMaqueta.TonoRotulo);
		foreach (var estado in new[] { "normal", "hover", "pressed", "focus", "disabled" })
			casilla.AddThemeStyleboxOverride(estado, _huecoDeLaMarca);
		casilla.CustomMinimumSize = new Vector2(0, 20);
		casilla.Draw += () => HudMaqueta.DibujarCasillaDeFamilia(casilla, ZonaDeLaMarca(casilla), casilla.ButtonPressed);
		casilla.Toggled += _ => casilla.QueueRedraw();
		return casilla;
	}

	/// <summary>
	/// An 18-pixel square at x 0, centred vertically. A height of 24 gives y = floor(3) = 3; a
	/// height of 20 gives 1.
	/// </summary>
	static Rect2 ZonaDeLaMarca(Control casilla) =>
		new Rect2(0, MathF.Floor((casilla.Size.Y - LadoMarca) / 2f), LadoMarca, LadoMarca);

	HSeparator Regla()
	{
		var regla = new HSeparator();
		// A thin bronze separator line at 65% opacity, placed between the filter and privacy
		// blocks.
		regla.AddThemeConstantOverride("separation", 6);
		regla.AddThemeStyleboxOverride("separator", _filete);
		return regla;
	}

	// --- Piezas de tema ---

	void CrearPiezasDeTema()
	{
		// Must run before any control is built, because every helper assigns these shared
		// instances as overrides.
		_placaNormal = Placa(Colors.White);
		_placaEncima = Placa(new Color(1.1f, 1.04f, 0.86f, 1f));
		_placaPulsada = Placa(new Color(0.78f, 0.68f, 0.48f, 1f));
		_placaEnfocada = Placa(new Color(1.08f, 0.92f, 0.62f, 1f));
		_filete = new StyleBoxLine { Color = HudMaqueta.TonoBronceApagado with { A = 0.65f }, Thickness = 1 };
		_veloDeBronce = new StyleBoxFlat { BgColor = HudMaqueta.TonoBronce with { A = 0.16f } };
		_huecoDeLaMarca = new StyleBoxEmpty
		{
			ContentMarginLeft = 26,
			ContentMarginRight = 4,
			ContentMarginTop = 1,
			ContentMarginBottom = 1,
		};
	}

	void SoltarPiezasDeTema()
	{
		// Each shared box is disposed once here, not by the controls, and each field is set to
		// null afterwards. The null-conditional call covers boxes that were never created.
		foreach (var pieza in new StyleBox?[] { _placaNormal, _placaEncima, _placaPulsada, _placaEnfocada, _filete, _veloDeBronce, _huecoDeLaMarca })
			pieza?.Dispose();
		_placaNormal = null!;
		_placaEncima = null!;
		_placaPulsada = null!;
		_placaEnfocada = null!;
		_filete = null!;
		_veloDeBronce = null!;
		_huecoDeLaMarca = null!;
	}

	/// <summary>
	/// Builds a tinted button plate through TemaCristal.EstiloBoton.
	/// </summary>
	static StyleBoxFlat Placa(Color tinte) => TemaCristal.EstiloBoton(tinte);

	void Entonar(PopupMenu lista)
	{
		// Dropdown lists reuse the normal plate as their panel and use a translucent bronze veil
		// to highlight the hovered item.
		lista.AddThemeStyleboxOverride("panel", _placaNormal);
		lista.AddThemeStyleboxOverride("hover", _veloDeBronce);
		lista.AddThemeStyleboxOverride("separator", _filete);
		lista.AddThemeColorOverride("font_color", HudMaqueta.TonoTextoCuerpo);
		lista.AddThemeColorOverride("font_hover_color", HudMaqueta.TonoRotulo);
		lista.AddThemeColorOverride("font_disabled_color", HudMaqueta.TonoTextoApagado);
		lista.AddThemeColorOverride("font_separator_color", HudMaqueta.TonoBronceApagado);
		lista.AddThemeFontSizeOverride("font_size", HudMaqueta.AltoRotuloVentana);
	}

	static void Entonar(Control control, Color color)
	{
		// Sets the font colour and the shared window label size.
		control.AddThemeColorOverride("font_color", color);
		control.AddThemeFontSizeOverride("font_size", HudMaqueta.AltoRotuloVentana);
	}

	void GuardarPreferencias()
	{
		if (_actualizando) return;
		// Rebuilds the flag set from scratch. Both boxes checked gives InsultoFuerte |
		// VulgaridadLeve; neither gives the default value 0.
		var categorias = default(CategoriasFiltroLenguaje);
		if (_filtrarInsultos.ButtonPressed)
			categorias |= CategoriasFiltroLenguaje.InsultoFuerte;
		if (_filtrarVulgaridad.ButtonPressed)
			categorias |= CategoriasFiltroLenguaje.VulgaridadLeve;
		// Every save sends the whole preference set read from the widgets, not only the field that
		// changed.
		_conexion.GuardarPreferenciasSociales(new PreferenciasSociales(
			(VisibilidadSocial)_presencia.Selected,
			(VisibilidadSocial)_ubicacion.Selected,
			(VisibilidadSocial)_actividad.Selected,
			_permitirSolicitudes.ButtonPressed,
			_permitirInvitaciones.ButtonPressed,
			_permitirPrivados.ButtonPressed,
			categorias));
	}
}

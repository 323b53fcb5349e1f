using System;
using System.Collections.Generic;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// El menú del juego (F6, Esc o el botón del HUD): los accesos a los paneles que el perfil trae, los ajustes,
/// el cierre de sesión y la salida, en una tarjeta sobre la ventana de familia.
/// </summary>
public partial class MenuJuego : Control
{
	/// <summary>El ancho de la tarjeta.</summary>
	private const float Ancho = 300f;

	/// <summary>La altura de cada botón.</summary>
	private const float AltoBoton = 32f;

	/// <summary>
	/// Set once in Configurar and read on every redraw and translation.
	/// </summary>
	private Func<string, string> _tr = null!;
	private Control _lienzo = null!;
	private MarginContainer _margen = null!;
	private VBoxContainer _columna = null!;
	private readonly List<(AccesoPanelHud Acceso, Button Boton)> _accesos = [];

	/// <summary>Si un panel está disponible (lo decide el perfil de lanzamiento); sin ella, ninguno lo está.</summary>
	public Func<TipoPanelHud, bool> Disponible { get; set; } = static _ => false;

	/// <summary>Se pidieron los ajustes.</summary>
	public event Action? AjustesSolicitados;

	/// <summary>Se pidió cerrar la sesión.</summary>
	public event Action? CierreSesionSolicitado;

	/// <summary>Se pidió salir del juego.</summary>
	public event Action? SalidaSolicitada;

	/// <summary>Puebla el menú con los accesos de los paneles y lo deja oculto. Se llama una vez.</summary>
	public void Configurar(Func<string, string> traducir, IReadOnlyCollection<AccesoPanelHud> accesosHud)
	{
		_tr = traducir;
		Visible = false;
		MouseFilter = MouseFilterEnum.Stop;

		// The veil covers the whole screen and stops the mouse, so clicks never reach what lies
		// under the open menu.
		var velo = new ColorRect { Color = new Color(0f, 0f, 0f, 0.45f), MouseFilter = MouseFilterEnum.Stop };
		AddChild(velo);
		velo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		_lienzo = new Control { MouseFilter = MouseFilterEnum.Stop };
		AddChild(_lienzo);
		// The family window frame and its title are drawn from the current size, which is why
		// every resize queues a redraw.
		_lienzo.Draw += () => HudMaqueta.DibujarVentanaDeFamilia(_lienzo, new Rect2(Vector2.Zero, _lienzo.Size), _tr("menu.titulo"));
		_lienzo.Resized += _lienzo.QueueRedraw;

		_margen = new MarginContainer();
		_lienzo.AddChild(_margen);
		_margen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_margen.AddThemeConstantOverride("margin_left", 18);
		_margen.AddThemeConstantOverride("margin_right", 18);
		// The top margin clears the window's top chrome plus 12 px, so the first button sits below
		// the title.
		_margen.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(HudMaqueta.AltoCromoSuperior) + 12);
		_margen.AddThemeConstantOverride("margin_bottom", 16);

		_columna = new VBoxContainer();
		_columna.AddThemeConstantOverride("separation", 6);
		_margen.AddChild(_columna);

		// The buttons keep the order of accesosHud, and each is remembered with its access so
		// Abrir can show or hide it.
		foreach (var acceso in accesosHud)
		{
			// Los ajustes tienen su propio botón al pie.
			if (acceso.Tipo == TipoPanelHud.Ajustes) continue;
			_accesos.Add((acceso, Boton(acceso.ClaveTexto, acceso.Abrir)));
		}
		_columna.AddChild(new HSeparator());
		Boton("ajustes.accion.abrir", () => AjustesSolicitados?.Invoke());
		Boton("entrada.personajes.cerrar_sesion", () => CierreSesionSolicitado?.Invoke());
		Boton("menu.salir", () => SalidaSolicitada?.Invoke());
		// Its action does nothing, because Boton already closes the menu before running the
		// action.
		Boton("entrada.accion.volver", static () => { });

		TextosLocalizados.ConTraduccion<MenuJuego>(this, _ => _lienzo.QueueRedraw());
		Resized += Colocar;
	}

	/// <summary>Abre el menú con solo los paneles disponibles.</summary>
	public void Abrir()
	{
		// Visibility has to be set before Colocar. Hidden buttons do not add to the column's
		// minimum height, so the card shrinks to the panels that are actually available.
		foreach (var (acceso, boton) in _accesos)
			boton.Visible = Disponible(acceso.Tipo);
		Visible = true;
		Colocar();
		// Focus goes to the first available panel. If none is available, no button takes focus.
		foreach (var (_, boton) in _accesos)
		{
			if (!boton.Visible) continue;
			boton.GrabFocus();
			break;
		}
	}

	/// <summary>Oculta el menú.</summary>
	public void Cerrar() => Visible = false;

	/// <summary>Un botón de la columna que cierra el menú y hace su acción.</summary>
	private Button Boton(string clave, Action accion)
	{
		var boton = new Button { CustomMinimumSize = new Vector2(0f, AltoBoton) };
		boton.AddThemeFontSizeOverride("font_size", HudMaqueta.AltoRotuloVentana);
		boton.ConTraduccion(b => b.Text = _tr(clave));
		// The menu is hidden before the action runs, so an action that opens a panel, the settings
		// or the exit finds it already closed.
		boton.Pressed += () =>
		{
			Cerrar();
			accion();
		};
		_columna.AddChild(boton);
		return boton;
	}

	/// <summary>Coloca la tarjeta centrada en la pantalla.</summary>
	private void Colocar()
	{
		float alto = _columna.GetCombinedMinimumSize().Y
			+ _margen.GetThemeConstant("margin_top") + _margen.GetThemeConstant("margin_bottom");
		// The card is kept at least 8 px inside each edge. For example, on 1280x720 with a column
		// 400 high, it is 300x400 and placed at (490,160), floored to whole pixels.
		var tamano = new Vector2(Mathf.Min(Ancho, Size.X - 16f), Mathf.Min(alto, Size.Y - 16f));
		_lienzo.Size = tamano;
		_lienzo.Position = ((Size - tamano) / 2f).Floor();
	}
}

using Godot;
using ClienteNucleoRed = MelviVia.Cliente.Red;
using Color = Godot.Color;
using Rect2 = Godot.Rect2;
using Vector2 = Godot.Vector2;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// La pantalla de caída: el hecho —quién ganó—, la experiencia perdida, el aviso de la regla y un único
/// botón, dibujada sobre la ventana de familia.
/// </summary>
/// <remarks>
/// El botón «Seguir luchando» y la tecla Esc cierran la pantalla. El velo y la tarjeta paran el paso del
/// puntero, así que el clic fuera de la tarjeta no cuenta.
/// </remarks>
public partial class PanelCaida : Control
{
	/// <summary>El ancho de la tarjeta: lo que pide un párrafo corto.</summary>
	private const float Ancho = 340f;

	/// <summary>La altura del botón.</summary>
	private const float AltoBoton = 34f;

	/// <summary>La traducción de los textos, que llega en <see cref="Configurar"/>.</summary>
	private System.Func<string, string> _tr = null!;

	/// <summary>La tarjeta: su panel de diseño es la ventana de familia (<see cref="HudMaqueta.DibujarVentanaDeFamilia"/>).</summary>
	private Control _lienzo = null!;

	/// <summary>El margen interior de la tarjeta.</summary>
	private MarginContainer _margen = null!;

	/// <summary>La columna de los textos de la caída.</summary>
	private VBoxContainer _columna = null!;

	/// <summary>La etiqueta del hecho: quién derrotó al jugador (oculta si la caída no tiene vencedor).</summary>
	private Label _vencedor = null!;

	/// <summary>La etiqueta de la experiencia perdida.</summary>
	private Label _perdida = null!;

	/// <summary>La etiqueta de la regla: el aviso que trae la caída.</summary>
	private Label _regla = null!;

	/// <summary>El botón único: «Seguir luchando», que cierra la pantalla.</summary>
	private Button _seguir = null!;

	/// <summary>El hecho de la caída de turno: la última recibida de la red.</summary>
	private ClienteNucleoRed.CaidaPropia? _caida;

	/// <summary>
	/// Conecta la pantalla con la traducción de su árbol, la puebla y la deja oculta. Se llama una vez, al
	/// nacer la pantalla.
	/// </summary>
	public void Configurar(System.Func<string, string> traducir)
	{
		_tr = traducir;
		Visible = false;
		MouseFilter = MouseFilterEnum.Stop;

		// El velo rojizo, que no deja pasar el puntero.
		var velo = new ColorRect { Color = new Color(0.12f, 0.02f, 0.02f, 0.45f), MouseFilter = MouseFilterEnum.Stop };
		AddChild(velo);
		velo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		// La tarjeta: su panel de diseño es la ventana de familia.
		_lienzo = new Control { MouseFilter = MouseFilterEnum.Stop };
		AddChild(_lienzo);
		_lienzo.Draw += () => HudMaqueta.DibujarVentanaDeFamilia(_lienzo, new Rect2(Vector2.Zero, _lienzo.Size), _tr("caida.titulo"));
		// The frame is drawn at the current size, so every resize must redraw it.
		_lienzo.Resized += _lienzo.QueueRedraw;

		_margen = new MarginContainer();
		_lienzo.AddChild(_margen);
		_margen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_margen.AddThemeConstantOverride("margin_left", 18);
		_margen.AddThemeConstantOverride("margin_right", 18);
		_margen.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(HudMaqueta.AltoCromoSuperior) + 12);
		_margen.AddThemeConstantOverride("margin_bottom", 16);

		_columna = new VBoxContainer();
		_columna.AddThemeConstantOverride("separation", 8);
		_margen.AddChild(_columna);

		_vencedor = Etiqueta(HudMaqueta.AltoRotuloVentana + 1, new Color(0.95f, 0.93f, 0.88f));
		_perdida = Etiqueta(HudMaqueta.AltoRotuloVentana + 1, new Color(0.95f, 0.78f, 0.62f));
		_regla = Etiqueta(HudMaqueta.AltoRotuloVentana - 1, new Color(0.72f, 0.75f, 0.8f));

		// El único botón: «Seguir luchando».
		_seguir = new Button { CustomMinimumSize = new Vector2(0f, AltoBoton) };
		_seguir.AddThemeFontSizeOverride("font_size", HudMaqueta.AltoRotuloVentana);
		_seguir.Pressed += Cerrar;
		// A 2 px spacer that adds to the 8 px separation above the button.
		_columna.AddChild(new Control { CustomMinimumSize = new Vector2(0f, 2f) });
		_columna.AddChild(_seguir);

		// Al cambiar el idioma con la pantalla abierta, los textos suyos se vuelven a poner.
		TextosLocalizados.ConTraduccion<PanelCaida>(this, _ => Traducir());
		Resized += Colocar;
	}

	/// <summary>Abre la pantalla con el hecho de la caída de turno y le pone el foco en su único botón.</summary>
	public void Abrir(ClienteNucleoRed.CaidaPropia caida)
	{
		_caida = caida;
		Traducir();
		Visible = true;
		// Runs after Traducir so the size reflects the new texts.
		Colocar();
		_seguir.GrabFocus();
	}

	/// <summary>Oculta la pantalla.</summary>
	public void Cerrar() => Visible = false;

	/// <inheritdoc />
	public override void _Input(InputEvent evento)
	{
		// Esc cierra la pantalla igual que el botón y no llega a la escena.
		if (Visible
			&& evento is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
		{
			Cerrar();
			// Marks Esc as handled so no other node gets it.
			GetViewport().SetInputAsHandled();
		}
	}

	/// <summary>Crea una etiqueta centrada de la columna de la pantalla.</summary>
	private Label Etiqueta(int tamano, Color color)
	{
		var etiqueta = new Label
		{
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(Ancho - 36f, 0f),
		};
		etiqueta.AddThemeFontSizeOverride("font_size", tamano);
		etiqueta.AddThemeColorOverride("font_color", color);
		_columna.AddChild(etiqueta);
		return etiqueta;
	}

	/// <summary>Pone los textos de la caída en el idioma activo.</summary>
	private void Traducir()
	{
		// Guards a call that comes before Configurar has built the button.
		if (_seguir == null)
		{
			return;
		}
		_seguir.Text = _tr("caida.seguir");
		// Before the first Abrir there is no fall, so only the button text is set.
		if (_caida is { } caida)
		{
			// An empty winner hides the label. The text is cleared too, so the previous fall's
			// winner doesn't linger.
			_vencedor.Visible = caida.Vencedor.Length > 0;
			_vencedor.Text = _vencedor.Visible
				? string.Format(System.Globalization.CultureInfo.CurrentCulture, _tr("caida.vencedor"), _tr(caida.Vencedor))
				: "";
			// A loss of zero or less shows the no-loss text instead of a number.
			_perdida.Text = caida.ExperienciaPerdida > 0
				? string.Format(System.Globalization.CultureInfo.CurrentCulture, _tr("caida.experiencia"), caida.ExperienciaPerdida)
				: _tr("caida.sin_perdida");
			_regla.Text = _tr(caida.AvisoClave);
		}
		_lienzo.QueueRedraw();
	}

	/// <summary>Coloca y dimensiona la tarjeta, centrada en la pantalla.</summary>
	private void Colocar()
	{
		// The card's height is the column's minimum height plus the top and bottom margins, so new
		// texts change it. Both sides stay 16 px short of the screen, which leaves 8 px a side: a
		// 300 px wide screen gives a 284 px card instead of 340.
		float alto = _columna.GetCombinedMinimumSize().Y
			+ _margen.GetThemeConstant("margin_top") + _margen.GetThemeConstant("margin_bottom");
		var tamano = new Vector2(Mathf.Min(Ancho, Size.X - 16f), Mathf.Min(alto, Size.Y - 16f));
		_lienzo.Size = tamano;
		// Floor keeps the card on whole pixels: (1280 - 340) / 2 = 470.
		_lienzo.Position = ((Size - tamano) / 2f).Floor();
	}
}

/*
 * Builds a touch overlay with a joystick, four round action buttons, a two-entry access tray and a
 * full-screen option menu, and turns their touches and left clicks into Godot signals on
 * MandoTactil. Each control follows one finger index at a time, or the mouse when no finger holds
 * it, so several controls can be used at once. The joystick and the buttons share the Reubicable
 * base. Holding one of them for three seconds enters a drag mode that moves it, clamped to the
 * view, and releasing saves every position and scale to a ConfigFile. At startup the defaults come
 * from the view size, then the saved layout is loaded, migrated and clamped, and each resize
 * clamps the controls again and lays out the tray.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using MelviVia.Cliente.Interfaz;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Controles;

/// <summary>
/// Mando táctil superpuesto al juego: joystick, botones de acción, bandeja de
/// accesos y menú desplegable.
///
/// Cada control se puede <b>recolocar</b> arrastrándolo con el dedo, de forma
/// independiente y con varios dedos a la vez. El modo &quot;colocar
/// controles&quot; se activa con una <i>pulsación larga (3 s)</i> sobre el control,
/// indicado con una vibración y un marco destacado; entonces el control sigue a
/// su dedo y la posición se graba en disco y se conserva entre sesiones
/// (<see cref="RutaDisposicion"/>).
/// </summary>
public partial class MandoTactil : Godot.Control
{
	/// <summary>Radio del joystick (px lógicos).</summary>
	private const float RadioJoystick = 90f;

	/// <summary>Zona muerta del joystick: por debajo de ella no emite.</summary>
	private const float ZonaMuerta = 22f;

	/// <summary>Radio del botón de habilidad.</summary>
	private const float RadioHabilidad = 46f;

	/// <summary>Radio del botón de objetivo.</summary>
	private const float RadioObjetivo = 40f;

	/// <summary>Radio del botón de la bolsa.</summary>
	private const float RadioBolsa = 36f;

	/// <summary>Radio del botón de menú.</summary>
	private const float RadioMenu = 36f;

	/// <summary>Segundos de pulsación larga antes de activar el modo de recolocar.</summary>
	private const double SegundosParaReubicar = 3.0;

	/// <summary>Fichero de disposición, en el directorio de datos del usuario.</summary>
	private const string RutaDisposicion = "user://disposicion_tactil.cfg";

	/// <summary>Identificador de la opción de tácticas en el menú desplegable.</summary>
	private const int IdTacticas = -1;

	/// <summary>Margen superior usado al colocar los controles.</summary>
	internal const float InicioFormularios = 92f;

	/// <summary>
	/// These are the five Reubicable children that get positioned, clamped, saved and loaded. The
	/// tray and the menu are laid out from the view size instead.
	/// </summary>
	internal Joystick _joystick;
	internal BotonAccion _habilidad, _objetivo, _bolsa, _menu;
	internal BandejaAccesos _bandeja;
	private MenuDesplegable _desplegable;
	/// <summary>
	/// Last value passed to EstablecerBolsaAbierta, so input is cancelled only on the
	/// closed-to-open transition.
	/// </summary>
	private bool _bolsaAbierta;

	/// <summary>
	/// Each signal relays one child event. DireccionPedida carries the Direccion as an int, and
	/// while the joystick is held it fires once per frame.
	/// </summary>
	[Signal] public delegate void DireccionPedidaEventHandler(int direccion);
	[Signal] public delegate void HabilidadPedidaEventHandler();
	[Signal] public delegate void ObjetivoPedidoEventHandler();
	[Signal] public delegate void BolsaPedidaEventHandler();
	[Signal] public delegate void AmigosPedidaEventHandler();
	[Signal] public delegate void AjustesPedidosEventHandler();
	[Signal] public delegate void MenuPedidaEventHandler();
	[Signal] public delegate void AccionMenuPedidaEventHandler(int accion);
	[Signal] public delegate void TacticasPedidasEventHandler();

	/// <summary>El menú desplegable está visible.</summary>
	internal bool MenuAbierto => _desplegable?.Visible == true;

	/// <summary>Opciones actualmente disponibles, con -1 para tácticas.</summary>
	internal System.Collections.Generic.IReadOnlyList<int> IdsMenu => _desplegable.Ids;

	/// <summary>Selecciona una opción sin simular puntero.</summary>
	internal void ElegirMenu(int id) => _desplegable.Elegir(id);

	/// <summary>Cierra el menú desplegable.</summary>
	internal void CerrarMenu() => _desplegable.Cerrar();

	public override void _Ready()
	{
		MouseFilter = Godot.Control.MouseFilterEnum.Ignore; // cada botón recibe sus propios toques
		_joystick = new Joystick(RadioJoystick, ZonaMuerta) { Nombre = "joystick" };
		_joystick.Movido += direccion => EmitSignal(SignalName.DireccionPedida, (int)direccion);
		AddChild(_joystick);
		_habilidad = new BotonAccion("⚔", RadioHabilidad) { Nombre = "habilidad" };
		_habilidad.Pulsado += () => EmitSignal(SignalName.HabilidadPedida);
		AddChild(_habilidad);
		_objetivo = new BotonAccion("◎", RadioObjetivo) { Nombre = "objetivo" };
		_objetivo.Pulsado += () => EmitSignal(SignalName.ObjetivoPedido);
		AddChild(_objetivo);
		_bolsa = new BotonAccion("▤", RadioBolsa) { Nombre = "bolsa" };
		_bolsa.Pulsado += () => EmitSignal(SignalName.BolsaPedida);
		AddChild(_bolsa);
		_menu = new BotonAccion("☰", RadioMenu) { Nombre = "menu" };
		_menu.Pulsado += () => EmitSignal(SignalName.MenuPedida);
		AddChild(_menu);
		_bandeja = new BandejaAccesos();
		// Every access value other than Amigos is routed to AjustesPedidos.
		_bandeja.Pulsado += acceso =>
		{
			if (acceso == AccesoTactil.Amigos)
			{
				EmitSignal(SignalName.AmigosPedida);
				return;
			}

			EmitSignal(SignalName.AjustesPedidos);
		};
		AddChild(_bandeja);
		_desplegable = new MenuDesplegable { Name = "menuDesplegable" };
		// Id -1 is reserved for tactics by ConfigurarMenu. Every other id is the integer value of
		// a TipoAccionHud and goes out through AccionMenuPedida.
		_desplegable.Elegido += id =>
		{
			if (id == IdTacticas)
			{
				EmitSignal(SignalName.TacticasPedidas);
				return;
			}

			EmitSignal(SignalName.AccionMenuPedida, id);
		};
		AddChild(_desplegable);
		// Order matters. The defaults are placed first because CargarDisposicion uses the current
		// positions both as the pre-migration defaults and as the fallback for missing keys. Then
		// the tray is laid out and everything is clamped once for the current size.
		ColocarPorDefecto();
		CargarDisposicion();
		DisponerBandeja();
		// Reajusta los controles cada vez que cambia el tamaño.
		Resized += AlRedimensionar;
		AlRedimensionar();
	}

	internal void ColocarPorDefecto()
	{
		// Before the first layout Size can be zero, so the viewport size is used instead.
		var tamano = Size.X > 0f && Size.Y > 0f ? Size : GetViewportRect().Size;
		var plano = PlanoPredeterminado(tamano);
		_joystick.Position = new Vector2(plano.Joystick.X, plano.Joystick.Y);
		_habilidad.Position = new Vector2(plano.Habilidad.X, plano.Habilidad.Y);
		_objetivo.Position = new Vector2(plano.Objetivo.X, plano.Objetivo.Y);
		_bolsa.Position = new Vector2(plano.Bolsa.X, plano.Bolsa.Y);
		// The menu goes to the top right: for a 1280 px view and a 72 px button, x = max(16, 1280
		// − 16 − 72) = 1192 and y = 84. The 16 px floor keeps it on screen in very narrow views.
		_menu.Position = new Vector2(Math.Max(16f, tamano.X - 16f - _menu.Size.X), 84f);
		// Si el menú se solapa con la bolsa, pasa a la izquierda y el joystick
		// baja por debajo de él.
		if (new Rect2(_menu.Position, _menu.Size).Intersects(new Rect2(_bolsa.Position, _bolsa.Size)))
		{
			// In this case the menu moves to (16, 92), and the joystick keeps its X but drops to
			// at least 92 + 72 + 12 = 176 for a 72 px menu, so the two cannot overlap.
			_menu.Position = new Vector2(16f, InicioFormularios);
			_joystick.Position = new Vector2(_joystick.Position.X,
				Math.Max(_joystick.Position.Y, _menu.Position.Y + _menu.Size.Y + 12f));
		}
	}

	/// <summary>
	/// Each round control is measured as a square with a side of twice its radius, e.g. 180 × 180
	/// for the joystick.
	/// </summary>
	private static PlanoControlesTactil PlanoPredeterminado(Vector2 tamano)
		=> DisposicionTactil.MedirControles(
			new TamanoTactil(tamano.X, tamano.Y),
			new TamanoTactil(RadioJoystick * 2f, RadioJoystick * 2f),
			new TamanoTactil(RadioHabilidad * 2f, RadioHabilidad * 2f),
			new TamanoTactil(RadioObjetivo * 2f, RadioObjetivo * 2f),
			new TamanoTactil(RadioBolsa * 2f, RadioBolsa * 2f));

	/// <summary>
	/// Uses the default plan, not the controls' current positions. The result is the strip between
	/// the joystick's right edge and the skill button's left edge, 12 px from each, running from y
	/// = 92 to 12 px above the bottom. Example: joystick at x 16 and skill at x 1100 give left = 16
	/// + 180 + 12 = 208 and width = 1100 − 12 − 208 = 880. Width and height are floored at zero.
	/// </summary>
	internal static Rect2 ZonaCentralPredeterminada(Vector2 tamano)
	{
		var plano = PlanoPredeterminado(tamano);
		const float separacion = 12f;
		float left = plano.Joystick.X + RadioJoystick * 2f + separacion;
		float width = Math.Max(0f, plano.Habilidad.X - separacion - left);
		return new Rect2(left, InicioFormularios, width, Math.Max(0f, tamano.Y - InicioFormularios - 12f));
	}

	/// <summary>Carga las opciones del menú desplegable, con las tácticas en primer lugar.</summary>
	internal void ConfigurarMenu(string textoTacticas,
		System.Collections.Generic.IReadOnlyList<(TipoAccionHud Tipo, string Texto)> opciones)
	{
		// Tactics always occupies the first slot with id -1, and the Elegido handler in _Ready
		// checks for that id.
		var datos = new System.Collections.Generic.List<(int, string)>();
		datos.Add((IdTacticas, textoTacticas));
		foreach (var (Tipo, Texto) in opciones)
		{
			datos.Add(((int)Tipo, Texto));
		}

		_desplegable.Configurar(datos);
	}

	/// <summary>
	/// Toggles the menu. Abrir does nothing while no options are configured.
	/// </summary>
	internal void MostrarMenu() { if (_desplegable.Visible) { _desplegable.Cerrar(); } else { _desplegable.Abrir(); } }
	/// <summary>
	/// The null-conditional calls let this run before _Ready has created the children. Closing the
	/// menu also resets its pending tap.
	/// </summary>
	internal void CancelarEntrada()
	{
		_joystick?.CancelarEntrada();
		_habilidad?.CancelarEntrada();
		_objetivo?.CancelarEntrada(); _bolsa?.CancelarEntrada(); _menu?.CancelarEntrada();
		_bandeja?.CancelarEntrada(); _desplegable?.Cerrar();
	}

	/// <summary>
	/// Muestra u oculta los controles según esté abierta la bolsa. Al abrirla se
	/// cancela cualquier toque en curso.
	/// </summary>
	public void EstablecerBolsaAbierta(bool abierta)
	{
		// Cancelling only on the transition stops held directions and half-finished taps from
		// carrying over while the bag is open. Repeated calls with true do not cancel again.
		if (abierta && !_bolsaAbierta)
		{
			CancelarEntrada();
		}

		_bolsaAbierta = abierta;
		var visibilidad = DisposicionTactil.VisibilidadConBolsa(abierta);
		_joystick.Visible = visibilidad.Joystick;
		_habilidad.Visible = visibilidad.Habilidad;
		_objetivo.Visible = visibilidad.Objetivo;
		_bolsa.Visible = visibilidad.Bolsa;
		// The tray and the menu button are hidden whenever the bag is open, whatever
		// VisibilidadConBolsa returns for the tray.
		_bandeja.Visible = visibilidad.Bandeja && !abierta;
		_menu.Visible = !abierta;
	}

	// --- Disposición ----------------------------------------------------------

	/// <summary>
	/// Guarda la posición y la escala actuales de cada control reubicable.
	/// </summary>
	public void GuardarDisposicion()
	{
		var cfg = new ConfigFile();
		// CargarDisposicion treats version 4 as current. Any other stored value makes it migrate
		// the layout and rewrite the file.
		cfg.SetValue("tactil", "version", 4);
		foreach (var c in new Reubicable[] { _joystick, _habilidad, _objetivo, _bolsa, _menu })
		{
			// Each position is clamped before writing, which also moves the live control. The file
			// therefore holds positions that fit the view size at save time.
			c.Position = Sujetar(c, c.Position);
			cfg.SetValue("tactil", c.Nombre + "_x", c.Position.X);
			cfg.SetValue("tactil", c.Nombre + "_y", c.Position.Y);
			cfg.SetValue("tactil", c.Nombre + "_escala", c.Escala);
		}

		cfg.Save(RutaDisposicion);
	}

	/// <summary>Carga la última disposición guardada, si hay una.</summary>
	private void CargarDisposicion()
	{
		var cfg = new ConfigFile();
		// A missing or unreadable file leaves the ColocarPorDefecto positions untouched and writes
		// nothing.
		if (cfg.Load(RutaDisposicion) != Godot.Error.Ok)
		{
			return;
		}

		int version = (int)cfg.GetValue("tactil", "version", 0);
		bool debeGuardar = version != 4;
		foreach (var c in new Reubicable[] { _joystick, _habilidad, _objetivo, _bolsa, _menu })
		{
			// The migration receives the current position, set by ColocarPorDefecto, with scale 1
			// as its default. Missing keys fall back to those same values.
			var predeterminado = new EstadoControlTactil(
				new PuntoTactil(c.Position.X, c.Position.Y), 1f);
			var guardado = new EstadoControlTactil(
				new PuntoTactil(
					(float)cfg.GetValue("tactil", c.Nombre + "_x", c.Position.X),
					(float)cfg.GetValue("tactil", c.Nombre + "_y", c.Position.Y)),
				(float)cfg.GetValue("tactil", c.Nombre + "_escala", 1f));
			var migrado = DisposicionTactil.MigrarControl(version, predeterminado, guardado);
			float scale = migrado.Escala;
			// The scale is corrected before assignment because the Escala setter throws on
			// non-positive or non-finite values. For example, a stored 2.0 becomes 1.5, NaN or 0
			// becomes 1, and 0.8 is kept. The scale is applied before positioning so Sujetar
			// clamps with the scaled size.
			c.Escala = float.IsFinite(scale) && scale > 0f
				? Math.Clamp(scale, 0.65f, 1.5f)
				: 1f;
			var deseada = new Vector2(migrado.Posicion.X, migrado.Posicion.Y);
			c.Position = Sujetar(c, deseada);
			// The file is rewritten if the version differed, if clamping moved a control or if a
			// scale had to be corrected. The next load then starts from the corrected values.
			debeGuardar = debeGuardar
				|| !c.Position.IsEqualApprox(deseada)
				|| !Mathf.IsEqualApprox(c.Escala, scale);
		}

		if (debeGuardar)
		{
			GuardarDisposicion();
		}
	}

	// --- Redimensionado ---------------------------------------------------------

	/// <summary>Mantiene los controles dentro de la vista al cambiar de tamaño.</summary>
	internal void AlRedimensionar()
	{
		foreach (var c in new Reubicable[] { _joystick, _habilidad, _objetivo, _bolsa, _menu })
		{
			// Each relocatable control is clamped again for the new size, and the tray is
			// recomputed from scratch.
			c.Position = Sujetar(c, c.Position);
		}

		DisponerBandeja();
	}

	/// <summary>
	/// Ajusta la posición de un control para que quede dentro de la vista, usando
	/// su tamaño actual, su tamaño base escalado o su tamaño mínimo.
	/// </summary>
	private Vector2 Sujetar(Reubicable control, Vector2 posicion)
	{
		// As in ColocarPorDefecto, the viewport size is used until the overlay has been laid out.
		var p = Size;
		if (p.X <= 0f || p.Y <= 0f) { p = GetViewportRect().Size; }
		var t = control.Size;
		// If the control's own Size is still zero, the base size times the scale is tried next,
		// then CustomMinimumSize. For example, a 92 px base at scale 1.5 gives 138 px.
		if (t.X <= 0f || t.Y <= 0f) { t = control.TamanoBase * control.Escala; }
		if (t.X <= 0f || t.Y <= 0f) { t = control.CustomMinimumSize; }
		var c = DisposicionTactil.Sujetar(
			new PuntoTactil(posicion.X, posicion.Y), new TamanoTactil(p.X, p.Y),
			new TamanoTactil(t.X, t.Y), 1f, 16f);
		return new Vector2(c.X, c.Y);
	}

	private void DisponerBandeja()
	{
		var tamaño = Size;
		if (tamaño.X <= 0f || tamaño.Y <= 0f) { tamaño = GetViewportRect().Size; }
		// With no usable size the tray is left as it was. Before its first Aplicar it draws
		// nothing and matches no hits.
		if (tamaño.X <= 0f || tamaño.Y <= 0f) { return; }
		var plano = DisposicionTactil.MedirBandeja(new TamanoTactil(tamaño.X, tamaño.Y), 16f);
		_bandeja.Aplicar(plano);
	}

	// --- Control reubicable --------------------------------------------------

	/// <summary>
	/// Control que se puede recolocar tras una pulsación larga, arrastrándolo
	/// con el dedo.
	/// </summary>
	public abstract partial class Reubicable : Godot.Control
	{
		/// <summary>Tamaño de diseño antes de aplicar <see cref="Escala"/>.</summary>
		private Vector2 _tamanoBase;

		/// <summary>Indica si ya se fijó <see cref="_tamanoBase"/>.</summary>
		private bool _tamanoBaseInicializado;

		/// <summary>
		/// Before a base size is set this only records the factor; InicializarTamano applies it
		/// later.
		/// </summary>
		private float _escala = 1f;

		/// <summary>Factor de escala del control; debe ser positivo y finito.</summary>
		public float Escala
		{
			get => _escala;
			set
			{
				if (value <= 0f || !float.IsFinite(value))
				{
					throw new ArgumentOutOfRangeException(nameof(value));
				}
				// Near-equal values return early and skip the resize and redraw.
				if (Mathf.IsEqualApprox(_escala, value))
				{
					return;
				}

				// Conserva el centro del control al cambiar la escala.
				var centro = Position + Size / 2f;
				_escala = value;
				// Before InicializarTamano there is no base size, so only the factor is stored.
				if (_tamanoBaseInicializado)
				{
					// The minimum size is cleared so it cannot hold the control larger than the
					// scaled size. Example: a 92 × 92 button going from scale 1 to 1.5 becomes 138
					// × 138 and moves by −23 on each axis, so its centre stays put.
					CustomMinimumSize = Vector2.Zero;
					Size = _tamanoBase * _escala;
					PivotOffset = Size / 2f;
					Position = centro - Size / 2f;
				}
				QueueRedraw();
			}
		}

		/// <summary>Tamaño base, o el tamaño actual si aún no se ha fijado.</summary>
		internal Vector2 TamanoBase => _tamanoBaseInicializado ? _tamanoBase : Size;

		/// <summary>
		/// Fija el tamaño base del control y aplica la escala actual.
		/// </summary>
		protected void InicializarTamano(Vector2 tamano)
		{
			if (tamano.X <= 0f || tamano.Y <= 0f)
			{
				throw new ArgumentOutOfRangeException(nameof(tamano));
			}

			_tamanoBase = tamano;
			_tamanoBaseInicializado = true;
			// The stored scale is applied here, so a scale set before _Ready takes effect once the
			// size is known.
			Size = tamano * _escala;
			CustomMinimumSize = Vector2.Zero;
			PivotOffset = Size / 2f;
		}

		/// <summary>Tiempo que lleva el dedo pulsado sobre el control.</summary>
		private double _pulsadoDesde;
		/// <summary>
		/// Records whether the previous frame had the finger inside, so the timer restarts from
		/// zero on each new hold.
		/// </summary>
		private bool _dedoDentro;

		/// <summary>Nombre en la disposición guardada.</summary>
		public string Nombre { get; init; } = "";

		/// <summary>Mientras esto sea cierto, el control sigue al dedo (modo colocar).</summary>
		protected bool Reubicando;

		/// <summary>
		/// Subclasses call this once per frame. While dedoDentro stays true, delta accumulates. At
		/// 60 fps the 3 s threshold is reached after about 180 frames, and then Reubicando is set
		/// and the device vibrates for 60 ms, once. False resets the timer but leaves Reubicando
		/// alone; only CancelarPulsacion clears it.
		/// </summary>
		protected void ActualizarPulsacionLarga(double delta, bool dedoDentro)
		{
			if (!dedoDentro)
			{
				_pulsadoDesde = 0d;
				_dedoDentro = false;
				return;
			}

			if (!_dedoDentro)
			{
				_dedoDentro = true;
				_pulsadoDesde = 0d;
			}

			_pulsadoDesde += delta;
			if (_pulsadoDesde >= SegundosParaReubicar && !Reubicando)
			{
				Reubicando = true;
				Godot.Input.VibrateHandheld(60);
			}
		}

		protected void MoverReubicacion(Vector2 desplazamiento)
		{
			// Adds the drag's relative movement and clamps the result to the view through the
			// parent. GetParent<MandoTactil> requires that parent type.
			Position = GetParent<MandoTactil>().Sujetar(this, Position + desplazamiento);
		}

		/// <summary>
		/// Clears the timer and ends relocation. Each subclass calls this from its own
		/// CancelarEntrada.
		/// </summary>
		protected void CancelarPulsacion()
		{
			_pulsadoDesde = 0d;
			_dedoDentro = false;
			Reubicando = false;
		}
	}

	/// <summary>
	/// Joystick virtual: se calcula el desplazamiento del dedo respecto al centro
	/// y se cuantiza a 8 direcciones. Emite la dirección mientras se sostenga.
	/// </summary>
	public sealed partial class Joystick : Reubicable
	{
		[Signal] public delegate void MovidoEventHandler(Direccion direccion);

		/// <summary>
		/// Null while the offset is inside the dead zone or no input is active.
		/// </summary>
		public Direccion? Actual { get; private set; }
		private float _radio, _zonaMuerta;
		/// <summary>
		/// True only while the current hold started inside the dead zone and has not produced a
		/// direction yet. A long press on the centre can relocate the joystick, but steering never
		/// does.
		/// </summary>
		private bool _puedeReubicar;
		private bool _activo;
		/// <summary>
		/// Touch index that owns the joystick, or -1 when idle or driven by the mouse.
		/// </summary>
		private int _dedo;

		public Joystick(float radio, float zonaMuerta)
		{
			_radio = radio;
			_zonaMuerta = zonaMuerta;
			_dedo = -1;
		}

		public override void _Ready()
		{
			InicializarTamano(Vector2.One * _radio * 2f);
		}

		public override void _Process(double delta)
		{
			// The hold timer runs only while _puedeReubicar is set, so steering in any direction
			// resets it.
			ActualizarPulsacionLarga(delta, _activo && _puedeReubicar);
			QueueRedraw();
			// The direction is emitted on every frame while held, not only when it changes.
			// Nothing is emitted while the joystick is hidden.
			if (Visible && _activo && Actual is { } d)
			{
				EmitSignal(SignalName.Movido, (int)d);
			}
		}

		public override void _GuiInput(InputEvent evento)
		{
			switch (evento)
			{
				// This case is checked before the release case, so a cancelled touch only resets
				// state and never saves the layout.
				case InputEventScreenTouch t when t.Canceled && t.Index == _dedo:
					CancelarEntrada();
					return;
				// Only the first finger is taken. Further touches on the joystick are ignored
				// until it is released or cancelled.
				case InputEventScreenTouch t when t.Pressed && !t.Canceled && !_activo:
					_activo = true;
					_dedo = t.Index;
					// Event positions are local to the control, so subtracting half the size gives
					// the offset from the centre.
					Actual = DireccionDe(t.Position - Size / 2f);
					_puedeReubicar = Actual is null;
					return;
				// Releasing while relocating saves the whole layout, and then all state is reset.
				case InputEventScreenTouch t when !t.Pressed && t.Index == _dedo:
					if (Reubicando)
					{
						GetParent<MandoTactil>().GuardarDisposicion();
					}
					CancelarEntrada();
					return;
				// While relocating, the finger moves the joystick instead of steering.
				case InputEventScreenDrag t when t.Index == _dedo:
					if (Reubicando)
					{
						MoverReubicacion(t.Relative);
						return;
					}
					Actual = DireccionDe(t.Position - Size / 2f);
					if (Actual is not null)
					{
						_puedeReubicar = false;
					}
					return;
				// The mouse is used only when no finger owns the joystick, so it cannot take over
				// an active touch.
				case InputEventMouseButton { ButtonIndex: MouseButton.Left } m when _dedo < 0:
					_activo = m.Pressed;
					if (m.Pressed)
					{
						Actual = DireccionDe(m.Position - Size / 2f);
						_puedeReubicar = Actual is null;
					}
					else
					{
						if (Reubicando)
						{
							GetParent<MandoTactil>().GuardarDisposicion();
						}
						CancelarEntrada();
					}
					return;
				case InputEventMouseMotion m when _activo && _dedo < 0:
					if (Reubicando)
					{
						MoverReubicacion(m.Relative);
						return;
					}
					Actual = DireccionDe(m.Position - Size / 2f);
					if (Actual is not null)
					{
						_puedeReubicar = false;
					}
					return;
			}
		}

		/// <summary>
		/// Also resets the inherited long-press state, which ends relocation mode.
		/// </summary>
		internal void CancelarEntrada()
		{
			_activo = false;
			_dedo = -1;
			_puedeReubicar = false;
			Actual = null;
			CancelarPulsacion();
			QueueRedraw();
		}

		/// <summary>Desplazamiento → una de 8 direcciones; nada dentro de la zona muerta.</summary>
		private Direccion? DireccionDe(Vector2 desplazamiento)
		{
			// The dead zone scales with the control: at scale 1.5 it is 33 px. Example: an offset
			// of (30, 30) has length 42.4 and angle 45°, giving sector round(45/45) = 1, which is
			// Sureste because screen Y grows downward.
			if (desplazamiento.Length() < _zonaMuerta * Escala) return null;
			float grados = Mathf.RadToDeg(Mathf.Atan2(desplazamiento.Y, desplazamiento.X));
			if (grados < 0f) grados += 360f;
			// Rounding centres each sector on a multiple of 45°. Angles from 337.5° up round to 8,
			// and % 8 folds that back to 0 (Este).
			int sector = (int)Math.Round(grados / 45f) % 8;
			return sector switch
			{
				0 => Direccion.Este,
				1 => Direccion.Sureste,
				2 => Direccion.Sur,
				3 => Direccion.Suroeste,
				4 => Direccion.Oeste,
				5 => Direccion.Noroeste,
				6 => Direccion.Norte,
				_ => Direccion.Noreste
			};
		}

		public override void _Draw()
		{
			var c = Size / 2f;
			// The ring is gold while relocating and faint white otherwise.
			var borde = Reubicando ? new Color(1f, 0.8f, 0.3f, 0.9f) : new Color(1f, 1f, 1f, 0.28f);
			DrawArc(c, _radio * Escala, 0f, Mathf.Tau, 32, borde, 3f);
			// The inner ring, drawn at half the outer alpha, marks the dead zone.
			DrawArc(c, _zonaMuerta * Escala, 0f, Mathf.Tau, 16, borde with { A = borde.A * 0.5f}, 2f);
			// Indicador de la dirección actual.
			if (Actual is not { } d) return;
			var vector = VectorDe(d);
			// The line reaches 80% of the scaled radius in the current direction.
			DrawLine(c, c + vector * _radio * 0.8f * Escala, new Color(0.4f, 0.8f, 1f, 0.85f), 6f);
		}

		/// <summary>
		/// Diagonals are normalised so the indicator has the same length in all eight directions.
		/// </summary>
		private static Vector2 VectorDe(Direccion d) => d switch
		{
			Direccion.Norte => Vector2.Up,
			Direccion.Sur => Vector2.Down,
			Direccion.Este => Vector2.Right,
			Direccion.Oeste => Vector2.Left,
			Direccion.Noreste => new Vector2(1, -1).Normalized(),
			Direccion.Sureste => new Vector2(1, 1).Normalized(),
			Direccion.Suroeste => new Vector2(-1, 1).Normalized(),
			_ => new Vector2(-1, -1).Normalized()
		};
	}

	/// <summary>
	/// Botón de acción que, al mantenerse unos segundos, se vuelve reubicable:
	/// el propio dedo pasa a arrastrarlo hasta fijar su nueva posición.
	/// </summary>
	public sealed partial class BotonAccion : Reubicable
	{
		[Signal] public delegate void PulsadoEventHandler();

		private string _simbolo;
		private float _radio;
		/// <summary>Hay un toque en curso sobre el botón.</summary>
		private bool _dentro;
		/// <summary>
		/// Touch index holding the button, or -1 when idle or pressed with the mouse.
		/// </summary>
		private int _dedo;

		public BotonAccion(string simbolo, float radio)
		{
			_simbolo = simbolo;
			_radio = radio;
			_dedo = -1;
		}

		public override void _Ready()
		{
			InicializarTamano(Vector2.One * _radio * 2f);
		}

		public override void _Process(double delta)
		{
			// The hold timer runs for as long as a press is active. Holding the button for 3 s
			// therefore enters relocation instead of firing.
			ActualizarPulsacionLarga(delta, _dentro);
			if (Reubicando)
			{
				// Redrawn every frame only while relocating; press and release queue their own
				// redraws.
				QueueRedraw();
			}
		}

		public override void _GuiInput(InputEvent evento)
		{
			switch (evento)
			{
				// As in the joystick, a cancelled touch is handled before the release case.
				case InputEventScreenTouch t when t.Canceled && t.Index == _dedo:
					CancelarEntrada();
					return;
				case InputEventScreenTouch t when t.Pressed && !t.Canceled && !_dentro:
					_dedo = t.Index;
					_dentro = true;
					QueueRedraw();
					return;
				// A mouse press sets _dedo to -1, so only a mouse release can end it.
				case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } m when !_dentro:
					_dedo = -1; _dentro = true; QueueRedraw(); return;
				case InputEventScreenTouch t when !t.Pressed && t.Index == _dedo:
				// Pulsado fires on release unless the hold reached relocation mode. In that case
				// the layout is saved instead.
				case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } m when _dedo < 0:
					if (_dentro && !Reubicando)
					{
						EmitSignal(SignalName.Pulsado);
					}
					if (Reubicando)
					{
						GetParent<MandoTactil>().GuardarDisposicion();
					}
					CancelarEntrada();
					return;
				case InputEventScreenDrag t when Reubicando && t.Index == _dedo:
					MoverReubicacion(t.Relative);
					return;
				case InputEventMouseMotion m when Reubicando && _dentro && _dedo < 0:
					MoverReubicacion(m.Relative);
					return;
			}
		}

		internal void CancelarEntrada()
		{
			_dentro = false; _dedo = -1; CancelarPulsacion(); QueueRedraw();
		}

		public override void _Draw()
		{
			var c = Size / 2f;
			var borde = Reubicando
				? new Color(1f, 0.8f, 0.3f, 0.9f)
				: _dentro ? new Color(0.5f, 0.85f, 1f, 0.6f) : new Color(1f, 1f, 1f, 0.3f);
			// A filled disc at 35% of the ring's alpha plus the ring itself, both sized by the
			// scale.
			DrawCircle(c, _radio * Escala, borde with { A = borde.A * 0.35f});
			DrawArc(c, _radio * Escala, 0f, Mathf.Tau, 28, borde, 3f);
			var fuente = ThemeDB.FallbackFont;
			var tam = fuente.GetStringSize(_simbolo, Godot.HorizontalAlignment.Center, -1, 28);
			// The symbol is drawn at size 28, centred on the button. The 0.35 × height term moves
			// the baseline down so the glyph sits near the middle.
			DrawString(fuente, c - tam / 2f + new Vector2(0f, tam.Y * 0.35f),
				_simbolo, Godot.HorizontalAlignment.Center, -1, 28, new Color(1f, 1f, 1f, 0.85f));
		}
	}
}

public partial class MandoTactil
{
	/// <summary>Menú de botones grandes desplegado sobre el juego.</summary>
	private sealed partial class MenuDesplegable : Godot.Control
	{
		private const int TamanoLetra = 18;
		internal event Action<int> Elegido;

		private PlanoMenuTactil _plano;
		private readonly System.Collections.Generic.List<(int Id, Godot.Label Texto)> _opciones = new();
		private Godot.StyleBox _estiloPanel;
		private Godot.StyleBoxFlat _estiloBoton, _estiloPulsado;
		/// <summary>
		/// Index of the button under the initial press, or null. It is drawn highlighted and
		/// compared on release.
		/// </summary>
		private System.Nullable<int> _pulsado;
		/// <summary>
		/// Where the press started. On release it decides whether the tap happened entirely outside
		/// the panel.
		/// </summary>
		private Vector2 _inicio;
		private bool _activo;
		private int _dedo = -1;

		public override void _Ready()
		{
			Visible = false;
			// Together with AcceptEvent in _GuiInput, this keeps pointer events from passing
			// through the menu while it is open.
			MouseFilter = Godot.Control.MouseFilterEnum.Stop;
			SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
			_estiloPanel = Interfaz.TemaOrnamentado.CrearEstiloRanura(Godot.Colors.White);
			_estiloBoton = new Godot.StyleBoxFlat
			{
				BgColor = new Godot.Color(0.07f, 0.08f, 0.09f, 0.96f),
				BorderColor = new Godot.Color(0.55f, 0.42f, 0.24f, 1f),
			};
			_estiloBoton.SetBorderWidthAll(2);
			_estiloBoton.SetCornerRadiusAll(4);
			// A shallow copy of the button style; only the background changes for the pressed
			// state.
			_estiloPulsado = (Godot.StyleBoxFlat)_estiloBoton.Duplicate(false);
			_estiloPulsado.BgColor = new Godot.Color(0.24f, 0.18f, 0.1f, 0.98f);
			// The layout is redone on every resize, since the FullRect anchors follow the parent.
			Resized += Disponer;
		}

		internal void Configurar(System.Collections.Generic.IReadOnlyList<(int Id, string Texto)> opciones)
		{
			// Old labels are freed and replaced, so repeated calls do not accumulate children.
			foreach (var old in _opciones) { old.Texto.QueueFree(); }
			_opciones.Clear();
			foreach (var (Id, Texto) in opciones)
			{
				// The full text is also kept in TooltipText. Disponer reads it from there because
				// it may replace Text with a two-line version.
				var label = new Godot.Label
				{
					Text = Texto,
					TooltipText = Texto,
					HorizontalAlignment = Godot.HorizontalAlignment.Center,
					VerticalAlignment = Godot.VerticalAlignment.Center,
					MouseFilter = Godot.Control.MouseFilterEnum.Ignore
				};
				label.AddThemeFontSizeOverride("font_size", TamanoLetra);
				label.AddThemeColorOverride("font_color", HudMaqueta.TonoTextoCuerpo);
				AddChild(label);
				_opciones.Add((Id, label));
			}
			Disponer();
		}

		/// <summary>
		/// Returns a fresh array built from the option list.
		/// </summary>
		internal IReadOnlyList<int> Ids => _opciones.Select(o => o.Id).ToArray();

		internal void Elegir(int id)
		{
			// The menu closes before the event fires, so a handler sees it already closed.
			Cerrar();
			Elegido?.Invoke(id);
		}

		internal void Abrir()
		{
			if (_opciones.Count == 0) { return; }
			Visible = true;
			Disponer();
		}

		internal void Cerrar()
		{
			Visible = false;
			CancelarEntrada();
		}

		internal void CancelarEntrada()
		{
			_pulsado = null;
			_activo = false;
			_dedo = -1;
			QueueRedraw();
		}

		private void Disponer()
		{
			var tamaño = Size;
			if (tamaño.X <= 0f || tamaño.Y <= 0f) { tamaño = GetViewportRect().Size; }
			// Without a size or options nothing is laid out and _plano keeps its previous value.
			// Before the first layout it is null, which disables hit tests and drawing.
			if (tamaño.X <= 0f || tamaño.Y <= 0f || _opciones.Count == 0) { return; }
			_plano = DisposicionTactil.MedirMenuDesplegable(
				new TamanoTactil(tamaño.X, tamaño.Y), _opciones.Count, 16f);
			for (int i = 0; i < _opciones.Count; i++)
			{
				var caja = _plano.Botones[i];
				var label = _opciones[i].Texto;
				// The label is inset 6 px on each side and 2 px at top and bottom within its
				// button box.
				float ancho = caja.Ancho - 12f;
				var original = label.TooltipText;
				var fuente = label.GetThemeFont("font");
				var medida = fuente.GetStringSize(original, Godot.HorizontalAlignment.Left, -1f, TamanoLetra);
				// The text is measured at size 18 from the unwrapped original, so a label that
				// wrapped once can unwrap after a resize.
				label.Text = medida.X > ancho ? PartirEnDos(original) : original;
				label.Position = new Vector2(caja.X + 6f, caja.Y + 2f);
				label.Size = new Vector2(ancho, caja.Alto - 4f);
			}
			QueueRedraw();
		}

		/// <summary>Parte el texto en dos líneas por el espacio más cercano al centro.</summary>
		private static string PartirEnDos(string texto)
		{
			// Picks the space nearest the middle; ties keep the earlier space because the
			// comparison is strict. Example: "abc de fgh" has length 10 and middle 5, with spaces
			// at 3 and 6, so it splits at 6 into "abc de" and "fgh". Text with no space comes back
			// unchanged.
			int mitad = texto.Length / 2;
			int separador = -1;
			for (int i = 0; i < texto.Length; i++)
			{
				if (texto[i] != ' ')
				{
					continue;
				}

				if (separador < 0 || System.Math.Abs(i - mitad) < System.Math.Abs(separador - mitad))
				{
					separador = i;
				}
			}
			return separador < 0
				? texto
				: texto[..separador] + "\n" + texto[(separador + 1)..];
		}

		public override void _GuiInput(Godot.InputEvent evento)
		{
			switch (evento)
			{
				case Godot.InputEventScreenTouch t when t.Canceled && _activo && t.Index == _dedo:
					CancelarEntrada();
					break;
				case Godot.InputEventScreenTouch t when t.Pressed && !t.Canceled && !_activo:
					Empezar(t.Position, t.Index);
					break;
				case Godot.InputEventScreenTouch t when !t.Pressed && _activo && t.Index == _dedo:
					Terminar(t.Position);
					break;
				case Godot.InputEventMouseButton { ButtonIndex: Godot.MouseButton.Left } t when t.Pressed && !_activo:
					Empezar(t.Position, -1);
					break;
				case Godot.InputEventMouseButton { ButtonIndex: Godot.MouseButton.Left } t when !t.Pressed && _activo && _dedo < 0:
					Terminar(t.Position);
					break;
			}
			// Every pointer event is consumed here, including drags and motion that the cases
			// above do not handle.
			if (evento is Godot.InputEventScreenTouch or Godot.InputEventScreenDrag
				or Godot.InputEventMouseButton or Godot.InputEventMouseMotion)
			{
				AcceptEvent();
			}
		}

		private void Empezar(Vector2 punto, int dedo)
		{
			_activo = true;
			_dedo = dedo;
			_inicio = punto;
			_pulsado = IndiceEn(punto);
			QueueRedraw();
		}

		private void Terminar(Vector2 punto)
		{
			int? actual = IndiceEn(punto);
			// The menu closes only when both the press and the release lie outside the panel. A
			// drag that starts on a button and ends outside only cancels.
			bool fuera = _plano is not null && !Contiene(_plano.Panel, _inicio) && !Contiene(_plano.Panel, punto);
			// A tap selects only if it is released over the button it started on. Pressing option
			// 2 and releasing on option 3 selects nothing, and the menu stays open.
			if (actual is int encima && encima == _pulsado)
			{
				Elegir(_opciones[encima].Id);
			}
			else if (fuera)
			{
				Cerrar();
			}
			else
			{
				CancelarEntrada();
			}
		}

		private int? IndiceEn(Vector2 punto)
		{
			// Returns the first button whose box contains the point, edges included, or null
			// before any layout.
			if (_plano is null) { return null; }
			for (int i = 0; i < _plano.Botones.Count; i++)
			{
				if (Contiene(_plano.Botones[i], punto)) { return i; }
			}
			return null;
		}

		private static bool Contiene(CajaTactil caja, Vector2 punto)
			=> punto.X >= caja.X && punto.X <= caja.Derecha && punto.Y >= caja.Y && punto.Y <= caja.Abajo;

		private static Rect2 Rect(CajaTactil caja) => new(caja.X, caja.Y, caja.Ancho, caja.Alto);

		public override void _Draw()
		{
			if (_plano is null) { return; }
			DrawRect(new Rect2(Vector2.Zero, Size), new Color(0f, 0f, 0f, 0.35f));
			DrawStyleBox(_estiloPanel, Rect(_plano.Panel));
			for (int i = 0; i < _plano.Botones.Count; i++)
			{
				DrawStyleBox(i == _pulsado ? _estiloPulsado : _estiloBoton, Rect(_plano.Botones[i]));
			}
		}
	}

	/// <summary>Bandeja con los accesos a Amigos y Ajustes. El remate ocupa 13/110 del ancho.</summary>
	internal sealed partial class BandejaAccesos : Godot.Control
	{
		/// <summary>
		/// Source regions inside the tray texture: a 13 × 61 end cap and a 97 × 61 strip holding
		/// the buttons.
		/// </summary>
		private static readonly Rect2 FuenteRemate = new(0f, 0f, 13f, 61f);
		private static readonly Rect2 FuenteBotones = new(106f, 0f, 97f, 61f);
		private Godot.Texture2D _textura;
		private PlanoBandejaTactil _plano;
		private int _dedo = -1;
		private System.Nullable<AccesoTactil> _pulsado;
		private bool _activo;
		internal event System.Action<AccesoTactil> Pulsado;

		public override void _Ready()
		{
			MouseFilter = Godot.Control.MouseFilterEnum.Stop;
			TextureFilter = Godot.CanvasItem.TextureFilterEnum.Nearest;
			// A failed load throws here at startup.
			_textura = Godot.GD.Load<Godot.Texture2D>(
				"res://Arte/interfaz/bandeja_utilidades_referencia.png")
				?? throw new InvalidOperationException("No se pudo cargar la bandeja táctil autorizada.");
		}

		internal void Aplicar(PlanoBandejaTactil plano)
		{
			_plano = plano;
			// Marco is in overlay coordinates, and the tray moves and resizes to fit it. AccesoEn
			// and _Draw later shift the button boxes by Marco into local coordinates.
			Position = new Vector2(plano.Marco.X, plano.Marco.Y);
			Size = new Vector2(plano.Marco.Ancho, plano.Marco.Alto);
			QueueRedraw();
		}

		public override void _GuiInput(Godot.InputEvent evento)
		{
			switch (evento)
			{
				case Godot.InputEventScreenTouch t when t.Canceled && _activo && t.Index == _dedo:
					CancelarEntrada(); AcceptEvent(); break;
				case Godot.InputEventScreenTouch t when t.Pressed && !t.Canceled && !_activo:
					_activo = true; _dedo = t.Index; Procesar(t.Position, true); AcceptEvent(); break;
				case Godot.InputEventScreenTouch t when !t.Pressed && _activo && t.Index == _dedo:
					Procesar(t.Position, false); AcceptEvent(); break;
				case Godot.InputEventMouseButton { ButtonIndex: Godot.MouseButton.Left } t when t.Pressed && !_activo:
					_activo = true; _dedo = -1; Procesar(t.Position, true); AcceptEvent(); break;
				case Godot.InputEventMouseButton { ButtonIndex: Godot.MouseButton.Left } t when !t.Pressed && _activo && _dedo < 0:
					Procesar(t.Position, false); AcceptEvent(); break;
				// Remaining touches and left clicks are consumed so they do not reach controls
				// below.
				case Godot.InputEventScreenTouch:
				case Godot.InputEventMouseButton { ButtonIndex: Godot.MouseButton.Left }:
					AcceptEvent(); break;
			}
		}

		/// <summary>
		/// A press records the access under the point. A release fires Pulsado only if it lands on
		/// that same access, and then resets.
		/// </summary>
		private void Procesar(Vector2 punto, bool presionado)
		{
			var acceso = AccesoEn(punto);
			if (presionado) { _pulsado = acceso; }
			else
			{
				if (acceso is AccesoTactil a && a == _pulsado) { Pulsado?.Invoke(a); }
				CancelarEntrada();
			}
			QueueRedraw();
		}

		internal void CancelarEntrada()
		{
			_pulsado = null; _activo = false; _dedo = -1; QueueRedraw();
		}

		private AccesoTactil? AccesoEn(Vector2 punto)
		{
			if (_plano is null) return null;
			foreach (var p in _plano.Botones)
			{
				// Plan boxes are in overlay coordinates while events are local, so the tray origin
				// is subtracted.
				var r = new Rect2(p.Caja.X - _plano.Marco.X, p.Caja.Y - _plano.Marco.Y, p.Caja.Ancho, p.Caja.Alto);
				if (r.HasPoint(punto)) return p.Acceso;
			}
			return null;
		}


		public override void _Draw()
		{
			if (_plano is null || _textura is null) return;
			// The end cap takes 13/110 of the tray width. For example, a 220 px tray gets a 26 px
			// cap and a 194 px button strip, each stretched from its source region.
			float remate = Mathf.Round(Size.X * 13f / 110f);
			DrawTextureRectRegion(_textura, new Rect2(Vector2.Zero, new Vector2(remate, Size.Y)), FuenteRemate);
			DrawTextureRectRegion(_textura, new Rect2(remate, 0f, Size.X - remate, Size.Y), FuenteBotones);
			if (_pulsado is not AccesoTactil acceso || _plano is null) return;
			// First finds a match because _pulsado only ever comes from AccesoEn, which returns
			// accesses taken from this plan's buttons.
			var boton = _plano.Botones.First(b => b.Acceso == acceso);
			DrawRect(new Rect2(
				boton.Caja.X - _plano.Marco.X, boton.Caja.Y - _plano.Marco.Y, boton.Caja.Ancho, boton.Caja.Alto),
				new Color(0.75f, 0.58f, 0.3f, 0.16f));
		}
	}
}

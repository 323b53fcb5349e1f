using System;
using System.Collections.Generic;
using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Pantalla propia para personalizar el aspecto, hecha del lenguaje del resto del Hud: el retrato
/// a la izquierda, que se puede girar, y a la derecha una fila de muestras de color por cada pieza
/// configurable del personaje. Lo editado se previsualiza en vivo hasta guardarlo o restablecerlo.
/// </summary>
public partial class PanelPersonalizar : Control, IPanelHud
{
    // Se presenta en 738x451 —el mismo marco que Social/Ajustes/Rotura— y todo se coloca en sus
    // coordenadas, escalado y centrado.
    internal static readonly Vector2 TamanoDiseno = PanelAmigos.TamanoDiseno;

    static readonly Color Marfil = new("e3eff7");
    static readonly Color MarfilTenue = new("afc2cf");
    static readonly Color FondoPanel = new("0c141beF");
    static readonly Color BordePanel = new("4d697d");

    /// <summary>
    /// Los ocho rumbos del retrato, en el orden en que los recorren las flechas.
    /// </summary>
    static readonly Direccion[] Giro =
    {
        Direccion.Este, Direccion.Sureste, Direccion.Sur, Direccion.Suroeste,
        Direccion.Oeste, Direccion.Noroeste, Direccion.Norte, Direccion.Noreste,
    };

    private ConexionServidor _conexion = null!;
    private Func<string, string> _tr = null!;
    private BancoDeSprites _sprites = null!;
    private Action<AparienciaPersonaje?> _vistaPrevia = null!;

    private Control _superficie = null!;
    private VBoxContainer _filas = null!;
    private Label _estado = null!;
    private Button _guardar = null!;
    private Button _restablecer = null!;
    private RetratoPersonaje _vista = null!;

    private ModeloPersonalizar? _modelo;
    private HojaSprites? _hoja;
    private int _giro;

    /// <summary>
    /// Hay un guardado pedido sin respuesta: los botones quedan bloqueados hasta la confirmación
    /// o el rechazo.
    /// </summary>
    private bool _esperando;

    // Por cada pieza, en el orden de las filas, sus muestras con el color que representan, para
    // marcar la elegida.
    private readonly List<List<(Button Boton, int Color)>> _selectores = new();

    /// <summary>Se pulsó la "x" del panel.</summary>
    public event Action? CierreSolicitado;

    /// <summary>
    /// Prepara el panel. <paramref name="vistaPrevia"/> recibe lo editado y <c>null</c> al
    /// ocultarse el panel.
    /// </summary>
    public void Configurar(ConexionServidor conexion, Func<string, string> traducir, BancoDeSprites sprites,
                           Action<AparienciaPersonaje?> vistaPrevia)
    {
        _conexion = conexion;
        _tr = traducir;
        _sprites = sprites;
        _vistaPrevia = vistaPrevia;
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        Construir();
        Resized += AjustarEscala;
        // Hiding the panel sends null, so the character drops the unsaved preview and shows its
        // confirmed look again.
        VisibilityChanged += () => { if (!Visible) _vistaPrevia(null); };
        conexion.AparienciaPropiaCambio += AlConfirmar;
        conexion.AccionRechazadaRecibida += AlRechazar;
        AjustarEscala();
        // This also runs on every language change. Preparar builds a new model from MiApariencia,
        // so a language switch discards unsaved choices.
        TextosLocalizados.ConTraduccion(this, _ => Preparar());
    }

    public override void _ExitTree()
    {
        // _ExitTree can run on a panel that was never configured. The null! fields are still null
        // then, so there is nothing to unsubscribe.
        if (_conexion is null) return;
        _conexion.AparienciaPropiaCambio -= AlConfirmar;
        _conexion.AccionRechazadaRecibida -= AlRechazar;
    }

    /// <summary>Lo abre el marco, ya ubicado dentro del Hud, con los colores vigentes puestos.</summary>
    public void AbrirDesdeHud()
    {
        // Each opening starts facing Este, with no status text and no pending save.
        _giro = 0;
        _estado.Text = string.Empty;
        _esperando = false;
        Preparar();
    }

    private void Construir()
    {
        _superficie = new Control { Size = TamanoDiseno, MouseFilter = MouseFilterEnum.Stop };
        AddChild(_superficie);
        var cuerpo = new TextureRect
        {
            Texture = Cargar("res://Arte/interfaz/social_marco_autorizado.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        Ubicar(cuerpo, 0, 0, TamanoDiseno.X, TamanoDiseno.Y);
        _superficie.AddChild(cuerpo);

        var titulo = TextosLocalizados.ConTraduccion(Etiqueta(18, Marfil),
            c => c.Text = _tr("personalizar.titulo"));
        Ubicar(titulo, 22, 13, 360, 27);
        _superficie.AddChild(titulo);

        var cerrar = new TextureButton
        {
            TextureNormal = Cargar("res://Arte/interfaz/social_boton_cerrar.png"),
            IgnoreTextureSize = true,
            StretchMode = TextureButton.StretchModeEnum.Scale,
            FocusMode = FocusModeEnum.All,
        };
        TextosLocalizados.ConTraduccion(cerrar, c => c.TooltipText = _tr("social.accion.cerrar"));
        Ubicar(cerrar, 704, 12, 26, 27);
        cerrar.Pressed += () => CierreSolicitado?.Invoke();
        _superficie.AddChild(cerrar);

        // La caja del retrato y la de los muestrarios, calcadas de PanelRoto para que las tres
        // pantallas del Hud hablen el mismo lenguaje.
        AgregarCaja(18, 51, 300, 381);
        // The portrait reads sheet, appearance and facing through lambdas. After Preparar swaps
        // the model or Girar changes _giro, a QueueRedraw is enough; the portrait needs no new
        // wiring.
        _vista = new RetratoPersonaje(() => _hoja, () => _modelo?.Apariencia, () => Giro[_giro], _sprites, false)
        {
            MouseFilter = MouseFilterEnum.Ignore,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
        };
        Ubicar(_vista, 30, 60, 276, 318);
        _superficie.AddChild(_vista);

        var izquierda = BotonTexto("◀", () => Girar(-1));
        Ubicar(izquierda, 40, 386, 60, 34);
        _superficie.AddChild(izquierda);
        var derecha = BotonTexto("▶", () => Girar(1));
        Ubicar(derecha, 236, 386, 60, 34);
        _superficie.AddChild(derecha);
        foreach (var giro in new[] { izquierda, derecha })
            TextosLocalizados.ConTraduccion(giro, c => c.TooltipText = _tr("personalizar.girar"));

        AgregarCaja(330, 51, 390, 381);
        _filas = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _filas.AddThemeConstantOverride("separation", 6);
        Ubicar(_filas, 346, 64, 358, 290);
        _superficie.AddChild(_filas);

        _estado = Etiqueta(12, MarfilTenue);
        _estado.HorizontalAlignment = HorizontalAlignment.Center;
        Ubicar(_estado, 346, 352, 358, 22);
        _superficie.AddChild(_estado);

        _restablecer = TextosLocalizados.ConTraduccion(BotonTexto(string.Empty, Restablecer),
            c => c.Text = _tr("personalizar.restablecer"));
        Ubicar(_restablecer, 346, 384, 170, 36);
        _superficie.AddChild(_restablecer);
        _guardar = TextosLocalizados.ConTraduccion(BotonTexto(string.Empty, Guardar),
            c => c.Text = _tr("personalizar.guardar"));
        Ubicar(_guardar, 534, 384, 170, 36);
        _superficie.AddChild(_guardar);
    }

    /// <summary>Puebla los muestrarios con las piezas de la forma del personaje y los colores vigentes.</summary>
    private void Preparar()
    {
        // Guards calls made before Configurar has set up the connection and the rows.
        if (_filas is null || _conexion is null) return;
        // QueueFree deletes only at the end of the frame. _selectores is cleared at once so
        // MarcarMuestras never touches the old buttons.
        foreach (var fila in _filas.GetChildren(false))
            fila.QueueFree();
        _selectores.Clear();
        _hoja = _sprites.De(_conexion.MiForma);
        // With no sheet, or a sheet without pieces, _modelo is left null. That keeps Save and
        // Reset disabled, and the rows show only the notice.
        if (_hoja is not { Piezas.Count: > 0 } hoja)
        {
            _modelo = null;
            var aviso = Etiqueta(13, MarfilTenue);
            aviso.Text = _tr("personalizar.sin_piezas");
            aviso.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            aviso.ClipText = false;
            _filas.AddChild(aviso);
            ActualizarBotones();
            _vista.QueueRedraw();
            return;
        }
        _modelo = new ModeloPersonalizar(hoja.ColoresSerie);
        _modelo.Cargar(_conexion.MiApariencia);
        for (var indice = 0; indice < _modelo.Colores.Count; indice++)
        {
            // A copy of the loop index per row. A C# for-loop variable is shared, so without this
            // every swatch closure would see the final count.
            var pieza = indice;
            var etiqueta = Etiqueta(13, Marfil);
            etiqueta.Text = _tr(ClavesPersonalizar.Pieza(hoja.Piezas[pieza]));
            etiqueta.CustomMinimumSize = new Vector2(0, 18);
            _filas.AddChild(etiqueta);

            var botones = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
            botones.AddThemeConstantOverride("h_separation", 4);
            botones.AddThemeConstantOverride("v_separation", 4);
            var muestrarios = new List<(Button, int)>();
            foreach (var color in PaletaPersonalizar.Para(hoja.Piezas[pieza], _modelo.Serie[pieza], _modelo.Colores[pieza]))
            {
                var muestra = new Button
                {
                    CustomMinimumSize = new Vector2(24, 24),
                    FocusMode = FocusModeEnum.All,
                };
                muestra.Pressed += () =>
                {
                    // Uses the _modelo field, not a captured local. The rows are rebuilt whenever
                    // the model is replaced, so a live swatch always belongs to the current model.
                    _modelo.Cambiar(pieza, color);
                    _estado.Text = string.Empty;
                    MarcarMuestras();
                    ActualizarPrevia();
                };
                botones.AddChild(muestra);
                muestrarios.Add((muestra, color));
            }
            _filas.AddChild(botones);
            _selectores.Add(muestrarios);
        }
        MarcarMuestras();
        ActualizarPrevia();
    }

    private void MarcarMuestras()
    {
        if (_modelo is null) return;
        // Stops at whichever list is shorter, so the rows and the model's colours can differ in
        // length without an index error.
        for (var pieza = 0; pieza < _selectores.Count && pieza < _modelo.Colores.Count; pieza++)
            foreach (var (boton, color) in _selectores[pieza])
                MuestrasColor.Marcar(boton, color, color == _modelo.Colores[pieza]);
    }

    private void ActualizarPrevia()
    {
        // Previews only while visible. A rebuild while hidden, such as after a language change,
        // must not undo the null sent on hiding.
        if (_modelo is not null && Visible) _vistaPrevia(_modelo.Apariencia);
        ActualizarBotones();
        _vista.QueueRedraw();
    }

    private void ActualizarBotones()
    {
        // Save needs real changes and no pending request. Reset is pointless once the appearance
        // is already the default one.
        _guardar.Disabled = _modelo is null || _esperando || !_modelo.HayCambios;
        _restablecer.Disabled = _modelo is null || _esperando || _modelo.Apariencia.EsDeSerie;
    }

    private void Girar(int paso)
    {
        // The double modulo wraps negatives too: from 0 a step of -1 gives ((−1 % 8) + 8) % 8 = 7,
        // which is Noreste.
        _giro = ((_giro + paso) % Giro.Length + Giro.Length) % Giro.Length;
        _vista.QueueRedraw();
    }

    private void Restablecer()
    {
        if (_modelo is null) return;
        _modelo.Restablecer();
        MarcarMuestras();
        _estado.Text = string.Empty;
        ActualizarPrevia();
    }

    private void Guardar()
    {
        // If PedirApariencia returns false, nothing was sent. The panel does not enter the waiting
        // state, and the buttons stay enabled.
        if (_modelo is null || !_modelo.HayCambios || !_conexion.PedirApariencia(_modelo.Apariencia)) return;
        _esperando = true;
        _estado.Text = _tr("personalizar.guardando");
        ActualizarBotones();
    }

    private void AlConfirmar(AparienciaPersonaje confirmada)
    {
        // This may fire for confirmations this panel did not ask for. The model is still updated,
        // but "saved" is shown only if a save was pending.
        _modelo?.Confirmada(confirmada);
        if (_esperando) _estado.Text = _tr("personalizar.guardado");
        _esperando = false;
        ActualizarBotones();
    }

    /// <summary>La sala no guardó: muestra el aviso y vuelve a habilitar los botones.</summary>
    private void AlRechazar(string clave)
    {
        // Ignores every rejection except the failed save. Other actions share this event and must
        // not unlock the buttons.
        if (!_esperando || clave != "apariencia.error.no_guardada") return;
        _esperando = false;
        _estado.Text = _tr(clave);
        ActualizarBotones();
    }

    /// <summary>
    /// Escala el diseño lo más posible sin que se salga, igual en ambos ejes, y lo centra en una
    /// posición redondeada.
    /// </summary>
    private void AjustarEscala()
    {
        if (_superficie is null || Size.X <= 0 || Size.Y <= 0) return;
        // Uniform fit. For a 1000x451 panel the scale is min(1000/738, 451/451) = 1, and X is
        // round((1000 − 738) / 2) = 131.
        var escala = Mathf.Min(Size.X / TamanoDiseno.X, Size.Y / TamanoDiseno.Y);
        _superficie.Scale = Vector2.One * escala;
        _superficie.Position = new Vector2(
            Mathf.Round((Size.X - TamanoDiseno.X * escala) / 2f),
            Mathf.Round((Size.Y - TamanoDiseno.Y * escala) / 2f));
    }

    /// <summary>El recuadro de cada bloque, calcado de PanelRoto para que las tres pantallas del Hud hablen el mismo lenguaje.</summary>
    private void AgregarCaja(float x, float y, float ancho, float alto)
    {
        var caja = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        caja.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = FondoPanel,
            BorderColor = BordePanel,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
        });
        Ubicar(caja, x, y, ancho, alto);
        _superficie.AddChild(caja);
    }

    private static Button BotonTexto(string texto, Action alPulsar)
    {
        var boton = new Button { Text = texto, FocusMode = FocusModeEnum.All };
        boton.Pressed += alPulsar;
        return boton;
    }

    private static Label Etiqueta(int tamano, Color color)
    {
        var etiqueta = new Label
        {
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        etiqueta.AddThemeFontSizeOverride("font_size", tamano);
        etiqueta.AddThemeColorOverride("font_color", color);
        return etiqueta;
    }

    /// <summary>
    /// A missing texture fails at once with its path, instead of leaving a blank control.
    /// </summary>
    private static Texture2D Cargar(string ruta) =>
        GD.Load<Texture2D>(ruta) ?? throw new System.InvalidOperationException($"Falta el recurso obligatorio: {ruta}");

    /// <summary>En posición absoluta dentro del diseño (anclas a cero), como el resto de paneles del Hud.</summary>
    private static void Ubicar(Control control, float x, float y, float ancho, float alto)
    {
        // Top-left anchors with no offsets turn Position and Size into plain coordinates inside
        // the 738x451 design.
        control.SetAnchorsPreset(LayoutPreset.TopLeft);
        control.Position = new Vector2(x, y);
        control.Size = new Vector2(ancho, alto);
    }
}

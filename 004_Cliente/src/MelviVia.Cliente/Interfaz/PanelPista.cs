/*
 * Shows a dismissable hint window, horizontally centred near the top of this control. Configurar
 * must run first: it builds a drawn frame that blocks the mouse, holding a text label and a
 * button, and hooks translation refresh and resizing. Mostrar stores a key, translates, shows and
 * places the window, while Ocultar clears the key and hides it. BajarHasta and Colocar set the
 * window's top edge and size from this control's width.
 */
using System;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Una pista en una ventana: el texto de la clave mostrada y un botón para
/// descartarla. No avisa ni apremia: queda hasta que se descarte.
/// </summary>
public partial class PanelPista : Control
{
    public event Action Descartado;

    private const float MargenSuperior = 24f;

    private Func<string, string> _tr;
    private Control _lienzo;
    private MarginContainer _margen;
    private Label _texto;
    private Button _entendido;
    private string _clave;
    private bool _tactil;
    private float _arriba = MargenSuperior;

    public void Configurar(Func<string, string> traducir, bool tactil)
    {
        _tr = traducir;
        _tactil = tactil;
        // The root ignores the mouse, so only the frame stops clicks and the rest of the area lets
        // them through.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;

        _lienzo = new Control { MouseFilter = MouseFilterEnum.Stop };
        AddChild(_lienzo);
        _lienzo.Draw += () =>
            HudMaqueta.DibujarVentanaDeFamilia(_lienzo,
                new Rect2(Vector2.Zero, _lienzo.Size), _tr("pista.titulo"));
        // The frame is drawn to the canvas size, so it must be redrawn when that size changes.
        _lienzo.Resized += _lienzo.QueueRedraw;

        _margen = new MarginContainer();
        _lienzo.AddChild(_margen);
        _margen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _margen.AddThemeConstantOverride("margin_left", 18);
        _margen.AddThemeConstantOverride("margin_right", 18);
        // The top margin leaves room for the window's top chrome plus 8 pixels.
        _margen.AddThemeConstantOverride("margin_top",
            Mathf.RoundToInt(HudMaqueta.AltoCromoSuperior) + 8);
        _margen.AddThemeConstantOverride("margin_bottom", 12);

        var filas = new VBoxContainer();
        filas.AddThemeConstantOverride("separation", 8);
        _margen.AddChild(filas);

        _texto = EtiquetasPanelHud.TextoLargo(string.Empty, HudMaqueta.AltoRotuloVentana);
        _texto.AddThemeColorOverride("font_color", HudMaqueta.TonoRotulo);
        _texto.SizeFlagsVertical = SizeFlags.ExpandFill;
        filas.AddChild(_texto);

        _entendido = new Button
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(tactil ? 150 : 120, tactil ? 48 : 34),
            FocusMode = FocusModeEnum.None,
        };
        _entendido.AddThemeFontSizeOverride("font_size", HudMaqueta.AltoRotuloVentana);
        // Pressing only raises the event. The panel stays visible until a listener calls Ocultar.
        _entendido.Pressed += () => Descartado?.Invoke();
        filas.AddChild(_entendido);

        TextosLocalizados.ConTraduccion(this, _ => Traducir());
        Resized += Colocar;
    }

    /// <summary>Muestra una clave de pista; repetirla no relee.</summary>
    public void Mostrar(string clave)
    {
        // Showing the same key while visible returns early, without translating or placing the
        // window again.
        if (_clave == clave && Visible) return;
        _clave = clave;
        Traducir();
        Visible = true;
        Colocar();
    }

    public void Ocultar()
    {
        // Clearing the key lets a later Mostrar with that same key go through.
        _clave = null;
        Visible = false;
    }

    private void Traducir()
    {
        _entendido.Text = _tr("pista.entendido");
        // With no key, only the caption and title refresh, and the label keeps its old text.
        if (_clave != null) _texto.Text = _tr(_clave);
        _lienzo.QueueRedraw();
    }

    /// <summary>
    /// Coloca el borde superior de la ventana en <paramref name="arriba"/>,
    /// nunca por encima del margen superior: así no tapa el rótulo de un
    /// panel abierto.
    /// </summary>
    internal void BajarHasta(float arriba)
    {
        float limite = Mathf.Max(MargenSuperior, arriba);
        // For example, BajarHasta(10) gives 24, and if the top is already 24, layout is skipped.
        if (Mathf.IsEqualApprox(limite, _arriba)) return;
        _arriba = limite;
        Colocar();
    }

    private void Colocar()
    {
        float alto = _tactil ? 150f : 124f;
        // On desktop a width of 1280 gives 460.8, while a width of 800 gives 288, which is clamped
        // up to 340.
        float ancho = Mathf.Clamp(Size.X * (_tactil ? 0.5f : 0.36f), 340f, 560f);
        _lienzo.Position = new Vector2((Size.X - ancho) / 2f, _arriba);
        _lienzo.Size = new Vector2(ancho, alto);
    }
}

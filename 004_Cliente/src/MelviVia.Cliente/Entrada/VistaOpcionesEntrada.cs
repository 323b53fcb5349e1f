/*
 * Builds the Godot options screen for the entry flow, with a language picker, volume and
 * interface-scale sliders, and fullscreen and remember-email toggles. The constructor lays the
 * controls out in a scrollable panel and fills their texts through the injected translation
 * function. Mostrar copies a PreferenciasEntrada into the controls. The save button reads them
 * back into a new PreferenciasEntrada raised through AplicarSolicitado. ActualizarTextos can be
 * called again to relabel everything after a language change.
 */
using System;
using Godot;

namespace MelviVia.Cliente.Entrada;

internal partial class VistaOpcionesEntrada : Control
{
    private readonly Func<string, string> _tr;
    private readonly Label _titulo;
    private readonly Label _idiomaEtiqueta;
    private readonly Label _volumenEtiqueta;
    private readonly Label _escalaEtiqueta;
    internal readonly OptionButton _idioma;
    private readonly HSlider _volumen;
    private readonly HSlider _escala;
    private readonly CheckButton _pantallaCompleta;
    private readonly CheckButton _recordarCorreo;
    internal readonly Button _guardar;
    private readonly Button _volver;
    /// <summary>
    /// Candidate email picked in Mostrar and stored by Aplicar only while the remember toggle is
    /// on; it stays null until Mostrar has run.
    /// </summary>
    private string _correoDisponible;

    internal event Action<PreferenciasEntrada> AplicarSolicitado;
    internal event Action VolverSolicitado;

    internal VistaOpcionesEntrada(Func<string, string> traducir)
    {
        _tr = traducir;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop makes this full-screen control consume mouse events, so clicks do not reach
        // controls underneath it.
        MouseFilter = MouseFilterEnum.Stop;
        EstiloEntrada.PonerFondo(this);
        var pane = EstiloEntrada.PanelDesplazable(this, 440, usarPuntero: true);
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 12);
        pane.AddChild(content);
        _titulo = EstiloEntrada.Etiqueta(string.Empty, 28, EstiloEntrada.Acento);
        _titulo.HorizontalAlignment = HorizontalAlignment.Center;
        content.AddChild(_titulo);
        // A single column stacks each label directly above its control.
        var grid = new GridContainer { Columns = 1 };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 14);
        content.AddChild(grid);
        _idiomaEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 16);
        grid.AddChild(_idiomaEtiqueta);
        _idioma = EstiloEntrada.Opciones();
        _idioma.CustomMinimumSize = new Vector2(230, 48);
        grid.AddChild(_idioma);
        _volumenEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 16);
        grid.AddChild(_volumenEtiqueta);
        // Volume runs from 0 to 1 in 0.05 steps, giving 21 positions.
        _volumen = new HSlider { MinValue = 0, MaxValue = 1, Step = 0.05 };
        _volumen.CustomMinimumSize = new Vector2(230, 48);
        grid.AddChild(_volumen);
        _escalaEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 16);
        grid.AddChild(_escalaEtiqueta);
        // The interface scale is limited to 0.8–1.5, also in 0.05 steps.
        _escala = new HSlider { MinValue = 0.8, MaxValue = 1.5, Step = 0.05 };
        _escala.CustomMinimumSize = new Vector2(230, 48);
        grid.AddChild(_escala);
        _pantallaCompleta = new CheckButton { CustomMinimumSize = new Vector2(0, 48), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        content.AddChild(_pantallaCompleta);
        _recordarCorreo = new CheckButton { CustomMinimumSize = new Vector2(0, 48), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        content.AddChild(_recordarCorreo);
        var acciones = new HBoxContainer();
        acciones.AddThemeConstantOverride("separation", 10);
        content.AddChild(acciones);
        _volver = EstiloEntrada.Boton(string.Empty, false, 18);
        _volver.Pressed += () => VolverSolicitado?.Invoke();
        acciones.AddChild(_volver);
        _guardar = EstiloEntrada.Boton(string.Empty, true, 18);
        _guardar.Pressed += Aplicar;
        acciones.AddChild(_guardar);
        ActualizarTextos();
    }

    internal void Mostrar(PreferenciasEntrada preferencias, string correoActual)
    {
        // An email that is null or only whitespace falls back to the remembered one, so the toggle
        // still refers to some address.
        _correoDisponible = string.IsNullOrWhiteSpace(correoActual) ? preferencias.CorreoRecordado : correoActual;
        // The toggle starts checked only when the preferences report having remembered exactly
        // this email.
        _recordarCorreo.ButtonPressed = preferencias.RecordabaExactamente(_correoDisponible);
        // Index 1 is English and any other locale maps to index 0, matching the item order built
        // in ActualizarTextos.
        _idioma.Select(preferencias.Locale == "en" ? 1 : 0);
        _volumen.Value = preferencias.VolumenGeneral;
        _escala.Value = preferencias.EscalaInterfaz;
        _pantallaCompleta.ButtonPressed = preferencias.PantallaCompleta;
    }

    internal Control FocoFixture => _idioma;

    internal void ActualizarTextos()
    {
        _titulo.Text = _tr("entrada.opciones.titulo");
        _idiomaEtiqueta.Text = _tr("entrada.opciones.idioma");
        _volumenEtiqueta.Text = _tr("entrada.opciones.volumen");
        _escalaEtiqueta.Text = _tr("entrada.opciones.escala");
        _pantallaCompleta.Text = _tr("entrada.opciones.pantalla_completa");
        _recordarCorreo.Text = _tr("entrada.opciones.recordar_correo");
        _guardar.Text = _tr("entrada.opciones.guardar");
        _volver.Text = _tr("entrada.accion.volver");
        // Clear drops the current selection, so it is read first. Selected is -1 when nothing is
        // chosen and Max turns that into 0, for example -1 → 0 → Spanish.
        var seleccion = Math.Max(0, _idioma.Selected);
        _idioma.Clear();
        _idioma.AddItem(_tr("entrada.idioma.es"));
        _idioma.AddItem(_tr("entrada.idioma.en"));
        // Min keeps the restored index within the two items just added.
        _idioma.Select(Math.Min(seleccion, 1));
    }

    private void Aplicar()
    {
        // An unchecked toggle passes a null email, which tells the receiver not to remember any
        // address.
        string correo = _recordarCorreo.ButtonPressed ? _correoDisponible : null;
        AplicarSolicitado?.Invoke(PreferenciasEntrada.Crear(
            correo,
            _idioma.Selected == 1 ? "en" : "es",
            (float)_volumen.Value,
            (float)_escala.Value,
            _pantallaCompleta.ButtonPressed));
    }
}

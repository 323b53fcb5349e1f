/*
 * Builds a full-screen Godot password-change form with fields for the current password, the new
 * one and its confirmation. Every keystroke re-runs Validar, which enables the change button only
 * when the form is valid and shows at most one error. Enviar validates again with errors forced,
 * locks the form and raises CambioSolicitado. The form stays locked until MostrarRechazo, Abrir or
 * EstablecerOcupada(false) is called.
 */
using System;
using Godot;
using MelviVia.Reglas.Cuentas;

namespace MelviVia.Cliente.Entrada;

// Pantalla de cambio de contraseña. El formulario valida localmente la nueva contraseña y su
// confirmación y solicita el cambio; los rechazos se muestran en el lugar.
internal partial class VistaCambioContrasena : Control
{
    /// <summary>
    /// Turns a text key into the shown text; it is used for every label, button and error message.
    /// </summary>
    private readonly Func<string, string> _tr;
    private readonly Label _titulo;
    private readonly Label _actualEtiqueta;
    private readonly Label _nuevaEtiqueta;
    private readonly Label _confirmacionEtiqueta;
    private readonly Label _estado;
    private readonly LineEdit _actual;
    private readonly LineEdit _nueva;
    private readonly LineEdit _confirmacion;
    private readonly Button _cambiar;
    private readonly Button _volver;
    /// <summary>
    /// While true, Validar keeps the change button disabled even when the input is valid.
    /// </summary>
    private bool _ocupada;

    /// <summary>
    /// Passes the current and the new password; the confirmation is only checked locally.
    /// </summary>
    internal event Action<string, string>? CambioSolicitado;
    internal event Action? VolverSolicitado;

    internal VistaCambioContrasena(Func<string, string> traducir)
    {
        _tr = traducir;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        EstiloEntrada.PonerFondo(this);

        var panel = EstiloEntrada.PanelDesplazable(this, 440, true);
        var vertical = new VBoxContainer();
        vertical.AddThemeConstantOverride("separation", 12);
        panel.AddChild(vertical);

        _titulo = EstiloEntrada.Etiqueta(string.Empty, 28, EstiloEntrada.Acento);
        _titulo.HorizontalAlignment = HorizontalAlignment.Center;
        vertical.AddChild(_titulo);
        _actualEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 16);
        vertical.AddChild(_actualEtiqueta);
        _actual = EstiloEntrada.Campo(string.Empty, true);
        // Validation here is silent, so a rule error appears only once its own field has text.
        _actual.TextChanged += _ => Validar(false);
        vertical.AddChild(_actual);
        _nuevaEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 16);
        vertical.AddChild(_nuevaEtiqueta);
        _nueva = EstiloEntrada.Campo(string.Empty, true);
        _nueva.TextChanged += _ => Validar(false);
        vertical.AddChild(_nueva);
        _confirmacionEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 16);
        vertical.AddChild(_confirmacionEtiqueta);
        _confirmacion = EstiloEntrada.Campo(string.Empty, true);
        _confirmacion.TextChanged += _ => Validar(false);
        vertical.AddChild(_confirmacion);

        _estado = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Error);
        _estado.HorizontalAlignment = HorizontalAlignment.Center;
        _estado.CustomMinimumSize = new Vector2(0, 22);
        _estado.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        vertical.AddChild(_estado);

        var acciones = new HBoxContainer();
        acciones.AddThemeConstantOverride("separation", 10);
        vertical.AddChild(acciones);
        _volver = EstiloEntrada.Boton(string.Empty, false, 18);
        _volver.Pressed += () => VolverSolicitado?.Invoke();
        acciones.AddChild(_volver);
        _cambiar = EstiloEntrada.Boton(string.Empty, true, 18);
        _cambiar.Pressed += Enviar;
        acciones.AddChild(_cambiar);

        ActualizarTextos();
    }

    /// <summary>
    /// Setting Text does not raise TextChanged, so EstablecerOcupada's call to Validar is what
    /// refreshes the button and clears the status.
    /// </summary>
    internal void Abrir()
    {
        _actual.Text = string.Empty;
        _nueva.Text = string.Empty;
        _confirmacion.Text = string.Empty;
        EstablecerOcupada(false);
    }

    internal void EstablecerOcupada(bool ocupada)
    {
        _ocupada = ocupada;
        _actual.Editable = !ocupada;
        _nueva.Editable = !ocupada;
        _confirmacion.Editable = !ocupada;
        _volver.Disabled = ocupada;
        Validar(false);
    }

    // El servidor rechazó el cambio: el formulario vuelve a ser editable y muestra el error.
    internal void MostrarRechazo(string clave)
    {
        // This must run before the message is set, because EstablecerOcupada calls Validar, which
        // overwrites _estado.
        EstablecerOcupada(false);
        _estado.Text = _tr(clave);
    }

    internal void ActualizarTextos()
    {
        _titulo.Text = _tr("entrada.contrasena.titulo");
        _actualEtiqueta.Text = _tr("entrada.contrasena.actual");
        _nuevaEtiqueta.Text = _tr("entrada.contrasena.nueva");
        _confirmacionEtiqueta.Text = _tr("entrada.campo.confirmar_contrasena");
        _cambiar.Text = _tr("entrada.contrasena.cambiar");
        _volver.Text = _tr("entrada.accion.volver");
    }

    private void Enviar()
    {
        if (!Validar(true)) return;
        // Locking before the event disables the button, so a second press cannot send the request
        // twice.
        EstablecerOcupada(true);
        CambioSolicitado?.Invoke(_actual.Text, _nueva.Text);
    }

    private bool Validar(bool mostrarError)
    {
        // An empty current password disables the button but never produces an error message.
        bool actual = _actual.Text.Length > 0;
        Validacion contrasena = ReglasCredenciales.ComprobarContrasena(_nueva.Text);
        bool coincide = _nueva.Text == _confirmacion.Text;
        bool valido = actual && contrasena.Valido && coincide;
        _cambiar.Disabled = _ocupada || !valido;

        string? error = null;
        // The rule error on the new password takes priority; a mismatch is shown only when the
        // rule passes. With mostrarError false, nothing is reported for an empty field.
        if (!contrasena.Valido && (mostrarError || _nueva.Text.Length > 0)) error = contrasena.MotivoClave;
        else if (!coincide && (mostrarError || _confirmacion.Text.Length > 0)) error = "entrada.error.contrasenas_distintas";
        _estado.Text = error == null ? string.Empty : _tr(error);
        return valido;
    }

    /// <summary>
    /// Exposes the current-password field to code outside the class.
    /// </summary>
    internal Control FocoFixture => _actual;
}

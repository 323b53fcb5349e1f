/*
 * A Godot login and registration form that builds all its controls in the constructor, reports the
 * player's intentions only by raising events, and reflects the state the client passes to Mostrar.
 * Every edit to a text field re-runs ValidarFormulario, which enables or disables the submit
 * buttons and may write the status label. AlternarRegistro switches modes. On entering
 * registration it clears fields that were filled from remembered credentials. On returning to
 * login with an empty form it raises RecordadasSolicitadas, to which a listener can reply with
 * RestaurarRecordadas. The flags _ocupada, _rellenoRecordado and _vaciadoAlRegistrar carry state
 * between these methods.
 */
using System;
using Godot;

namespace MelviVia.Cliente.Entrada;

using MelviVia.Reglas.Cuentas;

/// <summary>
/// Puerta de acceso antes de una partida: iniciar sesión o crear cuenta con correo y contraseña.
///
/// Solo informa de la intención mediante eventos y muestra el estado que recibe del cliente.
/// </summary>
internal partial class VistaAcceso : Control
{
    /// <summary>
    /// Raised at most once per clearing, when the player leaves registration after AlternarRegistro
    /// emptied remembered data and both fields are still empty.
    /// </summary>
    internal event Action RecordadasSolicitadas;
    /// <summary>
    /// Carries email, password and the remember toggle's state, and is raised only after
    /// ValidarFormulario(true) has passed.
    /// </summary>
    internal event Action<string, string, bool> EntrarSolicitado;
    internal event Action<string, string> RegistroSolicitado;
    internal event Action OpcionesSolicitadas;
    internal event Action<bool> RecordarCambiado;

    /// <summary>
    /// Maps a text key to the string shown on screen, and every visible label is read through it.
    /// </summary>
    private readonly Func<string, string> _tr;
    private readonly Label _titulo;
    private readonly Label _subtitulo;
    internal readonly LineEdit _correo;
    internal readonly LineEdit _contrasena;
    internal readonly LineEdit _confirmacion;
    internal readonly CheckButton _recordarCredenciales;
    internal readonly Label _estado;
    internal readonly Button _entrar;
    internal readonly Button _mostrarRegistro;
    internal readonly Button _registrar;
    internal readonly Button _opciones;
    private readonly Button _privacidad;
    private readonly Label _privacidadResumen;
    private readonly Label _privacidadEnlace;
    /// <summary>
    /// Fixed at construction; when false the remember toggle stays hidden and disabled in both
    /// modes and in every phase.
    /// </summary>
    private readonly bool _recuerdoDisponible;
    internal bool _modoRegistro;
    /// <summary>
    /// Set by Mostrar; while true both submit buttons stay disabled whatever the validation result.
    /// </summary>
    private bool _ocupada;
    /// <summary>
    /// True only while the email and password fields still hold remembered credentials untouched;
    /// editing either field clears it.
    /// </summary>
    private bool _rellenoRecordado;
    /// <summary>
    /// Records that registration wiped remembered data, so the way back to login can ask for it
    /// once.
    /// </summary>
    private bool _vaciadoAlRegistrar;

    internal VistaAcceso(
        Func<string, string> traducir,
        string correoRecordado,
        CredencialesRecordadas? credencialesRecordadas,
        bool recuerdoDisponible)
    {
        _tr = traducir;
        _recuerdoDisponible = recuerdoDisponible;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        EstiloEntrada.PonerFondo(this);

        PanelContainer tarjeta = EstiloEntrada.PanelDesplazable(this, ancho: 460);
        var formulario = new VBoxContainer();
        formulario.AddThemeConstantOverride("separation", 12);
        tarjeta.AddChild(formulario);

        _titulo = EstiloEntrada.Etiqueta(string.Empty, 34, EstiloEntrada.Acento);
        _titulo.HorizontalAlignment = HorizontalAlignment.Center;
        formulario.AddChild(_titulo);

        _subtitulo = EstiloEntrada.Etiqueta(string.Empty, 16, EstiloEntrada.Apagado);
        _subtitulo.HorizontalAlignment = HorizontalAlignment.Center;
        formulario.AddChild(_subtitulo);

        _correo = EstiloEntrada.Campo();
        _correo.MaxLength = ReglasCredenciales.LongitudMaximaCorreo;
        // Full remembered credentials take precedence over a remembered email alone, and if both
        // are null the field starts empty.
        _correo.Text = credencialesRecordadas?.Correo ?? correoRecordado ?? string.Empty;
        _rellenoRecordado = credencialesRecordadas != null;
        // Editing the email means the content is the player's own, so switching to registration
        // will no longer clear it.
        _correo.TextChanged += _ => { _rellenoRecordado = false; ValidarFormulario(false); };
        formulario.AddChild(_correo);

        _contrasena = EstiloEntrada.Campo(secreto: true);
        _contrasena.MaxLength = ReglasCredenciales.LongitudMaximaContrasena;
        _contrasena.Text = credencialesRecordadas?.Contrasena ?? string.Empty;
        _contrasena.TextChanged += _ => { _rellenoRecordado = false; ValidarFormulario(false); };
        formulario.AddChild(_contrasena);

        _confirmacion = EstiloEntrada.Campo(secreto: true);
        _confirmacion.MaxLength = ReglasCredenciales.LongitudMaximaContrasena;
        _confirmacion.TextChanged += _ => ValidarFormulario(false);
        _confirmacion.Visible = false;
        formulario.AddChild(_confirmacion);

        // The toggle starts pressed only when full credentials were remembered, not when only an
        // email was.
        _recordarCredenciales = new CheckButton
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ButtonPressed = credencialesRecordadas != null,
            CustomMinimumSize = new Vector2(0, 48),
            Disabled = !_recuerdoDisponible,
            Visible = _recuerdoDisponible,
        };
        // The choice is reported as soon as it is toggled, independent of any submit.
        _recordarCredenciales.Toggled += activa => RecordarCambiado?.Invoke(activa);
        formulario.AddChild(_recordarCredenciales);

        _estado = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Apagado);
        _estado.HorizontalAlignment = HorizontalAlignment.Center;
        _estado.CustomMinimumSize = new Vector2(0, 24);
        formulario.AddChild(_estado);

        _entrar = EstiloEntrada.Boton(string.Empty, primario: true);
        _entrar.Pressed += SolicitarEntrada;
        formulario.AddChild(_entrar);

        _registrar = EstiloEntrada.Boton(string.Empty, primario: true);
        _registrar.Visible = false;
        _registrar.Pressed += SolicitarRegistro;
        formulario.AddChild(_registrar);

        _mostrarRegistro = EstiloEntrada.Boton(string.Empty);
        _mostrarRegistro.Pressed += AlternarRegistro;
        formulario.AddChild(_mostrarRegistro);

        _privacidad = EstiloEntrada.Boton(string.Empty);
        _privacidad.Visible = false;
        _privacidad.Pressed += AlternarPrivacidad;
        formulario.AddChild(_privacidad);

        _privacidadResumen = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Apagado);
        _privacidadResumen.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _privacidadResumen.Visible = false;
        formulario.AddChild(_privacidadResumen);

        _privacidadEnlace = EstiloEntrada.Etiqueta(string.Empty, 13, EstiloEntrada.Acento);
        _privacidadEnlace.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _privacidadEnlace.Visible = false;
        formulario.AddChild(_privacidadEnlace);

        _opciones = EstiloEntrada.Boton(string.Empty);
        _opciones.Pressed += () => OpcionesSolicitadas?.Invoke();
        formulario.AddChild(_opciones);

        // Every label and button was created with empty text, and this fills them all for the
        // first time.
        ActualizarTextos();
    }

    internal string Correo => _correo.Text;

    internal Control FocoFixture => _correo;

    /// <summary>
    /// True only when the toggle is shown, enabled and at least 48 units tall.
    /// </summary>
    internal bool RecordarVisibleParaFixture =>
        _recordarCredenciales.Visible && !_recordarCredenciales.Disabled &&
        _recordarCredenciales.CustomMinimumSize.Y >= 48;

    /// <summary>
    /// Counts non-empty secret fields, giving a value from 0 to 2.
    /// </summary>
    internal int SecretosEnMemoriaFixture =>
        (string.IsNullOrEmpty(_contrasena.Text) ? 0 : 1) +
        (string.IsNullOrEmpty(_confirmacion.Text) ? 0 : 1);

    internal void RestaurarRecordadas(CredencialesRecordadas recordadas)
    {
        // Leaving registration first puts the restored data into login mode. AlternarRegistro sets
        // _modoRegistro to false before it raises RecordadasSolicitadas, so a listener calling
        // back here does not switch modes again.
        if (_modoRegistro)
        {
            AlternarRegistro();
        }

        _correo.Text = recordadas.Correo;
        _contrasena.Text = recordadas.Contrasena;
        _rellenoRecordado = true;
        // The toggle is set without a signal, so RecordarCambiado is not raised for a restoration.
        _recordarCredenciales.SetPressedNoSignal(true);
    }

    internal void OlvidarContrasenas()
    {
        // Only the secrets are cleared; the email stays.
        _contrasena.Text = string.Empty;
        _confirmacion.Text = string.Empty;
    }

    internal void ActualizarTextos()
    {
        _titulo.Text = _tr("entrada.titulo");
        _subtitulo.Text = _tr("entrada.subtitulo");
        _correo.PlaceholderText = _tr("entrada.campo.correo");
        _contrasena.PlaceholderText = _tr("entrada.campo.contrasena");
        _confirmacion.PlaceholderText = _tr("entrada.campo.confirmar_contrasena");
        _recordarCredenciales.Text = _tr("entrada.acceso.recordar_credenciales");
        _entrar.Text = _tr("entrada.accion.entrar");
        _registrar.Text = _tr("entrada.accion.registrar");
        // This label depends on the mode, which is why AlternarRegistro calls this method after
        // each switch.
        _mostrarRegistro.Text = _tr(_modoRegistro ? "entrada.accion.volver" : "entrada.accion.mostrar_registro");
        _opciones.Text = _tr("entrada.accion.opciones");
        _privacidad.Text = _tr("cliente.privacidad.titulo");
        _privacidadResumen.Text = _tr("cliente.privacidad.resumen");
        _privacidadEnlace.Text = _tr("cliente.privacidad.enlace");
    }

    internal void Mostrar(EstadoEntrada estado)
    {
        // Every phase other than Acceso counts as busy and locks the form.
        _ocupada = estado.Fase != FaseEntrada.Acceso;
        _correo.Editable = !_ocupada;
        _contrasena.Editable = !_ocupada;
        _confirmacion.Editable = !_ocupada;
        _recordarCredenciales.Disabled = _ocupada || !_recuerdoDisponible;
        _mostrarRegistro.Disabled = _ocupada;

        // An error key wins, then a notice key, then a progress key for the phase. For example,
        // Autenticando with neither key shows "entrada.estado.autenticando", while Acceso with
        // neither gives null and an empty label.
        string clave = estado.ErrorClave ?? estado.AvisoClave ?? estado.Fase switch
        {
            FaseEntrada.Conectando => "entrada.estado.conectando",
            FaseEntrada.Registrando => "entrada.estado.registrando",
            FaseEntrada.Autenticando => "entrada.estado.autenticando",
            FaseEntrada.Reanudando => "entrada.estado.reanudando",
            _ => null,
        };
        _estado.Text = clave == null ? string.Empty : _tr(clave);
        // "sesion.cerrada_por_jugador" es una despedida, así que se pinta apagada y no como fallo.
        bool esError = estado.ErrorClave != null && estado.ErrorClave != "sesion.cerrada_por_jugador";
        _estado.AddThemeColorOverride("font_color", esError ? EstiloEntrada.Error : EstiloEntrada.Apagado);

        // While a message or progress state is displayed, validation only updates the buttons and
        // does not overwrite the text just written.
        ValidarFormulario(false, conservarEstado: estado.ErrorClave != null || estado.AvisoClave != null || _ocupada);
    }

    internal void EnfocarParaFixture() => _correo.GrabFocus();

    internal void PrepararRegistroParaFixture()
    {
        if (!_modoRegistro)
        {
            AlternarRegistro();
        }
        if (!_privacidadResumen.Visible)
        {
            AlternarPrivacidad();
        }
        _correo.GrabFocus();
    }

    internal bool PrivacidadVisibleParaFixture =>
        _modoRegistro && _privacidad.Visible && _privacidadResumen.Visible && _privacidadEnlace.Visible;

    /// <summary>
    /// Flips between login and registration, adjusting the fields' content and which controls are
    /// visible.
    /// </summary>
    private void AlternarRegistro()
    {
        _modoRegistro = !_modoRegistro;
        if (_modoRegistro && _rellenoRecordado)
        {
            // La cuenta nueva nunca arrastra los datos del jugador recordado: se pide correo y
            // contraseña propios. Se conserva el recuerdo para volver si se cambia de idea.
            _correo.Text = string.Empty;
            _contrasena.Text = string.Empty;
            _rellenoRecordado = false;
            _vaciadoAlRegistrar = true;
        }
        else if (!_modoRegistro && _vaciadoAlRegistrar)
        {
            // Se volvió al inicio de sesión sin registrarse: si el formulario sigue vacío se
            // recuperan los datos guardados, para no obligar a teclearlos otra vez.
            _vaciadoAlRegistrar = false;
            // A single typed character in either field is enough to stop the restoration.
            if (_correo.Text.Length == 0 && _contrasena.Text.Length == 0)
            {
                RecordadasSolicitadas?.Invoke();
            }
        }

        _confirmacion.Visible = _modoRegistro;
        _recordarCredenciales.Visible = !_modoRegistro && _recuerdoDisponible;
        _entrar.Visible = !_modoRegistro;
        _registrar.Visible = _modoRegistro;
        _privacidad.Visible = _modoRegistro;
        // The privacy details collapse on every switch, so they are never open when registration
        // begins.
        _privacidadResumen.Visible = false;
        _privacidadEnlace.Visible = false;
        // The status line is cleared here, though the validation below may write a new message.
        _estado.Text = string.Empty;
        ActualizarTextos();
        ValidarFormulario(false);
    }

    private void AlternarPrivacidad()
    {
        // The summary and the link are always shown or hidden together.
        bool visible = !_privacidadResumen.Visible;
        _privacidadResumen.Visible = visible;
        _privacidadEnlace.Visible = visible;
    }

    private void SolicitarEntrada()
    {
        // Validation runs with errors shown, so an invalid form displays its reason and raises no
        // event.
        if (!ValidarFormulario(true))
        {
            return;
        }
        EntrarSolicitado?.Invoke(_correo.Text, _contrasena.Text, _recordarCredenciales.ButtonPressed);
    }

    private void SolicitarRegistro()
    {
        if (!ValidarFormulario(true))
        {
            return;
        }
        RegistroSolicitado?.Invoke(_correo.Text, _contrasena.Text);
    }

    /// <summary>
    /// El formulario exige correo y contraseña válidos según las reglas de Cuentas. En registro
    /// además obliga coincidencia, pero aviso de error solo cuando el jugador ya escribió algo
    /// en la confirmación o se intentó enviar.
    /// </summary>
    private bool ValidarFormulario(bool mostrarError, bool conservarEstado = false)
    {
        Validacion correo = ReglasCredenciales.ComprobarCorreo(_correo.Text);
        Validacion contrasena = ReglasCredenciales.ComprobarContrasena(_contrasena.Text);
        // Errors are checked in a fixed order: email, then password, then mismatch, but the
        // mismatch only in registration. For example, a valid email with an empty password yields
        // the password rule's reason key.
        string error = !correo.Valido ? correo.MotivoClave
            : !contrasena.Valido ? contrasena.MotivoClave
            : _modoRegistro && _contrasena.Text != _confirmacion.Text ? "entrada.error.contrasenas_distintas"
            : null;

        bool valido = error == null;
        // Being busy overrides validity for both buttons.
        _entrar.Disabled = _ocupada || !valido;
        _registrar.Disabled = _ocupada || !valido;

        // A mismatch caused only by an empty confirmation stays silent while the player is still
        // typing.
        bool silenciarFaltaDeConfirmacion = error == "entrada.error.contrasenas_distintas"
            && string.IsNullOrEmpty(_confirmacion.Text) && !mostrarError;
        // The status is written only on submit or once both fields have text, so a half-filled
        // form shows no early error, and a message from Mostrar is kept when conservarEstado is
        // set.
        if (!conservarEstado && (mostrarError ||
            (_correo.Text.Length > 0 && _contrasena.Text.Length > 0)))
        {
            _estado.Text = error == null || silenciarFaltaDeConfirmacion ? string.Empty : _tr(error);
            // The error colour is applied even when the text is empty, and Mostrar recolours the
            // label when it shows its own messages.
            _estado.AddThemeColorOverride("font_color", EstiloEntrada.Error);
        }
        return valido;
    }
}

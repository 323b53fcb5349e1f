/*
 * Drives the account entry screens as a Godot control. It holds a pure state model, builds five
 * child views and reacts to view events and server connection events by updating the model,
 * forwarding requests to the connection and then calling Renderizar, which reads the model's phase
 * and shows one view. Configurar or ConfigurarFixture may run only once, and a second call to
 * either throws. The fixture path shows one isolated view with sample data and waits until the
 * layout stops moving between frames. It then checks bounds, touch size, initial focus and that no
 * access secret is held in memory, and prints a result line. On leaving the tree, secrets are
 * cleared and every connection handler is removed.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Arte;
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Entrada;

/// <summary>Proyecta el modelo puro en una única escena de entrada controlada por Godot.</summary>
internal partial class FlujoEntrada : Control
{
    /// <summary>
    /// The model owns the entry phase: handlers mutate it first and Renderizar only projects it, so
    /// view visibility should not be changed without going through it, except in the options and
    /// password-change screens.
    /// </summary>
    internal readonly ModeloEntrada _modelo = new();
    /// <summary>
    /// Stays null until configured; handlers that must talk to the server return early while it is
    /// null.
    /// </summary>
    private ConexionServidor? _conexion;
    /// <summary>
    /// One sprite bank is passed to both the character list and the creation form.
    /// </summary>
    private readonly BancoDeSprites _sprites = new();
    /// <summary>
    /// The views are created in ConstruirVistas and are null before that, which is why later code
    /// dereferences them with the null-forgiving operator.
    /// </summary>
    internal VistaAcceso? _acceso;
    internal VistaPersonajes? _personajes;
    private VistaCrearPersonaje? _crear;
    internal VistaOpcionesEntrada? _opciones;
    internal VistaCambioContrasena? _cambioContrasena;
    /// <summary>
    /// Remembered credentials use AlmacenCredencialesWindows under the "MelviVia/Entrada" key, and
    /// warnings go to Godot's warning log; fixture setup swaps this for an in-memory store.
    /// </summary>
    internal RecuerdoCredencialesEntrada _recuerdo = new(
        new AlmacenCredencialesWindows("MelviVia/Entrada"),
        advertencia => GD.PushWarning(advertencia));
    /// <summary>
    /// The identity translator makes every text show its raw key until Configurar supplies the real
    /// one.
    /// </summary>
    private Func<string, string> _tr = clave => clave;
    private PreferenciasEntrada _preferencias = PreferenciasEntrada.Predeterminadas;
    /// <summary>
    /// A single flag guards both setup paths, so mixing Configurar and ConfigurarFixture also
    /// throws.
    /// </summary>
    private bool _configurado;

    internal void Configurar(
        ConexionServidor conexion,
        Func<string, string> traducir,
        PreferenciasEntrada? preferencias = null)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(traducir);
        if (_configurado)
            throw new InvalidOperationException("el flujo de entrada ya esta configurado.");
        _configurado = true;
        _conexion = conexion;
        _tr = traducir;
        // When the caller gives no preferences, they are loaded from the preferences store.
        _preferencias = preferencias ?? AlmacenPreferenciasEntrada.CargarSeguras();
        // Credentials are loaded before the views exist so VistaAcceso can be built already
        // prefilled with them.
        CredencialesRecordadas? recordadas = _recuerdo.Cargar();
        // false applies the preferences to the window without writing them back, since they were
        // just loaded or supplied.
        AplicarPreferencias(_preferencias, false);
        // The order matters: views must exist before their events are hooked, and they must be
        // hooked before network events can call Renderizar, which dereferences them.
        ConstruirVistas(recordadas);
        ConectarVistas();
        ConectarRed(conexion);
        Renderizar();
    }

    /// <summary>Despliega una sola vista aislada con los textos reales para auditarla.</summary>
    internal void ConfigurarFixture(
        ConexionServidor conexion,
        Func<string, string> traducir,
        string fixtureId,
        string vista)
    {
        if (_configurado)
            throw new InvalidOperationException("el flujo de entrada ya esta configurado.");
        _configurado = true;
        _conexion = conexion;
        _tr = traducir;
        // Defaults are used and the stored preferences are ignored, so the fixture looks the same
        // on every machine.
        _preferencias = PreferenciasEntrada.Predeterminadas;
        // An in-memory store keeps the fixture away from the real credential store.
        _recuerdo = new RecuerdoCredencialesEntrada(
            new AlmacenCredencialesMemoria(), advertencia => GD.PushWarning(advertencia));
        // Only the "acceso" fixture gets sample remembered credentials; every other view starts
        // without them.
        CredencialesRecordadas? recordadas = vista == "acceso"
            ? new CredencialesRecordadas(
                "recordada@ejemplo.test",
                "credencial-fixture-no-real")
            : null;
        ConstruirVistas(recordadas);
        ConectarVistas();
        // ConectarRed is never called here, so server events cannot change the view being audited.
        switch (vista)
        {
            case "acceso":
                _acceso!.Mostrar(new EstadoEntrada(
                    FaseEntrada.Acceso, string.Empty, null, null, false, false));
                // The prefilled email must match and the view must hold exactly one secret, the
                // remembered password.
                bool recordadasOk = recordadas is not null
                    && _acceso.Correo == recordadas.Correo
                    && _acceso.SecretosEnMemoriaFixture == 1;
                GD.Print("entrada_credenciales_recordadas="
                    + (recordadasOk ? "ok" : "fallo"));
                // The password is dropped right after that check, because VerificarFixture later
                // requires the total secret count to be zero.
                _acceso.OlvidarContrasenas();
                MostrarSolo(_acceso);
                // Focus is requested deferred, after the current frame, so the view is visible and
                // laid out when it grabs it.
                Callable.From(EnfocarAccesoFixture).CallDeferred();
                break;
            case "registro":
                _acceso!.Mostrar(new EstadoEntrada(
                    FaseEntrada.Acceso, string.Empty, null, null, false, false));
                MostrarSolo(_acceso);
                Callable.From(_acceso.PrepararRegistroParaFixture).CallDeferred();
                break;
            case "personajes":
                // Four slots and two characters leave two empty slots; VerificarFixture later
                // requires exactly four built slots.
                _personajes!.Mostrar(new InstantaneaPersonajes(4, 0, new[]
                {
                    new ResumenPersonajeCuenta(
                        10,
                        "Nauta",
                        Reglas.Combate.Vocacion.Combatiente,
                        OrigenCultural.Puerto,
                        8,
                        1_788_000_000),
                    new ResumenPersonajeCuenta(
                        20,
                        "Bruma",
                        Reglas.Combate.Vocacion.Arcanista,
                        OrigenCultural.Volcanico,
                        4, 0),
                }));
                MostrarSolo(_personajes);
                // The character view is adapted to the flow's current width before the layout is
                // measured.
                _personajes.Adaptar(Size.X);
                Callable.From(() => _personajes.FocoFixture?.GrabFocus()).CallDeferred();
                break;
            case "crear":
                _crear!.Abrir(Reglas.Combate.Vocacion.Custodio);
                _crear.PrepararRechazoParaFixture();
                MostrarSolo(_crear);
                Callable.From(() => _crear.FocoFixture.GrabFocus()).CallDeferred();
                break;
            case "opciones":
                _opciones!.Mostrar(_preferencias, string.Empty);
                MostrarSolo(_opciones);
                Callable.From(() => _opciones.FocoFixture.GrabFocus()).CallDeferred();
                break;
            default:
                throw new InvalidOperationException(
                    $"vista de fixture desconocida: {vista}.");
        }
        // Runs asynchronously and returns at once; the checks happen once the layout settles.
        VerificarFixtureAsentado(fixtureId, vista);
    }

    /// <summary>
    /// Upper bound of frames to wait for two consecutive frames to produce the same layout
    /// fingerprint.
    /// </summary>
    private const int FotogramasParaAsentarFixture = 30;

    /// <summary>
    /// Because the method is async void, every exception is caught and sent to Godot's error log
    /// instead of escaping.
    /// </summary>
    private async void VerificarFixtureAsentado(string fixtureId, string vista)
    {
        try
        {
            int? anterior = null;
            // Each pass waits one frame and compares fingerprints. For example, hashes A, B, B on
            // frames 0, 1, 2 verify on frame 2, so at least two frames always pass. If 30 frames
            // go by without a repeat, the exception below is logged.
            for (int fotograma = 0; fotograma < FotogramasParaAsentarFixture; fotograma++)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                int huella = HuellaDisposicion();
                if (anterior is { } previa && huella == previa)
                {
                    VerificarFixture(fixtureId, vista);
                    return;
                }
                anterior = huella;
            }
            throw new InvalidOperationException(
                "la disposicion del fixture no se asienta en "
                + $"{FotogramasParaAsentarFixture} fotogramas.");
        }
        catch (Exception ex)
        {
            GD.PushError(ex.GetType().FullName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Combines the global rectangle of every visible descendant in traversal order, so any move or
    /// resize almost always yields a different hash.
    /// </summary>
    private int HuellaDisposicion()
    {
        HashCode huella = new();
        foreach (Control control in DescendientesVisibles(this))
        {
            Rect2 rectangulo = control.GetGlobalRect();
            huella.Add(rectangulo.Position.X);
            huella.Add(rectangulo.Position.Y);
            huella.Add(rectangulo.Size.X);
            huella.Add(rectangulo.Size.Y);
        }
        return huella.ToHashCode();
    }

    public override void _ExitTree()
    {
        // El modelo puro sólo se desmonta con el flujo; limpiar también ante un
        // apagado directo impide que el proceso retenga el material de acceso.
        _modelo.OlvidarSecretos();
        _recuerdo.CancelarIntento();
        _acceso?.OlvidarContrasenas();
        _conexion?.OlvidarSecretos();
        // The handlers are removed so the connection no longer calls into this node after it has
        // left the tree; each one matches a subscription in ConectarRed.
        if (_conexion is null) return;
        _conexion.Conectado -= AlConectar;
        _conexion.RegistroDisponible -= AlConfirmarRegistro;
        _conexion.SesionDisponible -= AlConfirmarSesion;
        _conexion.PersonajesCambiaron -= AlCambiarPersonajes;
        _conexion.MundoConfirmado -= AlConfirmarMundo;
        _conexion.AccesoFallido -= AlRechazar;
        _conexion.AccesoTerminado -= AlTerminarAcceso;
        _conexion.Reconectando -= AlReconectar;
        _conexion.ReinicioEnCurso -= AlReiniciarServidor;
        _conexion.AvisoDeLaEsperaCambio -= AlCambiarElAvisoDeLaEspera;
        _conexion.SesionPerdidaPorReinicio -= AlPerderSesionPorReinicio;
        _conexion.CambioContrasenaRechazado -= AlRechazarElCambioDeContrasena;
    }

    private void ConstruirVistas(CredencialesRecordadas? credencialesRecordadas = null)
    {
        // Fills the parent, and Stop keeps mouse input from passing through to whatever is drawn
        // behind the flow.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // The access view starts visible and the others start hidden; child order also sets
        // drawing order.
        _acceso = new VistaAcceso(
            _tr,
            _preferencias.CorreoRecordado,
            credencialesRecordadas,
            _recuerdo.Disponible);
        _personajes = new VistaPersonajes(_tr, _sprites) { Visible = false };
        _crear = new VistaCrearPersonaje(_tr, _sprites) { Visible = false };
        _opciones = new VistaOpcionesEntrada(_tr) { Visible = false };
        _cambioContrasena = new VistaCambioContrasena(_tr) { Visible = false };
        AddChild(_acceso);
        AddChild(_personajes);
        AddChild(_crear);
        AddChild(_opciones);
        AddChild(_cambioContrasena);
    }

    private void ConectarVistas()
    {
        // The remembered credentials are read from the store again on request, and the view is
        // left unchanged when none are stored.
        _acceso!.RecordadasSolicitadas += () =>
            { if (_recuerdo.Cargar() is { } c) _acceso?.RestaurarRecordadas(c); };
        _acceso.EntrarSolicitado += (correo, contrasena, recordar) =>
        {
            if (_conexion is null) return;
            // The attempt is staged before authenticating so it can be committed on confirmed
            // session or dropped on rejection.
            _recuerdo.Preparar(correo, contrasena, recordar);
            // The model keeps its own copy of the credentials, which is what AlConfirmarRegistro
            // reads after a registration.
            _modelo.Autenticar(correo, contrasena);
            _conexion.Autenticar(correo, contrasena);
            Renderizar();
        };
        _acceso.RecordarCambiado += recordar =>
        {
            // Unchecking forgets stored credentials immediately, while checking stores nothing
            // until a login is confirmed.
            if (!recordar) _recuerdo.Olvidar();
        };
        _acceso.RegistroSolicitado += (correo, contrasena) =>
        {
            if (_conexion is null) return;
            _modelo.Registrar(correo, contrasena);
            _conexion.Registrar(correo, contrasena);
            Renderizar();
        };
        _acceso.OpcionesSolicitadas += MostrarOpciones;
        // Without a connection, every vocation is reported as creatable.
        _personajes!.SePuedeCrear = vocacion =>
            _conexion?.Perfil.Permite(vocacion) ?? true;
        _personajes.RanuraVaciaSolicitada += vocacion =>
        {
            // Clicks outside the Seleccion phase, such as while loading or entering, are ignored.
            if (_modelo.Estado.Fase != FaseEntrada.Seleccion) return;
            _modelo.ComenzarCreacion();
            _crear!.Abrir(vocacion);
            Renderizar();
        };
        _personajes.SeleccionSolicitada += id =>
        {
            if (_conexion is null || _modelo.Estado.Fase != FaseEntrada.Seleccion) return;
            _modelo.Seleccionar(id);
            _conexion.SeleccionarPersonaje(id);
            Renderizar();
        };
        _crear!.CancelarSolicitado += () =>
        {
            _modelo.CancelarCreacion();
            Renderizar();
        };
        _crear.CrearSolicitado += peticion =>
        {
            if (_conexion is null) return;
            _modelo.Crear(peticion);
            _conexion.CrearPersonaje(peticion);
            Renderizar();
        };
        _personajes.CierreSesionSolicitado += () => _conexion?.CerrarSesion();
        // This screen skips the model: it is shown directly, and Renderizar is not called, so the
        // model phase stays unchanged.
        _personajes.CambioContrasenaSolicitado += () =>
        {
            _cambioContrasena!.Abrir();
            MostrarSolo(_cambioContrasena);
            Callable.From(() => _cambioContrasena.FocoFixture.GrabFocus()).CallDeferred();
        };
        _cambioContrasena!.VolverSolicitado += () => MostrarSolo(_personajes!);
        _cambioContrasena.CambioSolicitado += (actual, nueva) =>
        {
            // A false or null result, null meaning no connection, shows the no-connection message;
            // server rejections arrive later through CambioContrasenaRechazado.
            if (_conexion?.CambiarContrasena(actual, nueva) is not true)
                _cambioContrasena.MostrarRechazo("red.error.sin_conexion");
        };
        _opciones!.VolverSolicitado += () => MostrarSolo(_acceso);
        _opciones.AplicarSolicitado += preferencias =>
        {
            _preferencias = preferencias;
            // true persists the new preferences; texts are then refreshed and the access view is
            // redrawn with the current model state.
            AplicarPreferencias(preferencias, true);
            ActualizarTextos();
            _acceso.Mostrar(_modelo.Estado);
            MostrarSolo(_acceso);
        };
    }

    private void ConectarRed(ConexionServidor conexion)
    {
        conexion.Conectado += AlConectar;
        conexion.RegistroDisponible += AlConfirmarRegistro;
        conexion.SesionDisponible += AlConfirmarSesion;
        conexion.PersonajesCambiaron += AlCambiarPersonajes;
        conexion.MundoConfirmado += AlConfirmarMundo;
        conexion.AccesoFallido += AlRechazar;
        conexion.AccesoTerminado += AlTerminarAcceso;
        conexion.Reconectando += AlReconectar;
        conexion.ReinicioEnCurso += AlReiniciarServidor;
        conexion.AvisoDeLaEsperaCambio += AlCambiarElAvisoDeLaEspera;
        conexion.SesionPerdidaPorReinicio += AlPerderSesionPorReinicio;
        conexion.CambioContrasenaRechazado += AlRechazarElCambioDeContrasena;
    }

    internal void AlConectar()
    {
        _modelo.ConexionLista();
        Renderizar();
    }

    /// <summary>
    /// Once the registration is confirmed, the login runs automatically with the temporary
    /// credentials the model kept from Registrar; it throws if they are gone.
    /// </summary>
    private void AlConfirmarRegistro()
    {
        if (_conexion is null) return;
        _modelo.RegistroConfirmado();
        if (_modelo.CredencialesActuales() is not { } credenciales)
            throw new InvalidOperationException(
                "el alta confirmada perdio sus credenciales efimeras.");
        _conexion.Autenticar(credenciales.Correo, credenciales.Contrasena);
        Renderizar();
    }

    private void AlConfirmarSesion()
    {
        if (_conexion is null) return;
        // The model decides the next request: ask for the character list, or select again the
        // character it was entering.
        AccionEntrada accion = _modelo.SesionConfirmada();
        // A confirmed session commits the staged remembered credentials, and the view's typed
        // passwords are then cleared.
        _recuerdo.ConfirmarAcceso();
        _acceso?.OlvidarContrasenas();
        if (accion == AccionEntrada.PedirPersonajes)
            _conexion.PedirPersonajes();
        else if (accion == AccionEntrada.SeleccionarPersonaje)
            _conexion.SeleccionarPersonaje(_modelo.PersonajeEntrando);
        Renderizar();
    }

    private void AlCambiarPersonajes(InstantaneaPersonajes instantanea)
    {
        // When the model refuses a snapshot, nothing is redrawn.
        if (!_modelo.PersonajesRecibidos(instantanea))
            return;
        _personajes!.Mostrar(instantanea);
        // A new snapshot frees the creation form, and if the model wants to enter the character
        // just created, it is selected right away.
        _crear!.EstablecerOcupada(false);
        if (_conexion is not null
            && _modelo.EntrarConElRecienCreado() == AccionEntrada.SeleccionarPersonaje)
            _conexion.SeleccionarPersonaje(_modelo.PersonajeEntrando);
        Renderizar();
    }

    /// <summary>
    /// Only a confirmation in the Entrando phase hides the flow; any other phase leaves it as it
    /// is.
    /// </summary>
    private void AlConfirmarMundo()
    {
        if (_modelo.Estado.Fase != FaseEntrada.Entrando) return;
        _modelo.MundoConfirmado();
        Visible = false;
    }

    /// <summary>
    /// A final failure is passed to the model and the credential memory, and then every secret copy
    /// is cleared. Only a player-initiated logout refills the form from remembered credentials.
    /// </summary>
    internal void AlTerminarAcceso(string clave)
    {
        _modelo.AccesoFallido(clave);
        _recuerdo.AccesoTerminado(clave);
        _conexion?.OlvidarSecretos();
        _acceso?.OlvidarContrasenas();
        if (clave == "sesion.cerrada_por_jugador"
            && _recuerdo.Cargar() is { } credenciales)
            _acceso?.RestaurarRecordadas(credenciales);
        Renderizar();
    }

    private void AlRechazarElCambioDeContrasena(string clave)
        => _cambioContrasena?.MostrarRechazo(clave);

    internal void AlRechazar(string clave)
    {
        // The phase is read before the model handles the rejection, because the credential
        // handling depends on what was in progress.
        FaseEntrada faseAnterior = _modelo.Estado.Fase;
        AccionEntrada accion = _modelo.RechazoRecibido(clave);
        // Only a credentials error during authentication discards the remembered credentials; any
        // other rejection during login or registration just cancels the staged attempt.
        if (faseAnterior == FaseEntrada.Autenticando
            && clave == "sesion.error.credenciales")
            _recuerdo.RechazarCredenciales();
        else if (faseAnterior is FaseEntrada.Autenticando or FaseEntrada.Registrando)
            _recuerdo.CancelarIntento();
        // Returning to Acceso clears secrets; otherwise the model may ask for the character list
        // to be requested again.
        if (_modelo.Estado.Fase == FaseEntrada.Acceso)
        {
            _conexion?.OlvidarSecretos();
            _acceso?.OlvidarContrasenas();
        }
        else if (accion == AccionEntrada.PedirPersonajes)
            _conexion?.PedirPersonajes();
        Renderizar();
    }

    private void AlReconectar(int _)
    {
        // The attempt number is ignored, and a Reanudando phase is not overwritten by the
        // lost-connection state.
        if (_modelo.Estado.Fase != FaseEntrada.Reanudando)
            _modelo.ConexionPerdida();
        Renderizar();
    }

    private void AlReiniciarServidor()
    {
        _modelo.ReinicioDelServidor();
        Renderizar();
    }

    private void AlCambiarElAvisoDeLaEspera(string clave)
    {
        _modelo.CambiarAvisoDeLaEspera(clave);
        Renderizar();
    }

    private void AlPerderSesionPorReinicio()
    {
        // Silent re-authentication needs a connection and stored credentials, and then the model
        // has to agree by returning Autenticar.
        if (_conexion is null || _recuerdo.Cargar() is not { } credenciales)
            return;
        if (_modelo.ReautenticarTrasReinicio(
                credenciales.Correo, credenciales.Contrasena) != AccionEntrada.Autenticar)
            return;
        // Staged with recordar set to true so the stored credentials are confirmed again or
        // rejected like a normal login.
        _recuerdo.Preparar(credenciales.Correo, credenciales.Contrasena, true);
        _conexion.ReautenticarTrasReinicio(
            credenciales.Correo,
            credenciales.Contrasena);
        Renderizar();
    }


    internal void Renderizar()
    {
        EstadoEntrada estado = _modelo.Estado;
        switch (estado.Fase)
        {
            case FaseEntrada.CargandoPersonajes:
            case FaseEntrada.Seleccion:
            case FaseEntrada.Entrando:
                // The snapshot may still be null while characters load; the view is busy in every
                // phase except Seleccion.
                if (estado.Personajes is { } instantanea)
                    _personajes!.Mostrar(instantanea, estado.ErrorClave);
                _personajes!.EstablecerOcupada(
                    estado.Fase != FaseEntrada.Seleccion);
                MostrarSolo(_personajes);
                break;
            case FaseEntrada.EditandoCreacion:
            case FaseEntrada.Creando:
                _crear!.EstablecerOcupada(
                    estado.Fase == FaseEntrada.Creando, estado.ErrorClave);
                MostrarSolo(_crear);
                // Focus is moved to the creation form only while editing, not while a creation
                // request is in flight.
                if (estado.Fase == FaseEntrada.EditandoCreacion)
                    Callable.From(() => _crear.FocoFixture.GrabFocus()).CallDeferred();
                break;
            case FaseEntrada.Oculta:
                Visible = false;
                break;
            // Every other phase, such as Acceso or the authenticating and registering phases, is
            // drawn by the access view.
            default:
                _acceso!.Mostrar(estado);
                MostrarSolo(_acceso);
                break;
        }
    }

    private void MostrarOpciones()
    {
        _opciones!.Mostrar(_preferencias, _acceso!.Correo);
        MostrarSolo(_opciones);
    }

    /// <summary>
    /// Also makes the flow itself visible again, undoing a previous hide from Oculta or a confirmed
    /// world.
    /// </summary>
    private void MostrarSolo(Control visible)
    {
        Visible = true;
        _acceso!.Visible = ReferenceEquals(visible, _acceso);
        _personajes!.Visible = ReferenceEquals(visible, _personajes);
        _crear!.Visible = ReferenceEquals(visible, _crear);
        _opciones!.Visible = ReferenceEquals(visible, _opciones);
        _cambioContrasena!.Visible = ReferenceEquals(visible, _cambioContrasena);
    }

    private void AplicarPreferencias(PreferenciasEntrada preferencias, bool persistir)
        => PreferenciasJuego.Aplicar(GetWindow(), preferencias, persistir);

    private void ActualizarTextos()
    {
        _acceso!.ActualizarTextos();
        _personajes!.ActualizarTextos();
        _crear!.ActualizarTextos();
        _opciones!.ActualizarTextos();
        _cambioContrasena!.ActualizarTextos();
    }

    private void EnfocarAccesoFixture() => _acceso?.EnfocarParaFixture();

    private void VerificarFixture(string fixtureId, string vista)
    {
        Control raiz = vista switch
        {
            "acceso" or "registro" => _acceso!,
            "personajes" => _personajes!,
            "crear" => _crear!,
            "opciones" => _opciones!,
            _ => throw new InvalidOperationException("vista de fixture desconocida."),
        };
        Control? esperado = vista switch
        {
            "acceso" or "registro" => _acceso!.FocoFixture,
            "personajes" => _personajes!.FocoFixture,
            "crear" => _crear!.FocoFixture,
            "opciones" => _opciones!.FocoFixture,
            _ => null,
        };
        int controles = 0;
        foreach (Control control in DescendientesVisibles(raiz))
        {
            Rect2 region = control.GetGlobalRect();
            bool interactivo = control is BaseButton or LineEdit or Slider;
            // A one-pixel tolerance applies. Any visible control outside the flow's size throws,
            // and labels add up to 32 characters of their text to the message.
            if (region.Position.X < -1f || region.End.X > Size.X + 1f
                || region.Position.Y < -1f || region.End.Y > Size.Y + 1f)
            {
                string? texto = control is Label etiqueta ? " texto=" + etiqueta.Text[..Math.Min(etiqueta.Text.Length, 32)] : string.Empty;
                throw new InvalidOperationException(
                    $"{control.GetType().Name}{texto} sale del viewport: {region} sobre {Size}.");
            }
            if (!interactivo) continue;
            controles++;
            // 47.5 rather than 48 allows for fractional layout sizes when requiring 48-pixel touch
            // targets.
            if (control.Size.Y < 47.5f)
                throw new InvalidOperationException(
                    control.GetType().Name + " no alcanza 48 px tactiles.");
            if (control.FocusMode == FocusModeEnum.None)
                throw new InvalidOperationException(
                    control.GetType().Name + " no admite navegacion por teclado.");
        }
        // At least one interactive control must exist, and the focus owner must be the view's
        // expected control.
        if (controles == 0 || esperado is null
            || GetViewport().GuiGetFocusOwner() != esperado)
            throw new InvalidOperationException(
                "el foco inicial del fixture no es estable.");
        int ranuras = vista == "personajes" ? _personajes!.RanurasFixture : 0;
        if (vista == "personajes" && ranuras != 4)
            throw new InvalidOperationException(
                "la vista no construyo sus cuatro ranuras reales.");
        if (vista == "registro" && !_acceso!.PrivacidadVisibleParaFixture)
            throw new InvalidOperationException(
                "el registro no expuso el resumen y el enlace de privacidad.");
        if (vista == "crear" && !_crear!.RechazoVisibleParaFixture)
            throw new InvalidOperationException(
                "el formulario de creacion oculto el rechazo del servidor.");
        if (vista == "acceso" && !_acceso!.RecordarVisibleParaFixture)
            throw new InvalidOperationException(
                "el acceso no expuso el control para recordar credenciales.");
        // Secrets held by the access view, the model and the connection are added up; any nonzero
        // total fails.
        int secretos = _acceso!.SecretosEnMemoriaFixture
            + (_modelo.Estado.TieneContrasena ? 1 : 0)
            + (_modelo.Estado.TieneToken ? 1 : 0)
            + (_conexion?.SecretosAccesoEnMemoria ?? 0);
        if (secretos != 0)
            throw new InvalidOperationException(
                "el fixture retuvo material secreto.");
        GD.Print($"entrada_fixture=ok id={fixtureId} vista={vista} controles={controles} "
            + $"ranuras={ranuras} secretos={secretos} recordar=ok tactil=ok foco=ok ancho=ok");
    }

    /// <summary>
    /// Walks depth-first through every node, including non-Control and hidden ones, but yields only
    /// controls that are visible in the tree.
    /// </summary>
    private static IEnumerable<Control> DescendientesVisibles(Node raiz)
    {
        foreach (Node hijo in raiz.GetChildren())
        {
            if (hijo is Control control && control.IsVisibleInTree()) yield return control;
            foreach (Control descendiente in DescendientesVisibles(hijo))
                yield return descendiente;
        }
    }
}

/*
 * Manages the session side of the server connection and the player's own actions. ActivarFixture
 * fills the world from an offline visual fixture without a socket. PedirPaso checks blocking
 * states, step cooldown and map rules before sending a sequenced move. Login, registration,
 * reconnection and character requests go through the access helpers, and the socket is reopened
 * when a request cannot be queued. DeclararAmbitos builds the table that ties each piece of
 * session state to the scopes (connection, character, map, account) whose closing resets it. Guild
 * requests are plain sends through Enviar, and only rank-limit queries carry a clock mark.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

public partial class ConexionServidor : Node, IAplicadorMensajes, IEmisorTramas, IPuertoTramas
{
    public void ActivarFixture(Visual.FixtureVisual fixture)
    {
        ArgumentNullException.ThrowIfNull(fixture);
        // The fixture may only be activated before any connection exists: no socket, a
        // disconnected phase and zero pending access requests; otherwise it throws and nothing is
        // changed.
        if (_ws is not null || _acceso.Fase != FaseConexion.Desconectada || _acceso.Pendientes != 0)
        {
            throw new InvalidOperationException(
                "Un fixture visual solo puede activarse antes de iniciar la conexion.");
        }
        // With reconnection disabled and the URL blank, AsegurarConexionParaAcceso returns early,
        // and an empty _url is what ReubicarFixture later checks to recognise an active fixture.
        _reconexionPermitida = false;
        _tokenReconexion = "";
        _url = ""; _correo = ""; _contrasena = ""; _reintentos = 0; _tiempoReconectando = 0;
        _esperaReconexion = 0; _esperaConexion = 0; _esReintento = false;
        _intentosTrasReinicio = null; _paquetesEntradaAlVencer = null;
        // Session views are cleared here by direct calls rather than by closing scopes, so
        // AmbitoCerrado does not fire during fixture activation.
        _mundo.Olvidar();
        _botinReciente.Clear();
        _personaje = new();
        _estadoContenedores.Reiniciar();
        _objetosSuelo.Clear();
        Misiones = Array.Empty<VistaMision>();
        MisionesAceptables = Array.Empty<string>();
        UltimoExamen = null; ConfirmacionInteraccion = null; UltimaInteraccion = null;
        _objetosSuelo.Clear();
        Mercado = null; Tienda = null; Fabricacion = null; UltimaFabricacion = null;
        FabricacionCambio?.Invoke();
        _recargasHabilidades.Limpiar();
        _avisoHabilidadUsada = ""; _avisoHabilidadUsadaHastaMs = 0;
        Avisos.Olvidar();
        VaciarVistaSocial();
        // Identity, map and position come from the fixture's player, and the movement state is
        // entered as a new session.
        Mapa = fixture.Mapa; MiId = fixture.Jugador.Id; MiNombre = fixture.Jugador.Nombre;
        MiForma = fixture.Jugador.Forma;
        _movimiento.Entrar(fixture.Jugador.Posicion, fixture.Jugador.Orientacion, nuevaSesion: true);
        MiUltimoAtaqueMs = 0;
        // Own vitals and attributes are fed in as frames, so the character model goes through the
        // same apply path it uses for server data.
        _personaje.Aplicar(new TramaEstadoPropio(
            fixture.Jugador.Vida, fixture.Jugador.VidaMaxima,
            fixture.Jugador.Mana, fixture.Jugador.ManaMaximo,
            fixture.Jugador.Experiencia));
        _personaje.Aplicar(new TramaAtributosPropios(
            fixture.Jugador.Atributos,
            fixture.Jugador.Peso, fixture.Jugador.Capacidad, fixture.Jugador.Nivel));
        // Each fixture entity becomes a view whose position is set through FijarPosicionFixture
        // instead of a move message, and GolpeHacia starts at the entity's own tile.
        foreach (var entidad in fixture.Entidades)
        {
            var vista = new EntidadVista
            {
                Id = entidad.Id, Nombre = entidad.Nombre, Orientacion = entidad.Orientacion,
                Vida = entidad.Vida, VidaMaxima = entidad.VidaMaxima, EsCriatura = entidad.EsCriatura,
                Forma = entidad.Forma, GolpeHacia = entidad.Posicion
            };
            vista.FijarPosicionFixture(entidad.Posicion);
            _mundo.AgregarFixture(vista);
        }
        // Inventory, equipment and abilities are applied after the entities, again as frames built
        // from fixture data.
        _personaje.Aplicar(new TramaInventario(fixture.Inventario));
        _personaje.Aplicar(new TramaEquipoPropio(fixture.Equipo));
        _personaje.Aplicar(new TramaHabilidadesPropias(fixture.Habilidades));
        ObjetivoId = null; UltimoCombatePropioMs = 0; BolsaAbierta = false; PiezaElegida = 0;
        _gremio.VaciarVista();
        EnMundo = true;
        // The public-state fingerprint is printed before MundoListo and MundoCambio, so the log
        // line records the state that listeners first see.
        string estado = Visual.FixtureVisual.HuellaEstadoPublico(this);
        GD.Print($"fixture_visual_offline={fixture.Id} estado={estado}");
        EmitSignal(SignalName.MundoListo);
        NotificarMundoCambio();
    }

    public void ReubicarFixture(int x, int y)
    {
        // Relocation is only allowed while in the world with no socket and an empty URL, which is
        // the state ActivarFixture leaves.
        if (!EnMundo || _ws is not null || _url.Length != 0)
        {
            throw new InvalidOperationException(
                "Solo se reubica al jugador de una fixture activa.");
        }
        // Only x and y change; the floor and orientation are kept. For example, a player at (3,4)
        // on floor 7 moved with ReubicarFixture(10,2) ends at (10,2) on floor 7.
        _movimiento.Entrar(
            new Posicion(x, y, _movimiento.Posicion.Piso),
            _movimiento.Orientacion, nuevaSesion: true);
        NotificarMundoCambio();
    }

    public void Caducar(ulong ahoraMs)
    {
        // The same timestamp goes to the social view, the world view and the recent-loot list, so
        // all timed entries expire against one clock reading; the loot list uses VencimientoBotin.
        _social.Caducar(ahoraMs);
        _mundo.Caducar(ahoraMs);
        CaducadorColecciones.RetirarLista(_botinReciente, ahoraMs, VencimientoBotin);
    }

    /// <summary>
    /// These internal aliases expose the movement component's prediction and acceleration expiry
    /// without copying them.
    /// </summary>
    internal PrediccionMovimiento _prediccionMovimiento => _movimiento.Prediccion;
    internal ulong _aceleracionExpiraMs => _movimiento.AceleracionExpiraMs;

    /// <summary>
    /// Factor del paso PROPIO sobre <see cref="ReglasMovimiento"/>: el estado de
    /// aturdido que el servidor avisa y el del lastre que soporta el personaje.
    /// </summary>
    private double PenalizacionPasoEn(ulong ahora)
    {
        // The stun state is looked up by the pair (own id, Aturdimiento). Its intensity counts
        // only while ExpiraEnMs is greater than the current time: a stun expiring at 5000 applies
        // at 4999 and contributes 0 at 5000.
        var aturdido = _mundo.Estados.GetValueOrDefault((MiId, TipoEstadoCombate.Aturdimiento));
        // The carried-weight penalty, the stun intensity and the time are combined by the movement
        // component into the step factor.
        return _movimiento.Penalizacion(
            ReglasPeso.Penalizacion(Peso, Capacidad),
            aturdido is not null && aturdido.ExpiraEnMs > ahora ? aturdido.Intensidad : 0,
            ahora);
    }

    public bool PedirPaso(Direccion direccion, ulong? ahoraMs = null)
    {
        // Without the world, a map or a free prediction slot, the step is refused before anything
        // changes, including orientation.
        if (!EnMundo || Mapa is null || !_prediccionMovimiento.PuedeEnviar) { return false; }
        // Callers can pass a fixed time; otherwise the engine's millisecond ticks are used.
        ulong ahora = ahoraMs ?? Time.GetTicksMsec();
        // Any unexpired state on the player whose type blocks movement refuses the step, also
        // before the orientation changes.
        if (_mundo.Estados.Values.Any(e =>
                e.ObjetivoId == MiId && e.ExpiraEnMs > ahora && ReglasEstadosCombate.BloqueaMovimiento(e.Tipo)))
        {
            return false;
        }
        // La recarga se comprueba SOBRE EL FACTOR, antes de predecir: el mismo
        // paso recalculado simularía una llegada dos veces de una tirada.
        double penalizacion = PenalizacionPasoEn(ahora);
        if (!_movimiento.RecargaCumplida(ahora)) { return false; }
        // A target tile counts as occupied when any other entity in the world view stands on it.
        var resultado = ReglasMovimiento.Comprobar(
            Mapa, MiPosicion, direccion,
            p => _mundo.Otras.Values.Any(e => e.Posicion == p));
        // The player turns toward the requested direction even when the step is refused, and the
        // view is notified so the turn is shown.
        MiOrientacion = direccion;
        if (resultado != ReglasMovimiento.Resultado.Permitido)
        {
            NotificarMundoCambio();
            return false;
        }
        // The prediction supplies the sequence number. The message is Mover, one direction byte
        // and that sequence as an int64. If the send fails, IntentarEnviar reports false and the
        // local step is not applied.
        if (!_prediccionMovimiento.IntentarEnviar(direccion, secuencia =>
            {
                var mensajeMovimiento = new EscritorBinario(TipoMensaje.Mover);
                mensajeMovimiento.EscribirByte((byte)direccion);
                // El servidor confirma únicamente este movimiento, no cualquier
                // evento individual que el mismo pedido pudiera provocar. Esta
                // marca convierte toda la respuesta en su justificante.
                mensajeMovimiento.EscribirInt64(secuencia);
                return Enviar(mensajeMovimiento);
            })) { return false; }
        // The local step uses the penalty computed before the cooldown check, so the cost recorded
        // for this step matches the factor that was checked.
        _movimiento.DarPaso(direccion, ahora, penalizacion);
        NotificarMundoCambio();
        return true;
    }

    private void ReiniciarContenedores() => _estadoContenedores.Reiniciar();

    /// <summary>
    /// This is a static pass-through to the movement component's cooldown rule, so it can be used
    /// without an instance.
    /// </summary>
    internal static bool RecargaPasoCumplida(ulong? ultimoPasoMs, ulong ahoraMs, long costeUltimoPasoMs)
        => MovimientoPropioCliente.RecargaPasoCumplida(ultimoPasoMs, ahoraMs, costeUltimoPasoMs);

    private void ReiniciarInteracciones()
    {
        // Clearing the last examine id and the interaction list, then signalling, is the reset run
        // by both the connection and map scopes.
        IdUltimoExamen = 0;
        Interacciones.Reiniciar();
        EmitSignal(SignalName.InteraccionCambio);
    }

    internal void OlvidarMundoAnterior()
    {
        // Closing the Map scope clears entities, own footprints, target, floor objects, market,
        // shop, crafting and interactions, as declared in DeclararAmbitos.
        _ambitos.Cerrar(AmbitoSesion.Mapa);
    }

    internal void AplicarEntradaPropia(EntidadVista propia)
    {
        // Movement is entered as a new session only when not already in the world, so a map change
        // inside a session keeps its movement continuity.
        _movimiento.Entrar(propia.Posicion, propia.Orientacion, nuevaSesion: !EnMundo);
        MiId = propia.Id;
        MiNombre = propia.Nombre;
        MiForma = propia.Forma;
        MiApariencia = propia.Apariencia;
        // Identity is copied from the entry view before EnMundo is set, and the character then
        // waits for fresh snapshots from the server.
        _personaje.EsperarInstantaneas();
        EnMundo = true;
        // Al cruzar de mapa el gremio se pide fresco: Reanudar() vuelve a
        // enviarle sus límites al servidor.
        _gremio.Reanudar(EnviarLimitesGremio);
        // After the guild is resumed, the floor objects are requested and MundoListo and
        // MundoConfirmado are raised, in that order.
        PedirObjetosSuelo();
        EmitSignal(SignalName.MundoListo);
        MundoConfirmado?.Invoke();
    }

    private void NotificarAccesoFallido(string clave, bool terminal = false)
    {
        // Rechazado is always emitted with the key; the terminal flag only chooses between
        // AccesoTerminado and AccesoFallido.
        EmitSignal(SignalName.Rechazado, clave);
        if (terminal) { AccesoTerminado?.Invoke(clave); } else { AccesoFallido?.Invoke(clave); }
    }

    private void NotificarMundoCambio()
    {
        // El mundo habla por mensajes lógicos; esta es la única puerta que
        // los convierte en la normal observable de vista actual.
        if (_cambiosMundo.Marcar()) { EmitirMundoCambioAhora(); }
    }

    private void EmitirMundoCambioAhora() => EmitSignal(SignalName.MundoCambio);

    private bool EnviarConMarca(EscritorBinario mensaje, out long marca)
    {
        // The mark stays 0 on every failure path, and callers get a mark only with a true result.
        marca = 0;
        if (!Enviar(mensaje)) { return false; }
        long marcaActual = _peticiones.ReservarMarca();
        // The clock request carries the reserved mark. If it cannot be sent after the main message
        // already went out, the connection is terminated as lost on send.
        if (Enviar(MensajesAcceso.SolicitarReloj(marcaActual))) { marca = marcaActual; return true; }
        Terminar(PoliticaRecepcionProtocolo.PerderPorEnvio());
        return false;
    }

    private bool Enviar(EscritorBinario mensaje)
    {
        // Returns false without trying when there is no socket or it is not Open; an engine send
        // error is logged and also gives false.
        if (_ws is not { } ws || ws.GetReadyState() != WebSocketPeer.State.Open) { return false; }
        var error = ws.Send(mensaje.AArray(), WebSocketPeer.WriteMode.Binary);
        if (error == Error.Ok) { return true; }
        GD.PushError($"[cliente] Send devolvio {error}");
        return false;
    }

    bool IEmisorTramas.Enviar(EscritorBinario mensaje)
    {
        // Sends through the frame-emitter interface also reset _esperaConexion and clear
        // _paquetesEntradaAlVencer, which the private Enviar does not.
        if (!Enviar(mensaje)) { return false; }
        _esperaConexion = 0;
        _paquetesEntradaAlVencer = null;
        return true;
    }

    private bool EnviarHola()
    {
        // Before the greeting, the server clock, ability cooldowns and any pending clock send are
        // reset. The greeting carries the local tick time stored in _saludoEnMs, and the request
        // waits in the EsperandoBienvenida phase.
        RelojServidor.Reiniciar();
        _recargasHabilidades.Limpiar();
        _envioRelojPendiente = null;
        _saludoEnMs = (long)Time.GetTicksMsec();
        EscritorBinario saludo = MensajesAcceso.Hola(null, _saludoEnMs);
        return _acceso.Pedir(saludo, PeticionAcceso.Saludo,
            FaseConexion.EsperandoBienvenida, false, this);
    }

    private void AsegurarConexionParaAcceso()
    {
        // Nothing is done without pending access requests or a URL; a socket that is still
        // connecting is left to finish.
        if (!_acceso.HayPendientes || string.IsNullOrEmpty(_url)) { return; }
        var estado = _ws?.GetReadyState();
        if (estado == WebSocketPeer.State.Connecting) { return; }
        // Retry counters and timers are zeroed and reconnection is re-enabled, so the new attempt
        // starts a fresh cycle even when the socket is already open.
        _reintentos = 0;
        _tiempoReconectando = 0;
        _ultimoRestanteAnunciado = -1;
        _esperaReconexion = 0;
        _esperaConexion = 0;
        _esReintento = false;
        _intentosTrasReinicio = null;
        _reconexionPermitida = true;
        _paquetesEntradaAlVencer = null;
        if (estado == WebSocketPeer.State.Open) { return; }
        // The old peer is detached and _estadoPrevio set to Closed before it is closed, so
        // tracking starts from a closed state and the new socket replaces it.
        var viejo = _ws;
        _ws = null;
        _estadoPrevio = WebSocketPeer.State.Closed;
        viejo?.Close();
        AbrirSocket(esReintento: false);
    }

    public void Registrar(string correo, string contrasena)
    {
        // Un registro fallido ha dejado el socket cerrado y los pendientes vacíos: reabrirlo desde
        // el correo y la contraseña ya guardados evita que la siguiente orden encuentre el ciclo
        // todavía desmontándose y se pierda en silencio.
        _correo = correo; _contrasena = contrasena;
        // The credentials are stored before the request, so when Pedir cannot queue it, the
        // reopened connection still has them.
        if (!_acceso.Pedir(CredencialesEscritas(TipoMensaje.Registrar, correo, contrasena),
                PeticionAcceso.Alta, null, true, this)) { AsegurarConexionParaAcceso(); }
    }

    public void Autenticar(string correo, string contrasena)
    {
        // If the access request cannot be queued, the connection is reopened with the credentials
        // PedirAcceso already stored.
        if (!PedirAcceso(correo, contrasena)) { AsegurarConexionParaAcceso(); }
    }

    public bool CambiarContrasena(string actual, string nueva)
    {
        // The in-flight flag is set only after a successful send, so a failed send leaves no
        // change marked as pending.
        if (!Enviar(MensajesAcceso.CambiarContrasena(actual, nueva))) { return false; }
        _cambioContrasenaEnVuelo = true;
        return true;
    }

    public void PedirPersonajes()
    {
        PedirPersonajes(MensajesPersonajes.Pedir(), PeticionPersonajes.Lista);
    }

    public void CrearPersonaje(PeticionCrearPersonaje peticion)
    {
        PedirPersonajes(MensajesPersonajes.Crear(peticion), PeticionPersonajes.Creacion);
    }

    public void SeleccionarPersonaje(long personajeId)
    {
        PedirPersonajes(MensajesPersonajes.Seleccionar(personajeId),
            PeticionPersonajes.Seleccion, personajeId);
    }

    private void PedirPersonajes(EscritorBinario mensaje, PeticionPersonajes proposito,
        long personajeId = 0)
    {
        // If the character request cannot be queued, the connection ends as lost on send rather
        // than leaving the request hanging.
        if (!_personajesAcceso.Pedir(mensaje, proposito, this, personajeId))
        {
            Terminar(PoliticaRecepcionProtocolo.PerderPorEnvio());
        }
    }

    public void CerrarSesion()
    {
        Terminar(PoliticaRecepcionProtocolo.SesionCerrada());
    }

    public void OlvidarSecretos()
    {
        // Closing the Account scope clears the reconnection token, the password, the character id,
        // the character list and the social view.
        _ambitos.Cerrar(AmbitoSesion.Cuenta);
        NotificarMundoCambio();
    }

    /// <summary>
    /// Set only by ConfirmarIdentidadPersonaje and returned to 0 when the Account scope closes.
    /// </summary>
    public long MiPersonajeId { get; internal set; }

    private void ConfirmarIdentidadPersonaje()
    {
        // The requested id is captured before authorisation. When entry is not authorised, nothing
        // changes.
        long solicitado = _personajesAcceso.SeleccionPendiente;
        if (!_personajesAcceso.AutorizarEntradaMundo(EnMundo))
        {
            return;
        }
        // Only a different character closes the Character scope: with 12 active and 15 selected,
        // character state is reset and the id becomes 15. Reselecting 12 keeps it, though
        // containers are always reset.
        if (MiPersonajeId != solicitado) { ReiniciarIdentidadPersonaje(); }
        MiPersonajeId = solicitado;
        ReiniciarContenedores();
    }

    private void ReiniciarIdentidadPersonaje()
    {
        _ambitos.Cerrar(AmbitoSesion.Personaje);
        NotificarMundoCambio();
    }

    private void VaciarVistaMercado()
    {
        Mercado = null;
        EmitSignal(SignalName.MercadoCambio);
    }

    private void VaciarVistaSocial()
    {
        // Any in-flight social preference change is abandoned before the view is cleared; then the
        // channel returns to General and the chat is closed.
        _preferenciasSocialesEnVuelo.Abandonar();
        _social.Olvidar();
        CanalActivo = CanalChat.General;
        ChatAbierto = false;
        EmitSignal(SignalName.SocialCambio);
    }

    /// <summary>
    /// Pide el acceso guardando el correo y la contraseña para poder reconectar si el
    /// servidor se cae o se reinicia.
    /// </summary>
    private bool PedirAcceso(string correo, string contrasena)
    {
        _correo = correo;
        _contrasena = contrasena;
        // The request waits in the EsperandoAutenticacion phase; the credentials stay stored even
        // if it could not be queued.
        return _acceso.Pedir(
            CredencialesEscritas(TipoMensaje.Autenticar, correo, contrasena),
            PeticionAcceso.Acceso, FaseConexion.EsperandoAutenticacion, true, this);
    }

    /// <summary>
    /// Serializa correo y contraseña, en ese orden.
    /// </summary>
    private static EscritorBinario CredencialesEscritas(TipoMensaje tipo, string correo, string contrasena)
    {
        var mensaje = new EscritorBinario(tipo);
        mensaje.EscribirCadena(correo);
        mensaje.EscribirCadena(contrasena);
        return mensaje;
    }

    private bool EnviarReconexion()
    {
        // Reconnection sends only the stored token, not the credentials, and waits in the
        // EsperandoReconexion phase.
        var mensaje = new EscritorBinario(TipoMensaje.Reconectar);
        mensaje.EscribirCadena(_tokenReconexion);
        return _acceso.Pedir(mensaje, PeticionAcceso.Acceso,
            FaseConexion.EsperandoReconexion, false, this);
    }

    /// <summary>
    /// Se avisa cada vez que se cierra un ámbito de la sesión.
    /// </summary>
    public event System.Action<AmbitoSesion> AmbitoCerrado;

    /// <summary>
    /// Qué deja de ser verdad, y cuándo, al cerrar cada ámbito. Esta tabla ES
    /// el listado de lo tocante a una sesión.
    /// </summary>
    private void DeclararAmbitos()
    {
        var ambitos = _ambitos;

        // Each entry gives a label, the scopes whose closing runs it, the reset action and the
        // names of the members it covers; entries listing two scopes run when either one closes.
        ambitos.Declarar("perfil de lanzamiento", new[] { AmbitoSesion.Conexion },
            () => Perfil = PerfilLanzamiento.Completo,
            new[] { nameof(Perfil) });
        ambitos.Declarar("vivienda", new[] { AmbitoSesion.Conexion, AmbitoSesion.Personaje },
            ReiniciarVivienda, new[] { "_vivienda" });
        ambitos.Declarar("contenedores", new[] { AmbitoSesion.Conexion, AmbitoSesion.Personaje }, () =>
        {
            ReiniciarContenedores();
            EmitSignal(SignalName.ContenedoresCambio);
        }, new[] { "_estadoContenedores" });
        // Missions are tied only to the Character scope, so a map change keeps them.
        ambitos.Declarar("misiones", new[] { AmbitoSesion.Personaje }, () =>
        {
            // La vista de misiones es del personaje activo en el mundo: un cierre que no la vacía
            // deja las misiones abiertas de la sesión pasada visibles en la nueva.
            Misiones = System.Array.Empty<VistaMision>();
            MisionesAceptables = System.Array.Empty<string>();
        }, new[] { nameof(Misiones), nameof(MisionesAceptables) });
        ambitos.Declarar("tácticas en vuelo", new[] { AmbitoSesion.Conexion, AmbitoSesion.Personaje }, () =>
        {
            // Una petición de táctica no contestada no sobrevive al personaje ni a la sesión.
            _tacticasEnVuelo.Abandonar();
            EmitSignal(SignalName.TacticaCambio);
        }, new[] { "_tacticasEnVuelo" });
        ambitos.Declarar("táctica", new[] { AmbitoSesion.Personaje }, () =>
        {
            Tactica = ConfiguracionTactica.Predeterminada;
            EmitSignal(SignalName.TacticaCambio);
        }, new[] { nameof(Tactica) });
        ambitos.Declarar("objetivos en vuelo", new[] { AmbitoSesion.Personaje }, () =>
        {
            _objetivosEnVuelo.Abandonar();
        }, new[] { "_objetivosEnVuelo" });
        ambitos.Declarar("inventario pedido", new[] { AmbitoSesion.Personaje }, () =>
        {
            // La petición de una hoja estaba hecha para el personaje de la sesión
            // pasada. Seguir como "pedida" congelaba la hoja.
            _inventarioEnCurso = _inventarioDemandado = false;
            _marcaInventario = 0L;
        }, new[] { "_inventarioEnCurso", "_inventarioDemandado", "_marcaInventario" });
        // Closing the Character scope resets the character model; the Account scope does not list
        // it.
        ambitos.Declarar("personaje", new[] { AmbitoSesion.Personaje }, () => _personaje.Reiniciar(),
            new[] { nameof(_personaje) });
        ambitos.Declarar("recargas", new[] { AmbitoSesion.Personaje },
            () => _recargasHabilidades.Limpiar(), new[] { nameof(_recargasHabilidades) });
        ambitos.Declarar("interfaz del personaje", new[] { AmbitoSesion.Personaje },
            () => { PiezaElegida = 0L; BolsaAbierta = false; }, new[] { "Interfaz" });
        ambitos.Declarar("avisos", new[] { AmbitoSesion.Personaje }, () =>
        {
            Avisos.Olvidar();
            _avisoHabilidadUsada = "";
            _avisoHabilidadUsadaHastaMs = 0;
        }, new[] { nameof(Avisos), "_avisoHabilidadUsada", "_avisoHabilidadUsadaHastaMs" });
        ambitos.Declarar("combate", new[] { AmbitoSesion.Personaje }, () =>
        {
            UltimoCombatePropioMs = 0;
            MiUltimoAtaqueMs = 0;
        }, new[] { nameof(UltimoCombatePropioMs), nameof(MiUltimoAtaqueMs) });
        ambitos.Declarar("botín", new[] { AmbitoSesion.Personaje }, () => _botinReciente.Clear(),
            new[] { "_botinReciente", nameof(BotinReciente) });
        ambitos.Declarar("gremio", new[] { AmbitoSesion.Personaje },
            () => { _gremio.Olvidar(); EmitSignal(SignalName.GremioCambio); }, new[] { "_gremio" });
        // Map-scoped entries cover whatever belongs to the current map: entities, footprints,
        // target, floor objects and the views of nearby services.
        ambitos.Declarar("entidades del mapa", new[] { AmbitoSesion.Mapa }, () => _mundo.Olvidar(),
            new[] { nameof(_mundo) });
        ambitos.Declarar("pisadas propias", new[] { AmbitoSesion.Mapa }, () => _pisadas.Olvidar(),
            new[] { nameof(_pisadas) });
        ambitos.Declarar("objetivo", new[] { AmbitoSesion.Mapa }, () => ObjetivoId = null,
            new[] { nameof(ObjetivoId) });
        ambitos.Declarar("objetos de suelo", new[] { AmbitoSesion.Mapa },
            () => _objetosSuelo.Clear(), new[] { "_objetosSuelo", nameof(ObjetosSuelo) });
        ambitos.Declarar("mercado", new[] { AmbitoSesion.Mapa }, VaciarVistaMercado,
            new[] { nameof(Mercado) });
        ambitos.Declarar("tienda", new[] { AmbitoSesion.Mapa }, () =>
        {
            Tienda = null;
            EmitSignal(SignalName.TiendaCambio);
        }, new[] { nameof(Tienda) });
        ambitos.Declarar("fabricación", new[] { AmbitoSesion.Mapa }, () =>
        {
            Fabricacion = null;
            UltimaFabricacion = null;
            FabricacionCambio?.Invoke();
        }, new[] { nameof(Fabricacion), nameof(UltimaFabricacion) });
        // Las interacciones se contestan con mensajes propios que el gestor de
        // turnos no ve. Cada petición en vuelo se declara aquí y el cierre la abandona.
        ambitos.Declarar("interacciones en vuelo", new[] { AmbitoSesion.Conexion },
            () => { _examenesEnVuelo.Abandonar(); _interaccionesEnVuelo.Abandonar(); },
            new[] { "_examenesEnVuelo", "_interaccionesEnVuelo" });
        ambitos.Declarar("interacciones", new[] { AmbitoSesion.Conexion, AmbitoSesion.Mapa },
            ReiniciarInteracciones, new[] { nameof(IdUltimoExamen), nameof(Interacciones) });
        ambitos.Declarar("social", new[] { AmbitoSesion.Cuenta },
            VaciarVistaSocial, new[] { "_preferenciasSocialesEnVuelo", "_social" });
        // Closing the access entry drops the character id, the token, the password, the access
        // state and the character list, and marks the character access as having lost its socket.
        ambitos.Declarar("acceso", new[] { AmbitoSesion.Cuenta }, () =>
        {
            MiPersonajeId = 0;
            _tokenReconexion = string.Empty;
            _contrasena = string.Empty;
            _acceso.Olvidar();
            PersonajesCuenta = null;
            _personajesAcceso.SocketCaido();
        }, new[] { nameof(MiPersonajeId), "_tokenReconexion", "_contrasena", "_acceso",
                   nameof(PersonajesCuenta), "_personajesAcceso" });
        // Permanent entries name members deliberately left out of every scope, each with the
        // reason stated in its label.
        ambitos.Permanente("la máquina de transporte: la gobiernan Terminar, ProgramarReconexion y la sesión iniciada",
            nameof(_ws), nameof(_estadoPrevio), nameof(_url), nameof(_cambioContrasenaEnVuelo),
            nameof(_reintentos), nameof(_esperaReconexion), nameof(_esReintento), nameof(_reconexionPermitida),
            nameof(_tiempoReconectando), nameof(_ultimoRestanteAnunciado), nameof(_motivoEspera),
            nameof(_intentosTrasReinicio), nameof(_avisoEsperaReinicio), nameof(_esperaConexion),
            nameof(_paquetesEntradaAlVencer), nameof(_envioRelojPendiente), nameof(_ultimaRespuestaServidorMs),
            nameof(_siguienteMuestraReloj), nameof(_saludoEnMs), nameof(_presupuestoRecepcion),
            nameof(_peticiones), nameof(EnMundo));
        // El estado del mundo se reescribe entero al volver a entrar: la entrada
        // que declara "mundo listo" lo deja fresco antes de que nadie lo lea, así
        // que un cierre de más solo destruiría estado recalculado.
        ambitos.Permanente("lo reescribe cada entrada al mundo antes de que nadie lo lea",
            nameof(Mapa), nameof(RejillaMinimapa), nameof(MiId), nameof(MiNombre), nameof(MiForma),
            nameof(MiApariencia), nameof(_movimiento));
        ambitos.Permanente("contador monótono: volver a cero haría que su lector confundiera un suceso nuevo con uno visto",
            nameof(HabilidadesSolicitadas), nameof(BotinesRecibidos), nameof(_siguienteExamen));
        ambitos.Permanente("el correo recordado es una preferencia; lo borra Terminar en un cierre sin credenciales",
            nameof(_correo));
        ambitos.Permanente("mecánica sin estado de sesión: agrupa notificaciones o reutiliza listas de trabajo",
            nameof(_cambiosMundo), nameof(_aplicadorCreado));
        ambitos.Permanente("el propio registro de ámbitos", nameof(_ambitos));

        // The registry's Cerrado event is forwarded so outside listeners learn of each closed
        // scope through AmbitoCerrado.
        ambitos.Cerrado += ambito => AmbitoCerrado?.Invoke(ambito);
    }

    // --- Gremio ---

    public void PedirGremioPropio()
    {
        // The own-guild card query uses guild id 0; the send result is ignored.
        Enviar(MensajesGremios.Consultar(new(ConsultaGremio.Ficha, 0)));
    }

    public void PedirGremio(long gremioId)
    {
        // Abrir returns the rank ids whose limits still need requesting. They are requested after
        // the card, stock and rank queries.
        var limitesAEnviar = _gremio.Abrir(gremioId);
        Enviar(MensajesGremios.Consultar(new(ConsultaGremio.Ficha, gremioId)));
        Enviar(MensajesGremios.Consultar(new(ConsultaGremio.Existencias, gremioId)));
        Enviar(MensajesGremios.Consultar(new(ConsultaGremio.Rangos, gremioId)));
        foreach (var rangoId in limitesAEnviar) { PedirLimitesGremio(rangoId); }
        EmitSignal(SignalName.GremioCambio);
    }

    public void PedirInvitacionesGremio()
    {
        Enviar(MensajesGremios.ConsultarInvitaciones());
    }

    public void PedirLimitesGremio(long rangoId)
    {
        // The guild state decides whether to send, and uses EnviarLimitesGremio for the marked
        // send.
        _gremio.PedirLimites(rangoId, EnviarLimitesGremio);
    }

    private long? EnviarLimitesGremio(long gremioId, long rangoId)
    {
        // Returns null when either the query or its clock request could not be sent; otherwise it
        // returns the mark that identifies the reply.
        if (!EnviarConMarca(MensajesGremios.ConsultarLimites(new(gremioId, rangoId)),
                out long marcaLimites)) { return null; }
        return marcaLimites;
    }

    public void CrearGremio(string nombre, string motivo)
    {
        Enviar(MensajesGremios.Crear(new(nombre, motivo)));
    }

    public void DisolverGremio(string motivo)
    {
        // Disband, leave and expel act on the current GremioId rather than on an id passed in.
        Enviar(MensajesGremios.Actuar(new(AccionGremio.Disolver, GremioId, motivo)));
    }

    public void AceptarInvitacionGremio(long gremioId, string motivo)
    {
        Enviar(MensajesGremios.Actuar(new(AccionGremio.AceptarInvitacion, gremioId, motivo)));
    }

    public void RechazarInvitacionGremio(long gremioId, string motivo)
    {
        Enviar(MensajesGremios.Actuar(new(AccionGremio.RechazarInvitacion, gremioId, motivo)));
    }

    public void SalirGremio(string motivo)
    {
        Enviar(MensajesGremios.Actuar(new(AccionGremio.Salir, GremioId, motivo)));
    }

    public void ExpulsarDeGremio(long miembroId, string motivo)
    {
        Enviar(MensajesGremios.ActuarSobreMiembro(new(AccionMiembroGremio.Expulsar, GremioId,
            miembroId, motivo)));
    }
}

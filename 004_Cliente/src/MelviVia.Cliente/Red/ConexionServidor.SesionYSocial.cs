/*
 * Runs the client side of the game connection. _Process polls the WebSocket once per frame: it
 * sends the hello when the socket opens, passes received packets to TuberiaRecepcion within a
 * per-frame budget, and handles closes and timeouts. Session frames such as the welcome, session
 * start and rejection drive the _acceso state machine and emit signals. Every loss or failure ends
 * in Terminar, which clears per-connection state and applies a SecuelaCierre; it then either
 * reports a final failure or calls ProgramarReconexion, which sets a backoff that _Process counts
 * down before AbrirSocket reopens the socket. The remaining public methods build binary request
 * frames for groups, chat, social features and housing, and housing results trigger follow-up
 * queries.
 */
using System;
using System.Linq;
using Godot;
using MelviVia.Reglas;
using MelviVia.Reglas.Grupos;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;
using MelviVia.Reglas.Vivienda;
using Proto = MelviVia.Reglas.Protocolo.Protocolo;

namespace MelviVia.Cliente.Red;

public partial class ConexionServidor : Node, IAplicadorMensajes, IEmisorTramas, IPuertoTramas
{
    /// <summary>
    /// Explicit IPuertoTramas members give holders of this port read and write access to the
    /// private inventory request fields; Terminar resets _marcaInventario to 0 but does not touch
    /// the two flags.
    /// </summary>
    long IPuertoTramas.MarcaInventario { get => _marcaInventario; set => _marcaInventario = value; }

    bool IPuertoTramas.InventarioEnCurso { get => _inventarioEnCurso; set => _inventarioEnCurso = value; }

    bool IPuertoTramas.InventarioDemandado { get => _inventarioDemandado; set => _inventarioDemandado = value; }

    /// <summary>
    /// The decoding context is rebuilt from the current Mapa and MiId for every packet. A map
    /// change applied by one packet (see AplicarEntradaAlMundo) is therefore already seen when the
    /// next packet is decoded.
    /// </summary>
    internal void Procesar(byte[] datos)
    {
        TuberiaRecepcion.Procesar(
            datos,
            _acceso.Fase,
            _acceso.Cabeza,
            new ContextoDecodificacion(Mapa, MiId),
            this);
    }

    /// <summary>
    /// Turns reconnection off before anything else. When _Process later sees this socket reach
    /// Closed, it returns early because _reconexionPermitida is false, so the self-requested close
    /// is not handled as a drop. _ws is not cleared here; _Process clears it once the peer reports
    /// Closed.
    /// </summary>
    private void PausarHastaAccesoExplicito()
    {
        WebSocketPeer? ws = _ws;
        _reconexionPermitida = false;
        _esReintento = false;
        _acceso.SocketCaido();
        _personajesAcceso.SocketCaido();
        _acceso.IrA(FaseConexion.Desconectada);
        // With no peer there is nothing to close, but the phase and flags above have still been
        // reset.
        if (ws is null)
            return;
        // Code 1000 is the normal WebSocket closure code.
        ws.Close(1000, "esperando acceso");
    }

    private void AplicarBienvenida(TramaBienvenida bienvenida)
    {
        // A version the protocol rejects or a non-client content identity throws
        // ProtocoloMalFormadoException, which the receive loop in _Process catches and routes to
        // DescartarPorProtocolo.
        if (!Proto.Comprobar(new VersionProtocolo(bienvenida.Mayor, bienvenida.Menor)).Aceptado
            || bienvenida.Identidad != IdentidadContenido.Cliente)
        {
            throw new ProtocoloMalFormadoException("Contenido o versión de servidor incompatible.");
        }

        // A welcome without a profile falls back to PerfilLanzamiento.Completo.
        Perfil = bienvenida.Perfil ?? PerfilLanzamiento.Completo;

        // A negative EnvioClienteMs means the server echoed no timestamp, so no clock sample is
        // taken. Otherwise the echo must equal the time stored when the hello was sent, and
        // RelojServidor must accept the sample. Example: a hello sent at 5000 ms must come back as
        // 5000.
        if (bienvenida.Reloj.EnvioClienteMs >= 0)
        {
            if (bienvenida.Reloj.EnvioClienteMs != _saludoEnMs
                || !RelojServidor.Muestrear(
                    _saludoEnMs,
                    (long)Time.GetTicksMsec(),
                    bienvenida.Reloj.RecibidoServidorMs,
                    bienvenida.Reloj.EnviadoServidorMs))
            {
                throw new ProtocoloMalFormadoException("Respuesta temporal de saludo no correlacionada.");
            }
            // Schedules the first periodic clock request 10 s from now; _Process treats 0 as "not
            // scheduled", so before a welcome with an echo no requests go out.
            _siguienteMuestraReloj = Time.GetTicksMsec() + 10_000UL;
        }

        // _acceso picks the next step from the resumption material: whether this socket is a
        // retry, the stored token, email and password.
        AccionTrasBienvenida accion = _acceso.RecibirBienvenida(
            ContextoReanudacion.DesdeMaterial(_esReintento, _tokenReconexion, _correo, _contrasena),
            this);

        switch (accion)
        {
            // Ninguna only counts as a plain connection when no request is at the head and none
            // are pending. Any other Ninguna matches no case and does nothing.
            case AccionTrasBienvenida.Ninguna when _acceso.Cabeza is null && !_acceso.HayPendientes:
                EmitSignal(SignalName.Conectado);
                PausarHastaAccesoExplicito();
                break;

            case AccionTrasBienvenida.AnunciarConexion:
                EmitSignal(SignalName.Conectado);
                PausarHastaAccesoExplicito();
                break;

            // The action asks to drop the socket; it is handled through the same loss-on-send
            // sequel as a failed write.
            case AccionTrasBienvenida.PerderSocket:
                Terminar(PoliticaRecepcionProtocolo.PerderPorEnvio());
                break;

            case AccionTrasBienvenida.AnunciarAcceso:
                EmitSignal(SignalName.EstadoRed, "sesion.estado.autenticando");
                break;

            case AccionTrasBienvenida.RegistroConfirmado:
                RegistroDisponible?.Invoke();
                break;

            // Resumption sends the stored token. If the send fails, the connection is treated as
            // lost, which sends it back through Terminar and the backoff.
            case AccionTrasBienvenida.Reanudar:
                EmitSignal(SignalName.EstadoRed, "red.estado.reanudando");
                if (!EnviarReconexion())
                    Terminar(PoliticaRecepcionProtocolo.PerderPorEnvio());
                break;

            // Re-login reuses the stored email and password; a failed send is handled as a lost
            // socket.
            case AccionTrasBienvenida.Reautenticar:
                EmitSignal(SignalName.EstadoRed, "sesion.estado.autenticando");
                if (!PedirAcceso(_correo, _contrasena))
                    Terminar(PoliticaRecepcionProtocolo.PerderPorEnvio());
                break;
        }
    }

    /// <summary>
    /// Returns true only while a password change is in flight and clears the flag at once. A later
    /// rejection therefore emits CambioContrasenaRechazado at most once per change.
    /// </summary>
    private bool ConsumirCambioContrasena(string motivoClave)
    {
        if (!_cambioContrasenaEnVuelo)
            return false;

        _cambioContrasenaEnVuelo = false;
        EmitSignal(SignalName.CambioContrasenaRechazado, motivoClave);
        return true;
    }

    private void AplicarSesionIniciada(TramaSesionIniciada sesion)
    {
        // _acceso turns the frame into the confirmed identity, and the id and token are taken from
        // that result rather than straight from the frame.
        IdentidadSesion identidad = _acceso.RecibirSesionIniciada(sesion.CuentaId, sesion.TokenReconexion);
        _ambitos.Cerrar(AmbitoSesion.Login);
        // Guild limit queries are rescheduled as soon as a session exists.
        ReprogramarConsultasLimitesGremio();
        MiId = identidad.CuentaId;
        _tokenReconexion = identidad.TokenReconexion;
        // The password is cleared from memory once a token exists; later resumptions use
        // _tokenReconexion.
        _contrasena = string.Empty;
        // Backoff counters and the restart counter are reset, so the next drop starts again at the
        // first, shortest wait.
        _reintentos = 0;
        _tiempoReconectando = 0;
        _ultimoRestanteAnunciado = -1;
        _esReintento = false;
        _intentosTrasReinicio = null;
        _reconexionPermitida = true; // a partir de aquí la caída emprende una reanudación
        EmitSignal(SignalName.SesionIniciada);
        SesionDisponible?.Invoke();
    }

    /// <summary>
    /// El servidor rechaza la petición en cabeza: la de personajes si había una en vuelo; si no, la de acceso,
    /// que decide si se espera sitio, se avisa, se olvida el token o el acceso falla.
    /// </summary>
    private void AplicarRechazo(string motivo)
    {
        // A pending character request owns the rejection; in that case _acceso is not consulted
        // and its state stays unchanged.
        if (_personajesAcceso.RecibirRechazo() is not null)
        {
            NotificarAccesoFallido(motivo);
            return;
        }
        // _acceso decides using four facts: whether the token was invalid, whether both email and
        // password are stored, whether this follows a server restart, and whether the server is
        // full.
        AccionTrasRechazo accion = _acceso.RecibirRechazo(
            motivo == ClavesTraduccion.Sesion.TokenInvalido,
            !string.IsNullOrEmpty(_correo) && !string.IsNullOrEmpty(_contrasena),
            _intentosTrasReinicio is not null,
            motivo == ClavesTraduccion.Red.ServidorLleno);
        // Con la respuesta del servidor el intento de reconexión ya ha terminado.
        _esReintento = false;
        if (accion.EsperarSitioTrasReinicio)
        {
            // After a restart with the server still full, the wait notice is shown first, then
            // Terminar closes and schedules the retry with that sequel's wait.
            SecuelaCierre espera = PoliticaRecepcionProtocolo.EsperarSitioTrasReinicio();
            CambiarAvisoDeLaEspera(espera.ClaveEstado);
            Terminar(espera);
        }
        else if (accion.EsRechazoDeJuego)
        {
            // A game-level rejection only shows a notice and refreshes the world view; the session
            // and socket stay as they are.
            Avisos.Emitir(TipoAviso.AccionRechazada, motivo, Time.GetTicksMsec());
            NotificarMundoCambio();
        }
        else if (accion.OlvidarToken && accion.PorReinicio)
        {
            // The token is dropped because the session was lost in a restart. The socket is not
            // paused here; the handler decides what follows.
            _tokenReconexion = "";
            SesionPerdidaPorReinicio?.Invoke();
        }
        else
        {
            // In the last branch the token is cleared only when _acceso asks for it; stored email
            // and password are kept.
            if (accion.OlvidarToken) _tokenReconexion = "";
            // El acceso fallido deja el socket en reposo, como tras la primera bienvenida: el siguiente lo reabre.
            PausarHastaAccesoExplicito();
            NotificarAccesoFallido(motivo);
        }
    }

    /// <summary>
    /// Expulsion is a SecuelaCierre built from the server's reason and goes through the normal
    /// Terminar path.
    /// </summary>
    internal void AplicarExpulsion(string motivo) =>
        Terminar(PoliticaRecepcionProtocolo.Expulsar(motivo));

    internal void RefrescarPlazosTemporales(ulong ahora)
    {
        // Called from _Process on every frame while EnMundo, with the same tick value the frame
        // read.
        _mundo.RefrescarPlazos(ahora, RelojServidor);
        // La misma caducidad alimenta la curva del personaje; una sola decisión temporal controla vista y física.
        _movimiento.RefrescarAceleracion(ahora, RelojServidor);
        NotificarMundoCambio();
    }

    /// <summary>
    /// Incoming frames from the reception pipeline are passed on unchanged to _aplicador.
    /// </summary>
    void IAplicadorMensajes.Aplicar(TramaDelServidor trama) => _aplicador.Aplicar(trama);

    /// <summary>
    /// Each received entity is stamped with the current engine tick when it is turned into its view
    /// form.
    /// </summary>
    private static EntidadVista AVista(EntidadRecibida entidad) =>
        EstadoMundoVisibleCliente.AVista(entidad, Time.GetTicksMsec());

    internal void AplicarEntradaAlMundo(MapaZona mapa, EntidadRecibida propia)
    {
        // The previous world is forgotten before the new map is set, and the minimap grid is
        // cleared so nothing from the old zone survives the change.
        OlvidarMundoAnterior();
        Mapa = mapa;
        RejillaMinimapa = null;
        AplicarEntradaPropia(AVista(propia));
        // Only the two objective zones get an entry notice. The cave id is checked a second time
        // to choose which translation key is shown.
        if (mapa.Id == ObjetivoCaravanaJunco.ZonaId || mapa.Id == ObjetivoCuevaTroll.ZonaId)
            Avisos.Emitir(TipoAviso.EntradaZona, mapa.Id == ObjetivoCuevaTroll.ZonaId
                ? "cueva.troll.entrada"
                : "caravana.junco.entrada", Time.GetTicksMsec());
    }

    // ========================================================== grupo (peticiones)

    public void InvitarAlGrupo(long entidadId)
    {
        // Group invite and kick requests carry only the target entity id as an Int64 (see
        // EnviarConEntidad).
        EnviarConEntidad(TipoMensaje.InvitarAlGrupo, entidadId);
    }

    public void ExpulsarDelGrupo(long entidadId)
    {
        EnviarConEntidad(TipoMensaje.ExpulsarDelGrupo, entidadId);
    }

    // ========================================================== chat

    public void Hablar(CanalChat canal, string texto)
    {
        // Null, empty or whitespace-only text sends nothing and shows no notice.
        if (string.IsNullOrWhiteSpace(texto)) return;
        // Comando resuelto aquí mismo: el servidor no adivina a quién va la conversación.
        if (texto.TrimStart().StartsWith('/'))
        {
            ulong ahora = Time.GetTicksMsec();
            // A command line that is not a valid private-message command shows the generic chat
            // command error.
            if (ComandoPrivado.Leer(texto) is not (var receptor, var cuerpo))
            {
                Avisos.Emitir(TipoAviso.AccionRechazada, ClavesComandoChat, ahora);
                return;
            }
            // A valid command with an empty body, for example "/name" alone, is rejected before
            // the recipient is looked up.
            if (cuerpo.Length == 0)
            {
                Avisos.Emitir(TipoAviso.AccionRechazada, "chat.error.privado_sin_texto", ahora);
                return;
            }
            // The recipient name is resolved against the friend list (empty when Social is null),
            // Oidos and MiId. An unknown name shows an error that includes the typed name.
            if (ComandoPrivado.Resolver(receptor, Social?.Amigos ?? [], Oidos, MiId) is not (var id, var nombre))
            {
                Avisos.Emitir(TipoAviso.AccionRechazada, "chat.error.privado_desconocido", ahora, receptor);
                return;
            }
            // El comando es pasajero: la conversación elegida al pulsar enviar no cambia.
            CanalChat anterior = CanalActivo;
            // ElegirPrivado sets the recipient and switches CanalActivo to private. Afterwards
            // only CanalActivo is restored, so the chosen private recipient stays selected.
            ElegirPrivado(id, nombre);
            Hablar(CanalChat.Privado, cuerpo);
            CanalActivo = anterior;
            return;
        }
        if (canal == CanalChat.Privado)
        {
            // Private frame: the Int64 recipient from DestinatarioPrivadoId, followed by the
            // normalised text.
            EscritorBinario privado = new(TipoMensaje.HablarPrivado, 8 + 256);
            privado.EscribirInt64(DestinatarioPrivadoId);
            privado.EscribirCadena(ReglasChat.Normalizar(texto));
            Enviar(privado);
            return;
        }
        // Channel frame: one byte holding the CanalChat value, followed by the normalised text.
        EscritorBinario escritor = new(TipoMensaje.Hablar, 256);
        escritor.EscribirByte((byte)canal);
        escritor.EscribirCadena(ReglasChat.Normalizar(texto));
        Enviar(escritor);
    }

    public void ElegirPrivado(long cuentaId, string nombre)
    {
        _social.ElegirPrivado(cuentaId, nombre);
        // Choosing a private conversation always makes private the active channel.
        CanalActivo = CanalChat.Privado;
    }

    // ========================================================== social (peticiones)

    public void PedirAmigos() => Enviar(new EscritorBinario(TipoMensaje.PedirAmigos, 64));

    public void SolicitarAmistad(long cuentaId) =>
        EnviarConEntidad(TipoMensaje.SolicitarAmistad, cuentaId);

    /// <summary>
    /// The name is trimmed before it is sent.
    /// </summary>
    public void SolicitarAmistadPorNombre(string nombre) => Enviar(MensajesSociales.SolicitudPorNombre(nombre.Trim()));

    public void AceptarAmistad(long cuentaId) =>
        EnviarConEntidad(TipoMensaje.AceptarAmistad, cuentaId);

    public void RechazarSolicitudAmistad(long cuentaId) =>
        EnviarConEntidad(TipoMensaje.RechazarSolicitudAmistad, cuentaId);

    public void QuitarAmigo(long cuentaId) =>
        EnviarConEntidad(TipoMensaje.QuitarAmigo, cuentaId);

    /// <summary>
    /// The note is trimmed before it is sent.
    /// </summary>
    public void ActualizarNotaAmigo(long cuentaId, string nota) =>
        Enviar(MensajesSociales.ActualizarNota(cuentaId, nota.Trim()));

    /// <summary>Última intención enviable pendiente de confirmación; sin ella, las preferencias
    /// sociales vigentes.</summary>
    public PreferenciasSociales PreferenciasSocialesEditables =>
        _preferenciasSocialesEnVuelo.Ultima(out PreferenciasSociales ultima)
            ? ultima
            : Social.Preferencias;

    /// <summary>
    /// The preferences are recorded as in flight only when the send succeeded, under the mark it
    /// returned, so a later confirmation can be matched. The signal fires either way, and the UI
    /// re-reads PreferenciasSocialesEditables, which shows the newest in-flight preferences if
    /// there are any.
    /// </summary>
    public void GuardarPreferenciasSociales(PreferenciasSociales preferencias)
    {
        if (EnviarConMarca(MensajesSociales.GuardarPreferencias(preferencias), out long marca))
            _preferenciasSocialesEnVuelo.Apuntar(preferencias, marca);
        EmitSignal(SignalName.SocialCambio);
    }

    public void Bloquear(long cuentaId) =>
        EnviarConEntidad(TipoMensaje.Bloquear, cuentaId);

    public void Desbloquear(long cuentaId) =>
        EnviarConEntidad(TipoMensaje.Desbloquear, cuentaId);

    /// <summary>
    /// Looks only at the local Bloqueados set; it sends nothing.
    /// </summary>
    public bool EstaBloqueada(long cuentaId) => Bloqueados.Contains(cuentaId);

    public void Denunciar(long cuentaId, MotivoDenuncia motivo)
    {
        // Report frame: the Int64 account id, then the reason as one byte.
        EscritorBinario escritor = new(TipoMensaje.Denunciar, 64);
        escritor.EscribirInt64(cuentaId);
        escritor.EscribirByte((byte)motivo);
        Enviar(escritor);
    }

    public void AceptarGrupo()
    {
        Enviar(new EscritorBinario(TipoMensaje.AceptarGrupo, 64));
    }

    public void RechazarGrupo()
    {
        // Rejecting clears the local invitation straight away without waiting for the server;
        // accepting and leaving change nothing locally.
        Enviar(new EscritorBinario(TipoMensaje.RechazarGrupo, 64));
        _social.RechazarInvitacion();
    }

    public void SalirDelGrupo()
    {
        Enviar(new EscritorBinario(TipoMensaje.SalirDelGrupo, 64));
    }

    public void CambiarReglaBotin(ReglaBotin regla)
    {
        // The loot rule goes out as one byte holding the enum value.
        EscritorBinario escritor = new(TipoMensaje.CambiarReglaBotin, 64);
        escritor.EscribirByte((byte)regla);
        Enviar(escritor);
    }

    /// <summary>
    /// Shared by the group and social requests: message type plus a single Int64 id.
    /// </summary>
    private void EnviarConEntidad(TipoMensaje tipo, long entidadId)
    {
        EscritorBinario escritor = new(tipo, 64);
        escritor.EscribirInt64(entidadId);
        Enviar(escritor);
    }

    // ========================================================== socket

    public Error Conectar(string url)
    {
        // A new connection resets every reconnection counter and allows reconnection before the
        // first, non-retry socket opens.
        _url = url;
        _reintentos = 0;
        _tiempoReconectando = 0;
        _ultimoRestanteAnunciado = -1;
        _esReintento = false;
        _intentosTrasReinicio = null;
        _reconexionPermitida = true;
        return AbrirSocket(false);
    }

    /// <summary>Abre un socket limpio contra <see cref="_url"/>. Descarta siempre el peer anterior.</summary>
    private Error AbrirSocket(bool esReintento)
    {
        // The wait reason is cleared so MostrarMotivoEspera announces it again, and
        // _esperaConexion is set to 0 so the access timeout starts over for this socket.
        _esReintento = esReintento;
        _motivoEspera = null;
        _acceso.SocketNuevo();
        _esperaConexion = 0;
        _paquetesEntradaAlVencer = null;
        // The new peer gets a 1 MiB inbound buffer and a queue of 4096 packets.
        _ws = new WebSocketPeer { InboundBufferSize = 1_048_576, MaxQueuedPackets = 4096 };
        // Setting the previous state to Closed makes the first Open seen by _Process count as a
        // transition, which sends the hello exactly once for this peer.
        _estadoPrevio = WebSocketPeer.State.Closed;
        Error error = _ws.ConnectToUrl(_url);
        if (error != Error.Ok)
            GD.PushError($"[cliente] ConnectToUrl devolvio {error}");
        // A failed ConnectToUrl schedules the retry (or the final failure) right away instead of
        // waiting for a Closed state.
        if (error != Error.Ok)
            ProgramarReconexion();
        return error;
    }

    /// <summary>
    /// La bomba de la red, una vez por fotograma: atiende el socket (saluda al abrirse, entrega lo recibido
    /// dentro del presupuesto, cierra o reprograma al caerse) y lleva los plazos: la espera de reconexión, la
    /// de la respuesta de acceso, la muestra del reloj cada 10 s y la insistencia.
    /// </summary>
    public override void _Process(double delta)
    {
        ulong ahora = Time.GetTicksMsec();
        // Time spent retrying is added up here; ProgramarReconexion compares it with
        // TopeInsistencia.
        if (_esReintento)
        {
            _tiempoReconectando += delta;
            AnunciarInsistencia();
        }
        // With no peer, the backoff is counted down only in EsperandoReintento. For example, a 1 s
        // wait at about 60 frames per second reopens after roughly 60 frames.
        if (_ws is not { } ws)
        {
            if (_acceso.Fase == FaseConexion.EsperandoReintento && (_esperaReconexion -= delta) <= 0)
                AbrirSocket(esReintento: true);
            return;
        }

        // Poll must come before reading the state. The previous state is stored so that reaching
        // Open is acted on once, by sending the hello.
        ws.Poll();
        WebSocketPeer.State estado = ws.GetReadyState();
        WebSocketPeer.State previo = _estadoPrevio;
        _estadoPrevio = estado;
        if (estado == WebSocketPeer.State.Open && previo != WebSocketPeer.State.Open && !EnviarHola())
        {
            Terminar(PoliticaRecepcionProtocolo.PerderPorEnvio());
            return;
        }
        if (estado == WebSocketPeer.State.Closed)
        {
            // The closed peer is dropped before the decision below, so no path here reuses it.
            _ws = null;
            // El cierre pedido por el propio cliente a la espera del acceso no es una caída; tampoco el del peer
            // que ni llegó a conectar: AbrirSocket ya programó (o dio por perdida) la reconexión.
            if (!_reconexionPermitida || _acceso.Fase is FaseConexion.EsperandoReintento or FaseConexion.Desconectada)
                return;
            // The server's close code and reason are mapped to a sequel using the current restart
            // attempt count.
            int codigo = ws.GetCloseCode();
            SecuelaCierre? delServidor = PoliticaRecepcionProtocolo.CierreDelServidor(
                codigo, ws.GetCloseReason(), _intentosTrasReinicio ?? 0);
            // A restart close increases the attempt count and shows the wait notice, so the next
            // close or rejection knows it follows a restart.
            if (codigo == CierreSesionProtocolo.ServidorReiniciando && delServidor is { } reinicio)
            {
                _intentosTrasReinicio = (_intentosTrasReinicio ?? 0) + 1;
                CambiarAvisoDeLaEspera(reinicio.ClaveEstado);
                ReinicioEnCurso?.Invoke();
            }
            // A close that maps to no sequel is handled as an ordinary loss.
            Terminar(delServidor ?? PoliticaRecepcionProtocolo.PerderPorEnvio());
            return;
        }
        // In the Connecting and Closing states there is nothing to read or time yet.
        if (estado != WebSocketPeer.State.Open)
            return;

        _presupuestoRecepcion.Comenzar();
        try
        {
            // The loop stops when the peer changes (handling a packet can call Terminar, which
            // clears _ws), when no packets remain, or when the budget is used up. Packets still
            // queued wait for the next frame.
            while (_ws == ws && ws.GetAvailablePacketCount() > 0 && _presupuestoRecepcion.PuedeProcesar)
            {
                byte[] datos = ws.GetPacket();
                _presupuestoRecepcion.Registrar(datos.Length);
                Procesar(datos);
            }
        }
        catch (ProtocoloMalFormadoException motivo)
        {
            // A malformed frame ends the connection through the discard sequel. Any other
            // exception is contained without throwing out of _Process.
            DescartarPorProtocolo(motivo);
        }
        catch (Exception fallo)
        {
            ContenerFalloAlAplicar(fallo);
        }
        // Leftover packets are reported only for the peer that is still current; after a swap the
        // count is 0.
        _presupuestoRecepcion.Finalizar(_ws == ws ? ws.GetAvailablePacketCount() : 0);
        // Once the peer has been replaced or dropped, the timeouts below no longer apply to it.
        if (_ws != ws)
            return;

        // The access timeout fires only when no packets are queued, because a queued packet may
        // hold the awaited answer.
        if (PoliticaRecepcionProtocolo.PlazoAgotado(
                _acceso.Fase, delta, LimiteEsperaDeAcceso(), ref _esperaConexion, _acceso.Cabeza is not null)
            && ws.GetAvailablePacketCount() == 0)
        {
            GD.PushError("[cliente] el servidor no respondio al acceso a tiempo");
            Terminar(PoliticaRecepcionProtocolo.PerderPorEnvio());
            return;
        }
        // At most one clock request is outstanding at a time. Its send time is kept in
        // _envioRelojPendiente only if the send succeeds, so the reply can be matched against it.
        if (_acceso.Fase == FaseConexion.EnSesion && _siguienteMuestraReloj != 0 && ahora >= _siguienteMuestraReloj
            && _envioRelojPendiente is null)
        {
            _siguienteMuestraReloj = ahora + 10_000UL;
            if (Enviar(MensajesAcceso.SolicitarReloj((long)ahora)))
                _envioRelojPendiente = (long)ahora;
        }
        if (EnMundo)
            RefrescarPlazosTemporales(ahora);
    }

    /// <summary>
    /// Tras una caída: si la reconexión está permitida y queda insistencia, espera (0,5 s que se doblan hasta
    /// 8 s) y vuelve a abrir el socket; si no, el acceso termina.
    /// </summary>
    private void ProgramarReconexion()
    {
        // Reconnection ends for good when it is not allowed, when there is no URL, or when
        // insistence has run out. The failure reported is the last wait reason, or SinConexion if
        // there is none.
        if (!_reconexionPermitida || string.IsNullOrEmpty(_url) || PoliticaRecepcionProtocolo.InsistenciaAgotada(
                _intentosTrasReinicio is not null, _tiempoReconectando, TopeInsistencia))
        {
            _esReintento = false;
            _acceso.IrA(FaseConexion.Desconectada);
            NotificarAccesoFallido(_motivoEspera ?? ClavesTraduccion.Red.SinConexion, true);
            return;
        }
        _acceso.IrA(FaseConexion.EsperandoReintento);
        _esReintento = true;
        // Exponential backoff capped at the maximum: with _reintentos at 3 the wait is
        // EsperaInicialReconexion times 8, unless that exceeds EsperaMaximaReconexion.
        _esperaReconexion = Math.Min(EsperaMaximaReconexion, EsperaInicialReconexion * Math.Pow(2, _reintentos));
        _reintentos++;
    }

    private void DescartarPorProtocolo(ProtocoloMalFormadoException motivo)
    {
        // The exception message goes into the discard sequel; its Diagnostico text is logged, not
        // the raw message.
        SecuelaCierre secuela = PoliticaRecepcionProtocolo.Descartar(motivo.Message);
        GD.PushError($"[cliente] trama rechazada ({motivo.GetType().Name}): {secuela.Diagnostico}");
        Terminar(secuela);
    }

    private void ContenerFalloAlAplicar(Exception fallo)
    {
        GD.PushError($"[cliente] fallo interno al aplicar una trama ({fallo.GetType().Name}): {fallo.Message}");
        // Quarantine makes the containment run only once, even if more packets fail afterwards.
        if (_acceso.EnCuarentena) return;

        _acceso.Cuarentena();
        SecuelaCierre secuela = PoliticaRecepcionProtocolo.ContenerFalloInterno(fallo.GetType().Name);
        WebSocketPeer? ws = _ws;
        // The peer is detached and closed directly before Terminar runs, so the socket is already
        // shut even if Terminar throws; that failure is only logged.
        _ws = null;
        _estadoPrevio = WebSocketPeer.State.Closed;
        ws?.Close(secuela.CodigoCierre, secuela.RazonCierre);
        try { Terminar(secuela); }
        catch (Exception cierre) { GD.PushError($"[cliente] la contencion del fallo interno tambien fallo ({cierre.GetType().Name}): {cierre.Message}"); }
    }

    internal void Terminar(SecuelaCierre secuela)
    {
        // Per-connection state goes first: the pending clock request, the last server reply time,
        // the inventory mark and any in-flight password change.
        _paquetesEntradaAlVencer = null;
        _envioRelojPendiente = null;
        _ultimaRespuestaServidorMs = null;
        _marcaInventario = 0;
        _cambioContrasenaEnVuelo = false;
        if (secuela.CierraPeer)
        {
            WebSocketPeer? ws = _ws;
            _ws = null;
            _estadoPrevio = WebSocketPeer.State.Closed;
            ws?.Close(secuela.CodigoCierre, secuela.RazonCierre);
        }

        // The reconnect permission is set before ProgramarReconexion runs further down, because
        // that method reads it.
        _reconexionPermitida = secuela.ReconexionPermitida;
        // Sequels that keep credentials only tell _acceso the socket dropped, so the token and
        // email remain for resumption. Otherwise secrets, email and _acceso's memory are all
        // cleared.
        if (!secuela.ConservaCredenciales)
        {
            OlvidarSecretos();
            _correo = "";
            _acceso.Olvidar();
        }
        else
        {
            _acceso.SocketCaido();
        }
        _personajesAcceso.SocketCaido();
        _acceso.IrA(secuela.Fase);
        // Every termination leaves the world and closes the Login scope, whatever the sequel.
        EnMundo = false;
        _ultimoPasoMs = null;
        _ambitos.Cerrar(AmbitoSesion.Login);
        NotificarMundoCambio();

        // A final sequel clears the restart counter, reports failure and never schedules a retry.
        if (secuela.EsFinal)
        {
            _intentosTrasReinicio = null;
            NotificarAccesoFallido(secuela.ClaveEstado, true);
            return;
        }

        // ProgramarReconexion may itself give up and move the phase to Desconectada, which is why
        // the phase is checked again below.
        ProgramarReconexion();

        // Sólo si seguimos reconectando; la espera programada nunca se acorta.
        if (_acceso.Fase == FaseConexion.EsperandoReintento)
        {
            // The longer of the two waits wins: a backoff of 1 s and a sequel wait of 5 s give 5
            // s.
            _esperaReconexion = Math.Max(_esperaReconexion, secuela.EsperaReconexion);
            if (secuela.ClaveEstado.Length > 0) MostrarMotivoEspera(secuela.ClaveEstado);
        }
    }

    private void MostrarMotivoEspera(string clave)
    {
        // Repetir el mismo motivo no se anuncia de nuevo; uno distinto sí se muestra.
        if (_motivoEspera == clave)
            return;

        // AbrirSocket sets _motivoEspera back to null, so each new socket can announce the same
        // reason again.
        _motivoEspera = clave;
        EmitSignal(SignalName.EstadoRed, clave);
    }

    // ========================================================== vivienda (peticiones)

    public void PedirViviendasPropias() =>
        Enviar(MensajesVivienda.Consultar(new PeticionViviendasPropias()));

    /// <summary>
    /// The guild id is the only parameter of the guild housing query.
    /// </summary>
    public void PedirViviendasGremio(long gremioId) =>
        Enviar(MensajesVivienda.Consultar(new PeticionViviendasGremio(gremioId)));

    public void PedirFichaVivienda(long viviendaId)
    {
        // The id is stored before sending, then the sheet, payment status and permissions are
        // requested together.
        _vivienda.ViviendaId = viviendaId;
        Enviar(MensajesVivienda.Consultar(new PeticionFichaVivienda(viviendaId)));
        Enviar(MensajesVivienda.Consultar(new PeticionEstadoPagoVivienda(viviendaId)));
        Enviar(MensajesVivienda.Consultar(new PeticionPermisosVivienda(viviendaId)));
    }

    public void PedirInteriorVivienda(long viviendaId)
    {
        // The interior query is noted with its mark only if it was sent, so replies can be matched
        // to it.
        if (EnviarConMarca(MensajesVivienda.Consultar(new PeticionInteriorVivienda(viviendaId)), out long marca))
            _vivienda.AnotarConsultaInterior(viviendaId, marca);
    }

    public void PedirEstadoPagoVivienda(long viviendaId) =>
        Enviar(MensajesVivienda.Consultar(new PeticionEstadoPagoVivienda(viviendaId)));

    public void PedirPermisosVivienda(long viviendaId) =>
        Enviar(MensajesVivienda.Consultar(new PeticionPermisosVivienda(viviendaId)));

    public void PedirDepositoPersonalVivienda()
    {
        // The personal deposit is noted as non-guild with guild id 0; the guild version below
        // notes true and its id.
        if (EnviarConMarca(MensajesVivienda.Deposito(new PeticionListarDepositoPersonalVivienda()), out long marca))
            _vivienda.AnotarConsultaDeposito(false, 0, marca);
    }

    public void PedirDepositoGremioVivienda(long gremioId)
    {
        if (EnviarConMarca(MensajesVivienda.Deposito(new PeticionListarDepositoGremioVivienda(gremioId)), out long marca))
            _vivienda.AnotarConsultaDeposito(true, gremioId, marca);
    }

    public void AdquirirViviendaPersonal(string plantillaId, string puertaId, string motivo) =>
        Enviar(MensajesVivienda.Propiedad(new PeticionAdquirirViviendaPersonal(plantillaId, puertaId, motivo)));

    public void AdquirirSedeVivienda(long gremioId, string plantillaId, string puertaId, string motivo) =>
        Enviar(MensajesVivienda.Propiedad(new PeticionAdquirirSedeVivienda(gremioId, plantillaId, puertaId, motivo)));

    public void AdquirirViviendaSingular() =>
        Enviar(MensajesVivienda.Propiedad(new PeticionAdquirirViviendaSingular()));

    public void RenunciarVivienda(long viviendaId, string motivo) =>
        Enviar(MensajesVivienda.Propiedad(new PeticionRenunciarVivienda(viviendaId, motivo)));

    public void PagarVivienda(long viviendaId, string motivo) =>
        Enviar(MensajesVivienda.Propiedad(new PeticionPagarVivienda(viviendaId, motivo)));

    public void EntrarVivienda(long viviendaId, string motivo)
    {
        // An entry is noted only after a successful send; a failed send leaves nothing pending.
        if (!EnviarConMarca(MensajesVivienda.Transito(new PeticionEntrarVivienda(viviendaId, motivo)), out long marca))
            return;
        _vivienda.AnotarEntrada(viviendaId, marca);
    }

    public void SalirVivienda() =>
        Enviar(MensajesVivienda.Transito(new PeticionSalirVivienda()));

    public void ColocarEnVivienda(long viviendaId, long instanciaId, long cantidad, CategoriaColocacionVivienda categoria,
        string zonaId, int x, int y, int ocupacion, bool bloqueaPaso, bool emiteLuz, string motivo) =>
        Enviar(MensajesVivienda.Colocacion(new PeticionColocarVivienda(
            viviendaId, instanciaId, cantidad, categoria, zonaId, x, y, ocupacion, bloqueaPaso, emiteLuz, motivo)));

    public void MoverEnVivienda(long viviendaId, long colocacionId, CategoriaColocacionVivienda categoria,
        string zonaId, int x, int y, int ocupacion, bool bloqueaPaso, bool emiteLuz, string motivo) =>
        Enviar(MensajesVivienda.Colocacion(new PeticionMoverColocacionVivienda(
            viviendaId, colocacionId, categoria, zonaId, x, y, ocupacion, bloqueaPaso, emiteLuz, motivo)));

    public void RecogerDeVivienda(long colocacionId, long cantidad, string motivo) =>
        Enviar(MensajesVivienda.Colocacion(new PeticionRecogerColocacionVivienda(colocacionId, cantidad, motivo)));

    public void GestionarPermisoVivienda(AccionGestionPermisoVivienda accion, long viviendaId,
        SolicitudPermisoViviendaProtocolo permiso, string motivo) =>
        Enviar(MensajesVivienda.Permiso(new PeticionGestionarPermisoVivienda(accion, viviendaId, permiso, motivo)));

    public void RecuperarDepositoVivienda(long depositoId, long cantidad, string motivo) =>
        Enviar(MensajesVivienda.Deposito(new PeticionRecuperarDepositoVivienda(depositoId, cantidad, motivo)));

    // ========================================================== vivienda (respuestas)

    internal void RecibirDatosVivienda(DatosVivienda datos)
    {
        // Every data update is followed by ViviendaCambio so views redraw.
        _vivienda.RecibirDatos(datos);
        EmitSignal(SignalName.ViviendaCambio);
    }

    internal void ReiniciarVivienda()
    {
        _vivienda.Reiniciar();
        EmitSignal(SignalName.ViviendaCambio);
    }

    internal void RecibirResultadoVivienda(ResultadoOperacionViviendaProtocolo resultado)
    {
        // The result is stored first. A non-permitted operation only triggers a redraw and no
        // follow-up queries.
        _vivienda.RecibirResultado(resultado);
        if (resultado.Motivo != MotivoOperacionVivienda.Permitida)
        {
            EmitSignal(SignalName.ViviendaCambio);
            return;
        }

        // Tras un éxito se refresca lo que la operación haya podido cambiar.
        switch (resultado.Operacion)
        {
            // Any acquisition refreshes the owned list and then calls PedirFichaVivienda, which
            // also selects the new house and asks for its payment status and permissions.
            case OperacionVivienda.AdquirirPersonal:
            case OperacionVivienda.AdquirirSedeGremio:
            case OperacionVivienda.AdquirirSingular:
                PedirViviendasPropias();
                PedirFichaVivienda(resultado.ViviendaId);
                break;

            case OperacionVivienda.Renunciar:
                PedirViviendasPropias();
                break;

            case OperacionVivienda.PagarMantenimiento:
                PedirEstadoPagoVivienda(resultado.ViviendaId);
                // The sheet is requested directly rather than through PedirFichaVivienda, so the
                // selected _vivienda.ViviendaId is left unchanged and permissions are not asked
                // for again.
                Enviar(MensajesVivienda.Consultar(new PeticionFichaVivienda(resultado.ViviendaId)));
                break;

            case OperacionVivienda.Colocar:
            case OperacionVivienda.Mover:
            case OperacionVivienda.Recoger:
            {
                // The open interior's id is preferred over the result's id. The interior is
                // re-queried only while inside and with a positive id, but inventory and container
                // 0 are always refreshed.
                long viviendaId = InteriorVivienda?.ViviendaId ?? resultado.ViviendaId;
                if (DentroVivienda && viviendaId > 0)
                    PedirInteriorVivienda(viviendaId);
                PedirInventario();
                PedirContenedor(0);
                break;
            }

            case OperacionVivienda.ConcederPermiso:
            case OperacionVivienda.RevocarPermiso:
                PedirPermisosVivienda(resultado.ViviendaId);
                break;

            case OperacionVivienda.RecuperarDeposito:
                // The deposit refresh uses the same kind (guild or personal) as the last deposit
                // listing.
                if (DepositoEsGremio)
                    PedirDepositoGremioVivienda(DepositoGremioId);
                else
                    PedirDepositoPersonalVivienda();
                PedirInventario();
                PedirContenedor(0);
                break;
        }
        // Every successful operation ends with a single redraw signal, sent after its follow-up
        // queries.
        EmitSignal(SignalName.ViviendaCambio);
    }
}

/*
 * Turns user and interface requests into outgoing protocol messages for guilds, targeting, skills,
 * inventory, containers, interactions, tactics, appearance, market, shop and equipment, and reacts
 * to guild results. Some requests go out through EnviarConMarca, and only when that succeeds is
 * the returned mark recorded in an in-flight queue (targets, examinations, interactions, tactics),
 * so replies can be matched to what was asked; the rest go through Enviar with no correlation. The
 * second half implements IPuertoTramas explicitly, giving the lazily created
 * AplicadorTramasCliente read and write access to this connection's state, signals and callbacks,
 * so incoming frames update the same objects these requests use.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using MelviVia.Cliente.Audio;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Gremios;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;
using MelviVia.Reglas.Vivienda;

namespace MelviVia.Cliente.Red;

public partial class ConexionServidor : Node, IAplicadorMensajes, IEmisorTramas, IPuertoTramas
{
    /// <summary>
    /// Like every guild request here, it targets the current GremioId and does no local permission
    /// check.
    /// </summary>
    public void TraspasarLiderazgoGremio(long miembroId, string motivo) =>
        Enviar(MensajesGremios.ActuarSobreMiembro(new PeticionAccionMiembroGremio(
            AccionMiembroGremio.TraspasarLiderazgo, GremioId, miembroId, motivo)));

    /// <summary>
    /// Invitar, CambiarRango and InvitarJugadorVisible build the same rank-assignment message and
    /// differ only in the action; the visible-player variant passes an entity id where the other
    /// two pass a character or member id.
    /// </summary>
    public void InvitarAGremio(long personajeId, long rangoId, string motivo) =>
        Enviar(MensajesGremios.AsignarRango(new PeticionAsignacionRangoGremio(
            AccionAsignacionRangoGremio.Invitar, GremioId, personajeId, rangoId, motivo)));
    public void CambiarRangoMiembroGremio(long miembroId, long rangoId, string motivo) =>
        Enviar(MensajesGremios.AsignarRango(new PeticionAsignacionRangoGremio(
            AccionAsignacionRangoGremio.CambiarRango, GremioId, miembroId, rangoId, motivo)));
    public void InvitarJugadorVisibleAGremio(long entidadId, long rangoId, string motivo) =>
        Enviar(MensajesGremios.AsignarRango(new PeticionAsignacionRangoGremio(
            AccionAsignacionRangoGremio.InvitarJugadorVisible, GremioId, entidadId, rangoId, motivo)));
    public void CrearRangoGremio(string nombre, Reglas.Gremios.PermisosRangoGremio permisos, string motivo) =>
        Enviar(MensajesGremios.CrearRango(new PeticionCrearRangoGremio(GremioId, nombre, permisos, motivo)));
    /// <summary>
    /// Renaming carries only the new name; permissions go through CambiarPermisosRangoGremio.
    /// </summary>
    public void CambiarNombreRangoGremio(long rangoId, string nombre, string motivo) =>
        Enviar(MensajesGremios.CambiarNombreRango(new PeticionCambiarNombreRangoGremio(GremioId, rangoId, nombre, motivo)));
    public void CambiarPermisosRangoGremio(long rangoId, Reglas.Gremios.PermisosRangoGremio permisos, string motivo) =>
        Enviar(MensajesGremios.CambiarPermisosRango(new PeticionCambiarPermisosRangoGremio(GremioId, rangoId, permisos, motivo)));
    public void EliminarRangoGremio(long rangoId, string motivo) =>
        Enviar(MensajesGremios.EliminarRango(new PeticionEliminarRangoGremio(GremioId, rangoId, motivo)));
    /// <summary>
    /// Declarar and Cambiar share one limit message and differ only in the action value.
    /// </summary>
    public void DeclararLimiteGremio(long rangoId, Reglas.Gremios.LimiteRetiradaGremio limite, string motivo) =>
        Enviar(MensajesGremios.ConfigurarLimite(new PeticionConfigurarLimiteGremio(
            AccionConfiguracionLimiteGremio.Declarar, GremioId, rangoId, limite, motivo)));
    public void CambiarLimiteGremio(long rangoId, Reglas.Gremios.LimiteRetiradaGremio limite, string motivo) =>
        Enviar(MensajesGremios.ConfigurarLimite(new PeticionConfigurarLimiteGremio(
            AccionConfiguracionLimiteGremio.Cambiar, GremioId, rangoId, limite, motivo)));
    /// <summary>
    /// Removal names the object whose withdrawal limit is dropped, rather than sending a full
    /// limit.
    /// </summary>
    public void QuitarLimiteGremio(long rangoId, string objetoId, string motivo) =>
        Enviar(MensajesGremios.QuitarLimite(new PeticionQuitarLimiteGremio(GremioId, rangoId, objetoId, motivo)));
    /// <summary>
    /// A deposit passes an inventory instance id, while a withdrawal passes a guild stock id; both
    /// land in the same id slot of the transfer request.
    /// </summary>
    public void DepositarAlmacenGremio(long instanciaId, long cantidad, string motivo) =>
        TransferirAlmacenGremio(AccionTransferenciaAlmacenGremio.Depositar,
            instanciaId, cantidad, motivo);
    public void RetirarAlmacenGremio(long existenciaId, long cantidad, string motivo) =>
        TransferirAlmacenGremio(AccionTransferenciaAlmacenGremio.Retirar,
            existenciaId, cantidad, motivo);
    /// <summary>
    /// Shared builder for both transfer directions, so the message layout is defined in one place.
    /// </summary>
    private void TransferirAlmacenGremio(
        AccionTransferenciaAlmacenGremio accion, long existenciaId, long cantidad, string motivo) =>
        Enviar(MensajesGremios.TransferirAlmacen(new PeticionTransferenciaAlmacenGremio(
            accion, GremioId, existenciaId, cantidad, motivo)));
    /// <summary>
    /// Data is stored before the signal, so listeners of GremioCambio read the updated guild state.
    /// </summary>
    internal void RecibirDatosGremio(DatosGremio datos)
    {
        _gremio.RecibirDatos(datos);
        EmitSignal(SignalName.GremioCambio);
    }
    /// <summary>
    /// Rescheduling of limit queries is left entirely to the guild state object.
    /// </summary>
    private void ReprogramarConsultasLimitesGremio()
    {
        _gremio.Reprogramar();
    }
    /// <summary>
    /// EnviarLimitesGremio is handed to the guild state as a callback, so any sending it triggers
    /// goes through this connection.
    /// </summary>
    private void FinalizarConsultaLimitesGremio()
    {
        _gremio.FinalizarConsultaLimites(EnviarLimitesGremio);
    }
    /// <summary>
    /// The result is stored first in every case. A rejected operation only signals; a permitted one
    /// also asks for fresh data depending on the operation, and then signals.
    /// </summary>
    private void RecibirResultadoGremio(ResultadoOperacionGremioProtocolo resultado)
    {
        _gremio.RecibirResultado(resultado);
        if (resultado.Motivo != MotivoOperacionGremio.Permitida)
        {
            EmitSignal(SignalName.GremioCambio);
            return;
        }
        switch (resultado.Operacion)
        {
            // After creating or joining, the guild named in the result is fetched and the
            // invitation list reloaded, since accepting consumes an invitation.
            case OperacionGremio.Crear or OperacionGremio.AceptarInvitacion:
                PedirGremio(resultado.GremioId);
                PedirInvitacionesGremio();
                break;
            case OperacionGremio.RechazarInvitacion:
                PedirInvitacionesGremio();
                break;
            // Leaving requests no guild data, only the invitation list.
            case OperacionGremio.Salir:
                PedirInvitacionesGremio();
                break;
            // Dissolving queries the dissolved guild's stock and reloads container 0 and the
            // inventory, as items may have moved.
            case OperacionGremio.Disolver:
                Enviar(MensajesGremios.Consultar(new PeticionConsultaGremio(
                    ConsultaGremio.Existencias, resultado.GremioId)));
                PedirContenedor(0L);
                PedirInventario();
                break;
            // Any other permitted operation refreshes the guild and, when a rank's limits are
            // being viewed (RangoLimitesGremioId above 0), that rank's limits too.
            default:
                PedirGremio(resultado.GremioId);
                if (RangoLimitesGremioId > 0)
                {
                    PedirLimitesGremio(RangoLimitesGremioId);
                }
                break;
        }
        EmitSignal(SignalName.GremioCambio);
    }

    /// <summary>
    /// Targets that are known visible NPCs are ignored without sending anything. A null id clears
    /// the target and is sent as 0.
    /// </summary>
    public void FijarObjetivo(long? id)
    {
        if (id is long objetivoId && _mundo.Otras.TryGetValue(objetivoId, out var entidad) && FormasNpc.EsNpc(entidad.Forma))
            return;
        var escritor = new MelviVia.Reglas.Protocolo.EscritorBinario(MelviVia.Reglas.Protocolo.TipoMensaje.FijarObjetivo, 64);
        escritor.EscribirInt64(id ?? 0L);
        // The requested id, null included, is queued with its mark only if the send went out, so a
        // later reply can be paired with it.
        if (EnviarConMarca(escritor, out long marca))
            _objetivosEnVuelo.Apuntar(id, marca);
    }
    /// <summary>Objetivo siguiente: el siguiente monstruo visible en el orden del
    /// cliente (más cercano primero), con vuelta al primero al llegar al final; sin
    /// nadie cerca, libera el objetivo. La petición pendiente más reciente gana
    /// sobre la confirmada.</summary>
    public void SiguienteObjetivo()
    {
        // Candidates are living creatures that are not NPCs, sorted nearest first by
        // MiPosicion.DistanciaEn.
        var candidatos = _mundo.Otras.Values
            .Where(e => e.EsCriatura && e.Vida > 0 && !FormasNpc.EsNpc(e.Forma))
            .OrderBy(e => MiPosicion.DistanciaEn(e.Posicion)).ToList();
        if (candidatos.Count == 0)
        {
            FijarObjetivo(null);
            return;
        }
        // Ultima reports the newest pending request; if there is one its id, possibly null, is
        // used instead of the confirmed ObjetivoId, so repeated presses advance without waiting
        // for replies.
        long? actual = _objetivosEnVuelo.Ultima(out long? pendiente) ? pendiente : ObjetivoId;
        // Example with candidates [A, B, C]: current B gives index 2, C; current C gives (2+1)%3 =
        // 0, A. A current id not in the list gives FindIndex -1, so index 0, the nearest.
        int indice = actual is long a
            ? (candidatos.FindIndex(e => e.Id == a) + 1) % candidatos.Count
            : 0;
        FijarObjetivo(candidatos[indice].Id);
    }
    /// <summary>
    /// Uses Godot's tick count in milliseconds as the time for the local cooldown check.
    /// </summary>
    public void UsarHabilidad(int indice = 0) => IntentarUsarHabilidad(indice, Time.GetTicksMsec());

    /// <summary>Intento respetando la recarga local.</summary>
    public bool IntentarUsarHabilidad(int indice, ulong ahoraMs) =>
        _recargasHabilidades.IntentarSolicitar(indice, ahoraMs, EnviarPeticionHabilidad);

    /// <summary>
    /// Called back by the cooldown clock only when the request is allowed.
    /// </summary>
    private void EnviarPeticionHabilidad(int indice)
    {
        // Counts every request sent, whether or not a target is in range.
        HabilidadesSolicitadas++;
        // The target is used only if it is still visible and has life left.
        var destino = ObjetivoId is { } objetivo && _mundo.Otras.TryGetValue(objetivo, out var entidad) && entidad.Vida > 0
            ? entidad
            : null;
        // Within distance 2, the attack time is recorded and the character turned to face the
        // target locally, before the server answers.
        if (destino is not null && MiPosicion.DistanciaEn(destino.Posicion) <= 2)
        {
            MiUltimoAtaqueMs = Time.GetTicksMsec();
            MiOrientacion = MovimientoPropioCliente.HaciaDe(destino.Posicion.X - MiPosicion.X, destino.Posicion.Y - MiPosicion.Y);
        }
        EmisorHabilidadesCliente.Enviar(this, indice);
    }

    /// <summary>
    /// Sets the demand first, so a request made while one is in progress is kept rather than lost.
    /// </summary>
    public void PedirInventario() { _inventarioDemandado = true; EnviarInventarioDemandado(); }

    /// <summary>
    /// At most one inventory request is in flight; while _inventarioEnCurso is set, the demand
    /// stays pending for a later call.
    /// </summary>
    private void EnviarInventarioDemandado()
    {
        if (!_inventarioDemandado || _inventarioEnCurso) return;
        // Solo se marca en curso si el envío salió; si no, la demanda queda pendiente.
        var escritor = new MelviVia.Reglas.Protocolo.EscritorBinario(MelviVia.Reglas.Protocolo.TipoMensaje.PedirInventario, 64);
        if (!EnviarConMarca(escritor, out _marcaInventario)) return;
        _inventarioDemandado = false;
        _inventarioEnCurso = true;
    }

    /// <summary>
    /// The container is marked as requested only when the message was actually sent.
    /// </summary>
    public void PedirContenedor(long contenedorId)
    {
        if (Enviar(MensajesContenedores.Pedir(contenedorId)))
            _estadoContenedores.Solicitar(contenedorId);
    }

    /// <summary>
    /// Moving names the destination container and quantity; reordering stays inside one container
    /// and names a target position.
    /// </summary>
    public void MoverObjetoContenedor(long instanciaId, long contenedorDestinoId, long cantidad) =>
        Enviar(MensajesContenedores.Mover(new PeticionMovimientoContenedor(
            instanciaId, contenedorDestinoId, cantidad)));

    public void ReordenarObjetoContenedor(long instanciaId, long contenedorId, int posicionDestino) =>
        Enviar(MensajesContenedores.Reordenar(new PeticionReordenamientoContenedor(
            instanciaId, contenedorId, posicionDestino)));

    public void PedirObjetosSuelo() => Enviar(MensajesObjetosSuelo.Pedir());

    /// <summary>Devuelve el id local de la solicitud de examen, o 0 si no se pudo
    /// enviar.</summary>
    public long Examinar(ObjetivoInteraccion objetivo)
    {
        // No local id is used up when sending fails, so 0 signals failure to the caller.
        if (!EnviarConMarca(MensajesInteracciones.Examinar(objetivo), out long marca)) return 0;
        // Pre-increment gives each examination a new local id, queued with the mark so the reply
        // can be tied to it.
        long solicitudId = ++_siguienteExamen;
        _examenesEnVuelo.Apuntar(solicitudId, marca);
        return solicitudId;
    }

    public void Interactuar(PeticionInteraccion peticion)
    {
        // A request with a mission id is sent as a mission-use message on the same target;
        // otherwise the whole request is sent.
        var escritura = peticion.MisionId is { } misionId
            ? MensajesInteracciones.UsarEncargo(peticion.Objetivo, misionId)
            : MensajesInteracciones.Interactuar(peticion);
        if (EnviarConMarca(escritura, out long marca))
        {
            // The current interaction context is queued with the mark.
            _interaccionesEnVuelo.Apuntar(Interacciones.Contexto, marca);
            // Opening an inventory object also marks that object's id as a requested container.
            if (peticion.Accion == AccionInteraccion.Abrir && peticion.Objetivo.Tipo == TipoObjetivoInteraccion.ObjetoInventario)
                _estadoContenedores.Solicitar(peticion.Objetivo.Id);
        }
    }
    public void ConfirmarInteraccion(string token)
    {
        // A confirmation is sent only while one is still valid and the token matches the pending
        // one; a stale or unknown token is dropped silently.
        if (!Interacciones.ConfirmacionVigente || ConfirmacionInteraccion?.Token != token) return;
        if (EnviarConMarca(MensajesInteracciones.Confirmar(token), out long marca))
            _interaccionesEnVuelo.Apuntar(Interacciones.Contexto, marca);
    }

    /// <summary>
    /// The configuration is queued only if sent, but TacticaCambio is emitted in every case.
    /// </summary>
    public void ConfigurarTactica(ConfiguracionTactica configuracion)
    {
        if (EnviarConMarca(MensajesTacticos.Solicitar(configuracion), out long marca))
            _tacticasEnVuelo.Apuntar(configuracion, marca);
        EmitSignal(SignalName.TacticaCambio);
    }

    /// <summary>Pide un cambio de apariencia. No marca el envío con id de
    /// correlación.</summary>
    public bool PedirApariencia(AparienciaPersonaje apariencia)
    {
        // The appearance writes its own fields into the writer.
        var escritor = new MelviVia.Reglas.Protocolo.EscritorBinario(
            MelviVia.Reglas.Protocolo.TipoMensaje.PersonalizarApariencia, 64);
        apariencia.Escribir(escritor);
        return Enviar(escritor);
    }

    /// <summary>
    /// A null object id is passed through to the request builder unchanged.
    /// </summary>
    public void PedirMercado(string objetoId = null) => Enviar(MensajesMercado.Pedir(objetoId));
    public void PublicarOrdenMercado(Reglas.Mercado.TipoOrden tipo, string objetoId,
        long piezaId, long cantidad, long precioUnitario) => Enviar(
        MensajesMercado.Publicar(new PeticionOrdenMercado(tipo, objetoId, piezaId, cantidad, precioUnitario)));
    public void CancelarOrdenMercado(long ordenId) => Enviar(MensajesMercado.Cancelar(ordenId));

    /// <summary>
    /// Buying sends piece id 0; selling names the exact piece being sold.
    /// </summary>
    public bool ComprarEnTienda(long tenderoId, string objetoId, long cantidad) =>
        Enviar(MensajesTienda.Comprar(new PeticionTienda(tenderoId, objetoId, 0, cantidad)));
    public bool VenderEnTienda(long tenderoId, string objetoId, long piezaId, long cantidad) =>
        Enviar(MensajesTienda.Vender(new PeticionTienda(tenderoId, objetoId, piezaId, cantidad)));
    /// <summary>
    /// Payload order is slot byte, object id string, piece id Int64; the receiving reader must
    /// follow the same order.
    /// </summary>
    public void Equipar(RanuraEquipo ranura, string objetoId, long piezaId)
    {
        var escritor = new MelviVia.Reglas.Protocolo.EscritorBinario(MelviVia.Reglas.Protocolo.TipoMensaje.Equipar, 64);
        escritor.EscribirByte((byte)ranura);
        escritor.EscribirCadena(objetoId);
        escritor.EscribirInt64(piezaId);
        Enviar(escritor);
    }

    public void Desequipar(RanuraEquipo ranura)
    {
        var escritor = new MelviVia.Reglas.Protocolo.EscritorBinario(MelviVia.Reglas.Protocolo.TipoMensaje.Desequipar, 64);
        escritor.EscribirByte((byte)ranura);
        Enviar(escritor);
    }

    /// <summary>
    /// One helper for any piece action: the caller picks the message type and the payload is only
    /// the piece id.
    /// </summary>
    public void ActuarSobrePieza(MelviVia.Reglas.Protocolo.TipoMensaje que, long piezaId)
    {
        var escritor = new MelviVia.Reglas.Protocolo.EscritorBinario(que, 64);
        escritor.EscribirInt64(piezaId);
        Enviar(escritor);
    }

    // Compañía
    public VistaGrupo Grupo => _social.Grupo;
    /// <summary>
    /// Pending group invitation as inviter id and name, or null when there is none.
    /// </summary>
    public (long Id, string Nombre)? Invitacion => _social.Invitacion;
    public bool GrupoAbierto { get => _social.GrupoAbierto; set => _social.GrupoAbierto = value; }
    /// <summary>
    /// Membership is derived only from whether a group view exists.
    /// </summary>
    public bool EnGrupo => Grupo is not null;

    /// <summary>
    /// The applier is created on first access with this connection as its port and reused
    /// afterwards.
    /// </summary>
    private AplicadorTramasCliente _aplicador => _aplicadorCreado ??= new AplicadorTramasCliente(this);

    /// <summary>
    /// Time seen by the applier is Godot's millisecond tick count, the same clock the cooldown and
    /// skill code use.
    /// </summary>
    ulong IPuertoTramas.AhoraMs => Time.GetTicksMsec();
    void IPuertoTramas.Registrar(string linea) => GD.Print(linea);
    bool IPuertoTramas.RegistrarMovimientos => RegistrarMovimientos;
    /// <summary>
    /// Maps connection signals onto Godot signals; any value not listed, tactics included, emits
    /// TacticaCambio.
    /// </summary>
    void IPuertoTramas.Senal(SenalConexion senal) => EmitSignal(senal switch
    {
        SenalConexion.ContenedoresCambio => SignalName.ContenedoresCambio,
        SenalConexion.InteraccionCambio => SignalName.InteraccionCambio,
        SenalConexion.MercadoCambio => SignalName.MercadoCambio,
        SenalConexion.SocialCambio => SignalName.SocialCambio,
        SenalConexion.TiendaCambio => SignalName.TiendaCambio,
        _ => SignalName.TacticaCambio,
    });
    void IPuertoTramas.Sonar(MelviVia.Cliente.Audio.SonidoJuego? sonido) => Sonar(sonido);
    string IPuertoTramas.Tr(string clave) => Tr(clave);
    void IPuertoTramas.NotificarMundoCambio() => NotificarMundoCambio();
    /// <summary>
    /// The C# events are invoked only when someone has subscribed.
    /// </summary>
    void IPuertoTramas.AvisarPersonajesCambiaron(InstantaneaPersonajes instantanea) =>
        PersonajesCambiaron?.Invoke(instantanea);
    void IPuertoTramas.AvisarFabricacionCambio() => FabricacionCambio?.Invoke();
    void IPuertoTramas.AvisarAparienciaPropia() => AparienciaPropiaCambio?.Invoke(MiApariencia);
    void IPuertoTramas.AvisarAccionRechazada(string clave) => AccionRechazadaRecibida?.Invoke(clave);
    /// <summary>
    /// The frame is turned into a CaidaPropia carrying the notice key, the lost experience and the
    /// winner.
    /// </summary>
    void IPuertoTramas.AvisarCaida(TramaCaida caida) => CaidaRecibida?.Invoke(
        new CaidaPropia(caida.AvisoClave, caida.ExperienciaPerdida, caida.Vencedor));
    /// <summary>
    /// These members forward session events to private methods of this class.
    /// </summary>
    void IPuertoTramas.AplicarBienvenida(TramaBienvenida bienvenida) => AplicarBienvenida(bienvenida);
    void IPuertoTramas.AplicarRechazo(string motivo) => AplicarRechazo(motivo);
    void IPuertoTramas.AplicarSesionIniciada(TramaSesionIniciada sesion) => AplicarSesionIniciada(sesion);
    void IPuertoTramas.AplicarExpulsion(string motivo) => AplicarExpulsion(motivo);
    bool IPuertoTramas.ConsumirCambioContrasena(string motivoClave) => ConsumirCambioContrasena(motivoClave);
    void IPuertoTramas.ConfirmarIdentidadPersonaje() => ConfirmarIdentidadPersonaje();
    void IPuertoTramas.AplicarEntradaAlMundo(MelviVia.Reglas.Mundo.MapaZona mapa, EntidadRecibida propia) =>
        AplicarEntradaAlMundo(mapa, propia);
    void IPuertoTramas.RefrescarPlazosTemporales(ulong ahora) => RefrescarPlazosTemporales(ahora);
    /// <summary>
    /// Lets the applier close a limits query through the same path that passes EnviarLimitesGremio
    /// as the callback.
    /// </summary>
    void IPuertoTramas.FinalizarConsultaLimitesGremio() => FinalizarConsultaLimitesGremio();
    void IPuertoTramas.PedirInventario() => PedirInventario();
    void IPuertoTramas.PedirMercado(string objetoId) => PedirMercado(objetoId);
    void IPuertoTramas.RecibirDatosGremio(DatosGremio datos) => RecibirDatosGremio(datos);
    void IPuertoTramas.RecibirResultadoGremio(ResultadoOperacionGremioProtocolo resultado) =>
        RecibirResultadoGremio(resultado);
    void IPuertoTramas.RecibirDatosVivienda(DatosVivienda datos) => RecibirDatosVivienda(datos);
    void IPuertoTramas.RecibirResultadoVivienda(ResultadoOperacionViviendaProtocolo resultado) =>
        RecibirResultadoVivienda(resultado);

    /// <summary>
    /// The state objects below are this connection's own fields, so changes the applier makes
    /// through them are what the rest of the client reads.
    /// </summary>
    NucleoPersonajesCliente IPuertoTramas.PersonajesAcceso => _personajesAcceso;
    EstadoPersonajeCliente IPuertoTramas.Personaje => _personaje;
    EstadoContenedoresCliente IPuertoTramas.Contenedores => _estadoContenedores;
    EstadoMundoVisibleCliente IPuertoTramas.MundoVisible => _mundo;
    MovimientoPropioCliente IPuertoTramas.Movimiento => _movimiento;
    /// <summary>
    /// Computed at each read from the current tick count, not cached.
    /// </summary>
    double IPuertoTramas.PenalizacionPaso => PenalizacionPasoEn(Time.GetTicksMsec());

    EstadoSocialCliente IPuertoTramas.EstadoSocial => _social;
    EstadoGremioCliente IPuertoTramas.Gremio => _gremio;
    EstadoViviendaCliente IPuertoTramas.Vivienda => _vivienda;
    EstadoInteraccionesCliente IPuertoTramas.Interacciones => Interacciones;
    CanalAvisos IPuertoTramas.Avisos => Avisos;
    RelojRecargasHabilidad IPuertoTramas.Recargas => _recargasHabilidades;
    RelojServidorEstimado IPuertoTramas.RelojServidor => RelojServidor;
    /// <summary>
    /// The in-flight queues are the same ones the request methods fill, so replies can be matched
    /// to marks.
    /// </summary>
    RegistroPeticiones IPuertoTramas.Peticiones => _peticiones;
    ColaPeticiones<long?> IPuertoTramas.ObjetivosEnVuelo => _objetivosEnVuelo;
    ColaPeticiones<long> IPuertoTramas.ExamenesEnVuelo => _examenesEnVuelo;
    ColaPeticiones<long> IPuertoTramas.InteraccionesEnVuelo => _interaccionesEnVuelo;
    ColaPeticiones<ConfiguracionTactica> IPuertoTramas.TacticasEnVuelo => _tacticasEnVuelo;
    ColaPeticiones<PreferenciasSociales> IPuertoTramas.PreferenciasSocialesEnVuelo => _preferenciasSocialesEnVuelo;
    /// <summary>
    /// The applier receives the dictionary and list fields themselves and can edit them in place.
    /// </summary>
    Dictionary<long, ObjetoSueloVista> IPuertoTramas.ObjetosSueloEditables => _objetosSuelo;
    List<BotinVista> IPuertoTramas.BotinRecibido => _botinReciente;
    /// <summary>
    /// Setters let incoming frames replace the map, minimap and other views wholesale.
    /// </summary>
    MapaZona IPuertoTramas.Mapa { get => Mapa; set => Mapa = value; }
    RejillaMinimapa IPuertoTramas.RejillaMinimapa { get => RejillaMinimapa; set => RejillaMinimapa = value; }
    long IPuertoTramas.MiId => MiId;
    MelviVia.Reglas.Mundo.Posicion IPuertoTramas.MiPosicion => MiPosicion;
    MelviVia.Reglas.Mundo.Direccion IPuertoTramas.MiOrientacion
    {
        get => MiOrientacion;
        set => MiOrientacion = value;
    }
    /// <summary>
    /// The applier can also set the attack and combat times that EnviarPeticionHabilidad records
    /// locally.
    /// </summary>
    ulong IPuertoTramas.MiUltimoAtaqueMs { get => MiUltimoAtaqueMs; set => MiUltimoAtaqueMs = value; }
    ulong IPuertoTramas.UltimoCombatePropioMs { get => UltimoCombatePropioMs; set => UltimoCombatePropioMs = value; }
    /// <summary>
    /// Shared with SiguienteObjetivo, which falls back to this confirmed target when nothing is
    /// pending.
    /// </summary>
    long? IPuertoTramas.ObjetivoId { get => ObjetivoId; set => ObjetivoId = value; }
    int IPuertoTramas.Nivel => Nivel;
    IReadOnlyList<string> IPuertoTramas.Habilidades => Habilidades;
    DetalleHabilidadProtocolo IPuertoTramas.DetalleHabilidadEn(int indice) => DetalleHabilidadEn(indice);
    InstantaneaPersonajes IPuertoTramas.PersonajesCuenta { get => PersonajesCuenta; set => PersonajesCuenta = value; }
    IReadOnlyList<VistaMision> IPuertoTramas.Misiones { get => Misiones; set => Misiones = value; }
    IReadOnlyList<string> IPuertoTramas.MisionesAceptables { get => MisionesAceptables; set => MisionesAceptables = value; }
    VistaMercado IPuertoTramas.Mercado { get => Mercado; set => Mercado = value; }
    VistaTienda IPuertoTramas.Tienda { get => Tienda; set => Tienda = value; }
    VistaFabricacion IPuertoTramas.Fabricacion { get => Fabricacion; set => Fabricacion = value; }
    ConfirmacionFabricacion IPuertoTramas.UltimaFabricacion { get => UltimaFabricacion; set => UltimaFabricacion = value; }
    MelviVia.Reglas.Combate.ConfiguracionTactica IPuertoTramas.Tactica { get => Tactica; set => Tactica = value; }
    VistaExamen? IPuertoTramas.UltimoExamen { get => UltimoExamen; set => UltimoExamen = value; }
    long IPuertoTramas.IdUltimoExamen { get => IdUltimoExamen; set => IdUltimoExamen = value; }
    SolicitudConfirmacionInteraccion? IPuertoTramas.ConfirmacionInteraccion { get => ConfirmacionInteraccion; set => ConfirmacionInteraccion = value; }
    ResultadoInteraccion? IPuertoTramas.UltimaInteraccion { get => UltimaInteraccion; set => UltimaInteraccion = value; }
    int IPuertoTramas.BotinesRecibidos { get => BotinesRecibidos; set => BotinesRecibidos = value; }
    /// <summary>
    /// The skill-used notice and its expiry time in milliseconds are stored as a pair of fields.
    /// </summary>
    string IPuertoTramas.AvisoHabilidadUsada { get => _avisoHabilidadUsada; set => _avisoHabilidadUsada = value; }
    ulong IPuertoTramas.AvisoHabilidadUsadaHastaMs
    {
        get => _avisoHabilidadUsadaHastaMs;
        set => _avisoHabilidadUsadaHastaMs = value;
    }
    /// <summary>
    /// Pending clock send state, kept here and read and written only by the applier in this code.
    /// </summary>
    long? IPuertoTramas.EnvioRelojPendiente { get => _envioRelojPendiente; set => _envioRelojPendiente = value; }
}

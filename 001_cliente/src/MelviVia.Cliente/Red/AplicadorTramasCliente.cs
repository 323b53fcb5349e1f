/*
 * Dispatches each decoded server frame, by its runtime type, to an update of client state reached
 * only through the port held in `_p`. Most branches end by asking for a repaint with
 * NotificarMundoCambio or by raising one panel signal with Senal, and some also emit a notice or a
 * sound. Replies are matched against in-flight queues read oldest first. An unmatched reply is
 * logged and ignored, while a target confirmation that names a different request throws before
 * anything changes. The clock echo also closes other pending markers that share its send
 * timestamp.
 */
using System;
using MelviVia.Cliente;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Audio;
using MelviVia.Reglas;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Mercado;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Convierte cada trama del servidor en su efecto concreto sobre el estado del cliente.
/// </summary>
/// <remarks>
/// <para>
/// <b>Sin visualización</b>: no mira ni marca a la ventana. Habla con el estado a través
/// de <see cref="IPuertoTramas"/>. Comunica <c>NotificarMundoCambio</c> cuando cambia lo
/// que hay que volver a pintar y <c>Senal(...)</c> cuando cambia el estado de un panel
/// concreto.
/// </para>
/// </remarks>
internal sealed class AplicadorTramasCliente
{
    /// <summary>
    /// The only field. Every branch reads and writes through this port, so the applicator itself
    /// carries nothing from one frame to the next.
    /// </summary>
    private readonly IPuertoTramas _p;

    /// <param name="puerto">
    /// El estado al que comunica la lógica.
    /// </param>
    public AplicadorTramasCliente(IPuertoTramas puerto) => _p = puerto;

    /// <summary>
    /// Called once per received frame and returns after the first matching case. Any frame type
    /// without a case reaches the default branch and throws, so a new decodable frame needs its own
    /// case here.
    /// </summary>
    internal void Aplicar(TramaDelServidor trama)
    {
        switch (trama)
        {
            case TramaRelojServidor reloj:
            {
                // El eco de la muestra cierra la petición que la envió.
                object eco = _p.Peticiones.Eco(reloj.Muestra.EnvioClienteMs);
                // Compared by reference, not by value: a tactic or social signal is raised only
                // when the echoed object is the very instance the port holds as in flight. The two
                // checks are independent, so one echo could raise both.
                if (ReferenceEquals(eco, _p.TacticasEnVuelo))
                    _p.Senal(SenalConexion.TacticaCambio);
                if (ReferenceEquals(eco, _p.PreferenciasSocialesEnVuelo))
                    _p.Senal(SenalConexion.SocialCambio);
                // Zero means no inventory request is marked. Without the first test, an echo whose
                // send time is 0 would match an unset mark. The mark and the in-progress flag are
                // cleared together.
                if (_p.MarcaInventario != 0 && _p.MarcaInventario == reloj.Muestra.EnvioClienteMs)
                {
                    _p.MarcaInventario = 0;
                    _p.InventarioEnCurso = false;
                }
                // The guild-limits query and the housing entries are closed before the clock
                // check, so they are released even when this echo is not the pending clock sample.
                if (_p.Gremio.EsMarcaDeLimites(reloj.Muestra.EnvioClienteMs))
                    _p.FinalizarConsultaLimitesGremio();
                _p.Vivienda.RetirarPorMarca(reloj.Muestra.EnvioClienteMs);
                // Only the echo of the clock request still pending feeds the estimator. For
                // example, with 1200 pending and an echo of 1180, it returns here and leaves 1200
                // pending. When nothing is pending (null), the comparison fails and it also
                // returns.
                if (_p.EnvioRelojPendiente != reloj.Muestra.EnvioClienteMs)
                    return;
                // Local time is read once so the sample and the deadline refresh use the same
                // instant.
                ulong ahora = _p.AhoraMs;
                // Four timestamps are passed: client send, local receipt, server receipt and
                // server send. Timed deadlines are refreshed only when the sample is accepted.
                if (_p.RelojServidor.Muestrear(
                        reloj.Muestra.EnvioClienteMs, (long)ahora,
                        reloj.Muestra.RecibidoServidorMs, reloj.Muestra.EnviadoServidorMs))
                    _p.RefrescarPlazosTemporales(ahora);
                // Cleared whether or not the sample was accepted, so a second echo with the same
                // timestamp stops at the earlier check.
                _p.EnvioRelojPendiente = null;
                return;
            }

            case TramaObjetivoConfirmado confirmado:
            {
                // Se consulta la petición más antigua sin extraerla: una respuesta sin
                // petición pendiente se anota y se ignora.
                if (!_p.ObjetivosEnVuelo.Primera(out var solicitado))
                {
                    RegistrarRespuestaSinPeticion(_p.ObjetivosEnVuelo);
                    return;
                }

                // Si no corresponde a la petición pendiente más antigua, se para
                // <i>antes</i> de tocar el objetivo.
                if (solicitado != confirmado.Resultado.Solicitado)
                    throw new ProtocoloMalFormadoException("objetivo no correlacionado");
                // The head is removed only after the correlation check has passed, so a throw
                // leaves the queue unchanged. The value is discarded because Primera already
                // returned it.
                _ = _p.ObjetivosEnVuelo.Consumir(out _);
                // The stored target is the confirmed id from the server, which need not equal the
                // requested one.
                _p.ObjetivoId = confirmado.Resultado.Confirmado;
                _p.NotificarMundoCambio(); // el marcado sigue al objetivo confirmado
                return;
            }

            // Session lifecycle frames are handed whole to the port. No repaint or signal is
            // issued here.
            case TramaBienvenida b:
                _p.AplicarBienvenida(b);
                return;

            case TramaRechazo r:
                _p.AplicarRechazo(r.Clave);
                return;

            case TramaSesionIniciada ses:
                _p.AplicarSesionIniciada(ses);
                return;

            case TramaExpulsado ex:
                _p.AplicarExpulsion(ex.Clave);
                return;

            case TramaListaPersonajes personajes:
                // The list is marked as received before the snapshot is stored, and the same
                // snapshot is then passed to the listeners.
                _p.PersonajesAcceso.RecibirLista();
                _p.PersonajesCuenta = personajes.Instantanea;
                _p.AvisarPersonajesCambiaron(personajes.Instantanea);
                return;

            case TramaMundoEntrado entrado:
                // The identity is confirmed before the map and the own entity are applied. The
                // chunked entry variant below takes exactly the same path.
                _p.ConfirmarIdentidadPersonaje();
                _p.AplicarEntradaAlMundo(entrado.Mapa, entrado.Propia);
                return;

            case TramaMundoEntradoPorChunks entradoChunks:
                _p.ConfirmarIdentidadPersonaje();
                _p.AplicarEntradaAlMundo(entradoChunks.Mapa, entradoChunks.Propia);
                return;

            case TramaChunkMundo chunk:
                // A chunk without a plane is dropped silently, with no repaint.
                if (chunk.Plano is null)
                    return;
                _p.Mapa.AplicarChunk(chunk.Coordenada, chunk.Filas, chunk.Plano);
                _p.NotificarMundoCambio();
                return;

            case TramaRejillaMinimapa rejilla:
                // Solo vale para el mapa actual.
                if (_p.Mapa is null
                    || !string.Equals(_p.Mapa.Id, rejilla.Rejilla.ZonaId, StringComparison.Ordinal))
                    return;
                _p.RejillaMinimapa = rejilla.Rejilla;
                _p.NotificarMundoCambio();
                return;

            case TramaChunkMundoOlvidado olvidado:
                // Solo un mundo progresivo descarga chunks.
                if (_p.Mapa is not { EsProgresivo: true } m)
                    return;
                m.OlvidarChunk(olvidado.Coordenada);
                _p.NotificarMundoCambio();
                return;

            case TramaEntidadAparece { Entidad: var entidad }:
            {
                // Aparecer returns the view that supplies the log text. The repaint happens
                // whether or not logging is on.
                var vista = _p.MundoVisible.Aparecer(entidad, _p.AhoraMs);
                if (_p.RegistrarMovimientos)
                    _p.Registrar($"[cliente] aparece {_p.Tr(vista.Nombre)} en {vista.Posicion}");
                _p.NotificarMundoCambio();
                return;
            }

            case TramaAparienciaCambiada cambiada:
                // When the id is neither its own nor a known visible entity, nothing is stored,
                // but a repaint is still requested.
                if (cambiada.Id == _p.MiId)
                {
                    // La mía se publica además con su propio aviso.
                    _p.MiApariencia = cambiada.Apariencia;
                    _p.AvisarAparienciaPropia();
                }
                else if (_p.MundoVisible.Otras.TryGetValue(cambiada.Id, out var otra))
                    otra.Apariencia = cambiada.Apariencia;
                _p.NotificarMundoCambio();
                return;

            case TramaEntidadSeMueve mueve:
            {
                // El paso no lleva el piso: se toma el propio.
                var destino = new Posicion(mueve.X, mueve.Y, _p.MiPosicion.Piso);
                var vista = _p.MundoVisible.Mover(
                    mueve.Id, destino, mueve.Orientacion, _p.AhoraMs);
                // An unknown id makes Mover return null, and then nothing is logged or repainted.
                if (vista is null) return;
                if (_p.RegistrarMovimientos)
                    _p.Registrar($"[cliente] {vista.Nombre} se mueve a {vista.Posicion}");
                _p.NotificarMundoCambio();
                return;
            }

            case TramaEntidadDesaparece des:
                OlvidarEntidad(des.Id);
                return;

            case TramaEntidadMuere muere:
            {
                MuerteVisualActor? muerte = _p.MundoVisible.Morir(muere.Id, _p.AhoraMs);
                // When the entity is unknown, muerte is null and the comparison with true fails,
                // so the sound is chosen as for a non-creature.
                _p.Sonar(PoliticaSonidos.DeMuerte(muere.Id, _p.MiId, muerte?.EsCriatura == true));
                if (_p.ObjetivoId == muere.Id) _p.ObjetivoId = null; // no se ataca un cadáver
                _p.NotificarMundoCambio();
                return;
            }

            case TramaCorreccionPosicion corr:
                // A correction counts only when Corregir returns true. Otherwise there is no log
                // line and no repaint.
                if (!_p.Movimiento.Corregir(
                        corr, _p.AhoraMs, _p.RelojServidor, _p.PenalizacionPaso))
                    return;
                if (_p.RegistrarMovimientos)
                    _p.Registrar($"[cliente] correccion del servidor -> {_p.MiPosicion}");
                _p.NotificarMundoCambio();
                return;

            case TramaDanoAplicado dano:
            {
                // Golpear returns the position of the hit target, which is used below to turn the
                // character.
                var blanco = _p.MundoVisible.Golpear(dano, _p.MiId, _p.MiPosicion, _p.AhoraMs);
                // The own combat time is stamped whether this character dealt the hit or took it.
                if (dano.AtacanteId == _p.MiId || dano.ObjetivoId == _p.MiId)
                    _p.UltimoCombatePropioMs = _p.AhoraMs;
                if (dano.AtacanteId == _p.MiId)
                {
                    // Un golpe propio orienta al personaje hacia el blanco.
                    _p.MiUltimoAtaqueMs = _p.AhoraMs;
                    // Example: standing at (10,5) with the target at (12,5) gives dx=2, dy=0, so
                    // the facing becomes HaciaDe(2,0). With the target on the same tile, both are
                    // 0 and the facing is kept.
                    int dx = blanco.X - _p.MiPosicion.X;
                    int dy = blanco.Y - _p.MiPosicion.Y;
                    if (dx != 0 || dy != 0)
                        _p.MiOrientacion = MovimientoPropioCliente.HaciaDe(dx, dy);
                }
                _p.Sonar(PoliticaSonidos.DeDano(
                    dano.AtacanteId, dano.ObjetivoId, _p.MiId));
                _p.NotificarMundoCambio();
                return;
            }

            case TramaTelegrafiaAnunciada tele:
            {
                // The telegraph is filtered against its own floor. When it is not shown, there is
                // no warning sound and no repaint.
                if (!_p.MundoVisible.AnunciarTelegrafia(
                        tele, _p.MiPosicion.Piso, _p.AhoraMs, _p.RelojServidor))
                    return;
                _p.Sonar(SonidoJuego.AvisoTelegrafia);
                _p.NotificarMundoCambio();
                return;
            }

            case TramaEstadoCombate estado:
                _p.MundoVisible.AplicarEstadoCombate(estado, _p.AhoraMs, _p.RelojServidor);
                _p.NotificarMundoCambio();
                return;

            case TramaEstadoPropio propio:
            {
                // The level is captured before the update so a level-up can be detected by
                // comparison.
                int nivelAnterior = _p.Nivel;
                _p.Personaje.Aplicar(propio);
                // A previous level of 0 is excluded: going from 0 to 12 emits nothing, while going
                // from 11 to 12 emits the notice, plays the sound and requests the inventory.
                if (_p.Nivel > nivelAnterior && nivelAnterior > 0)
                {
                    _p.Avisos.Emitir(TipoAviso.NivelSubido, "personaje.nivel_subido", _p.AhoraMs, _p.Nivel);
                    _p.Sonar(SonidoJuego.NivelSubido);
                    _p.PedirInventario();
                }
                _p.NotificarMundoCambio();
                return;
            }

            case TramaVidaEntidad vida:
                _p.MundoVisible.ActualizarVida(vida.Id, vida.Vida, vida.VidaMaxima);
                _p.NotificarMundoCambio();
                return;

            case TramaAccionRechazada rechazada:
                // When the port consumes the rejection as a password-change answer, nothing else
                // happens: no notice, no sound and no repaint.
                if (_p.ConsumirCambioContrasena(rechazada.Clave))
                    return;
                _p.Avisos.Emitir(TipoAviso.AccionRechazada, rechazada.Clave, _p.AhoraMs);
                _p.Sonar(SonidoJuego.AccionRechazada);
                _p.AvisarAccionRechazada(rechazada.Clave);
                _p.NotificarMundoCambio();
                return;

            case TramaCaida caida:
            {
                // Al caer se suelta el objetivo.
                _p.ObjetivoId = null;
                // Example: an ExperienciaPerdida of 0 selects the no-loss text, and 250 formats
                // 250 into the loss text.
                var perdida = caida.ExperienciaPerdida > 0
                    ? string.Format(_p.Tr("caida.experiencia"), caida.ExperienciaPerdida)
                    : _p.Tr("caida.sin_perdida");
                // An empty winner leaves only the loss text. Otherwise the translated winner text,
                // a space and the loss text are joined.
                var texto = caida.Vencedor.Length > 0
                    ? string.Format(_p.Tr("caida.vencedor"), _p.Tr(caida.Vencedor)) + " " + perdida
                    : perdida;
                // Posted as a system chat line with account 0, a local wall-clock time and no
                // speech bubble.
                _p.EstadoSocial.Oir(
                    new MensajeChatVista(CanalChat.Sistema, 0, _p.Tr("caida.chat"), texto,
                        DateTimeOffset.Now, 0, "", 0), conBurbuja: false, _p.AhoraMs);
                _p.AvisarCaida(caida);
                _p.NotificarMundoCambio();
                return;
            }

            case TramaJefeCambiaFase fase:
            {
                _p.MundoVisible.CambiarFase(fase.Id, _p.Tr(fase.NombreClave));
                _p.Avisos.Emitir(TipoAviso.FaseJefe, fase.AvisoClave, _p.AhoraMs);
                _p.Sonar(SonidoJuego.FaseJefe);
                _p.NotificarMundoCambio();
                return;
            }

            case TramaJefeCanaliza canaliza:
            {
                // A single instant serves as both the channel start and the notice time.
                ulong inicio = _p.AhoraMs;
                // When Canalizar rejects the channel, there is no notice and no repaint.
                if (!_p.MundoVisible.Canalizar(
                        canaliza.Id, _p.Tr(canaliza.AvisoClave), canaliza.Milisegundos,
                        canaliza.Plazo, inicio, _p.RelojServidor))
                    return;
                _p.Avisos.Emitir(TipoAviso.CanalizacionJefe, canaliza.AvisoClave, inicio);
                _p.NotificarMundoCambio();
                return;
            }

            case TramaJefeCanalizacionRota rota:
                // The notice is emitted only when a channel was actually broken, but the repaint
                // is requested in every case.
                if (_p.MundoVisible.RomperCanalizacion(rota.Id))
                    _p.Avisos.Emitir(TipoAviso.CanalizacionRota, "encuentro.canalizacion.rota", _p.AhoraMs);
                _p.NotificarMundoCambio();
                return;

            case TramaBotinConcedido botin:
                // The toast reads as "name ×N" and lasts 6000 ms. For example, a frame at 10 000
                // ms expires at 16 000 ms.
                _p.BotinRecibido.Add(new BotinVista
                { Texto = $"{_p.Tr("objeto." + botin.ObjetoId + ".nombre")} ×{botin.Cantidad}",
                  DesapareceEnMs = _p.AhoraMs + 6000 });
                _p.Sonar(SonidoJuego.Botin);
                _p.BotinesRecibidos++;
                // Marks the inventory as needing a refresh instead of requesting it here.
                _p.InventarioDemandado = true;
                _p.NotificarMundoCambio();
                return;

            case TramaInventario inventario:
                _p.Personaje.Aplicar(inventario);
                _p.NotificarMundoCambio();
                return;

            case TramaEquipoPropio equipo:
                _p.Personaje.Aplicar(equipo);
                _p.NotificarMundoCambio();
                return;

            case TramaAtributosPropios atributos:
                _p.Personaje.Aplicar(atributos);
                _p.NotificarMundoCambio();
                return;

            case TramaResultadoMejora mejora:
            {
                ulong momento = _p.AhoraMs;
                switch (mejora.Resultado)
                {
                    case ResultadoMejora.Subio:
                        // Success passes Despues, then Probabilidad. Failure passes them in the
                        // opposite order.
                        _p.Avisos.Emitir(TipoAviso.MejoraSubida, "equipo.aviso.mejora_subida", momento,
                            mejora.Despues, mejora.Probabilidad);
                        break;
                    case ResultadoMejora.Fallo:
                        _p.Avisos.Emitir(TipoAviso.MejoraFallida, "equipo.aviso.mejora_fallida", momento,
                            mejora.Probabilidad, mejora.Despues);
                        break;
                    case ResultadoMejora.NivelMaximo:
                        _p.Avisos.Emitir(TipoAviso.MejoraImposible, "equipo.error.nivel_maximo", momento);
                        break;
                    // Any other result value, including ones not listed here, shows the not-owned
                    // error text.
                    default:
                        _p.Avisos.Emitir(TipoAviso.MejoraImposible, "equipo.error.no_lo_tienes", momento);
                        break;
                }
                _p.NotificarMundoCambio();
                return;
            }

            case TramaHabilidadesPropias habilidades:
                _p.Personaje.Aplicar(habilidades);
                _p.NotificarMundoCambio();
                return;

            case TramaDetallesHabilidades detalles:
                _p.Personaje.Aplicar(detalles);
                _p.NotificarMundoCambio();
                return;

            case TramaEstadoRecargas recargas:
            {
                // Si se conoce la última habilidad usada, se muestra su nombre un momento.
                ulong momento = _p.AhoraMs;
                _p.Recargas.Aplicar(recargas.Estado, momento);
                // A null index or an out-of-range index skips the label. For example, with 3
                // skills, an index of 3 is skipped.
                if (recargas.Estado.UltimaUsada is { } usada && usada < _p.Habilidades.Count)
                {
                    // When there is no detail, or its name key is null, a key is built from the
                    // skill id.
                    string clave = _p.DetalleHabilidadEn(usada)?.NombreClave
                                   ?? "habilidad." + _p.Habilidades[usada] + ".nombre";
                    _p.AvisoHabilidadUsada = string.Format(_p.Tr("habilidad.estado.usada"), _p.Tr(clave));
                    // The label stays visible for 1500 ms after this frame.
                    _p.AvisoHabilidadUsadaHastaMs = momento + 1500;
                }
                _p.NotificarMundoCambio();
                return;
            }

            case TramaObjetosSuelo suelo:
                // Lista completa: sustituye a lo que hubiera.
                _p.ObjetosSueloEditables.Clear();
                // If the list repeats an id, the later entry wins.
                foreach (var o in suelo.Objetos)
                    _p.ObjetosSueloEditables[o.Id] = o;
                _p.NotificarMundoCambio();
                return;

            case TramaObjetoSueloCambio cambio:
                // Every change other than Baja inserts or replaces the entry by id.
                if (cambio.Cambio == TipoCambioSuelo.Baja)
                    _p.ObjetosSueloEditables.Remove(cambio.Objeto.Id);
                else
                    _p.ObjetosSueloEditables[cambio.Objeto.Id] = cambio.Objeto;
                _p.NotificarMundoCambio();
                return;

            case TramaContenedor contenedor:
                // Only the container panel is signalled. The world is not repainted.
                _p.Contenedores.Aplicar(contenedor.Vista);
                _p.Senal(SenalConexion.ContenedoresCambio);
                return;

            case TramaMovimientoContenedorConfirmado:
                _p.Avisos.Emitir(
                    TipoAviso.MovimientoContenedor,
                    "contenedor.aviso.movimiento_confirmado",
                    _p.AhoraMs);
                _p.Senal(SenalConexion.ContenedoresCambio);
                return;

            // Estado social del personaje: el encargado interpreta el delta.
            case TramaEstadoGrupo:
                _p.EstadoSocial.Aplicar(trama, _p.AhoraMs);
                _p.NotificarMundoCambio();
                return;
            case TramaInvitacionGrupo invitacion:
                _p.EstadoSocial.Aplicar(trama, _p.AhoraMs);
                // The notice carries the inviter's name, and the social state is updated first.
                _p.Avisos.Emitir(TipoAviso.InvitacionGrupo, "grupo.aviso.invitacion", _p.AhoraMs,
                    invitacion.Nombre);
                _p.NotificarMundoCambio();
                return;
            case TramaDijo:
                // The social state is updated, but no repaint or signal is raised.
                _p.EstadoSocial.Aplicar(trama, _p.AhoraMs);
                return;
            case TramaChatRecibido { Mensaje: var oido }:
            {
                // A billboard requires all three conditions: account 0, that exact name key and
                // the system channel.
                bool cartel = oido.CuentaId == 0 && oido.Nombre == "mundo.cartel" && oido.Canal == CanalChat.Sistema;
                if (cartel)
                {
                    _p.Avisos.Emitir(TipoAviso.Cartel, oido.Texto, _p.AhoraMs);
                    // The notice keeps the untranslated text key. The chat copy, made with `with`,
                    // gets the translated name and text.
                    oido = oido with { Nombre = _p.Tr(oido.Nombre), Texto = _p.Tr(oido.Texto) };
                    _p.NotificarMundoCambio();
                }
                // Lo privado de otro se avisa aparte.
                if (oido.Canal == CanalChat.Privado && oido.CuentaId != _p.MiId)
                {
                    _p.Avisos.Emitir(
                        TipoAviso.PrivadoRecibido,
                        "chat.aviso.privado_recibido",
                        _p.AhoraMs,
                        oido.Nombre,
                        oido.Texto);
                }
                // A bubble is requested only for proximity messages that are not billboards.
                _p.EstadoSocial.Oir(
                    new MensajeChatVista(oido.Canal, oido.CuentaId, oido.Nombre, oido.Texto,
                        oido.Momento, oido.DestinatarioId, oido.DestinatarioNombre, 0),
                    conBurbuja: oido.Canal == CanalChat.Proximidad && !cartel,
                    _p.AhoraMs);
                return;
            }
            case TramaBloqueados:
                // Blocked lists and the full social state update the panel through the social
                // signal, without a world repaint.
                _p.EstadoSocial.Aplicar(trama, _p.AhoraMs);
                _p.Senal(SenalConexion.SocialCambio);
                return;
            case TramaDenunciaRecibida:
                // Only a notice is emitted, and the state is left untouched.
                _p.Avisos.Emitir(TipoAviso.DenunciaRecibida, "chat.aviso.denuncia_recibida", _p.AhoraMs);
                return;
            case TramaEstadoSocial:
                _p.EstadoSocial.Aplicar(trama, _p.AhoraMs);
                _p.Senal(SenalConexion.SocialCambio);
                return;

            case TramaAccionSocialConfirmada confirmada:
                _p.Avisos.Emitir(TipoAviso.AccionSocial, confirmada.Clave, _p.AhoraMs);
                _p.Senal(SenalConexion.SocialCambio);
                return;

            case TramaMisiones misiones:
                _p.Misiones = misiones.Misiones;
                _p.MisionesAceptables = misiones.Aceptables;
                _p.NotificarMundoCambio();
                return;

            case TramaExamen examen:
                // Consumir removes the oldest pending exam. Without one, the id becomes 0 and the
                // reply is logged, but the view is still stored and the panel is signalled.
                if (_p.ExamenesEnVuelo.Consumir(out long respondido))
                    _p.IdUltimoExamen = respondido;
                else
                {
                    _p.IdUltimoExamen = 0;
                    RegistrarRespuestaSinPeticion(_p.ExamenesEnVuelo);
                }
                _p.UltimoExamen = examen.Vista;
                _p.Senal(SenalConexion.InteraccionCambio);
                return;

            case TramaConfirmacionInteraccion confirmacion:
                _p.ConfirmacionInteraccion = confirmacion.Solicitud;
                // Reads the oldest pending interaction without removing it. When none is pending,
                // -1 is stored.
                _p.Interacciones.ContextoConfirmacion = ContextoDeRespuesta();
                _p.Senal(SenalConexion.InteraccionCambio);
                return;

            case TramaInteraccionCompletada completada:
            {
                _p.UltimaInteraccion = completada.Resultado;
                _p.Interacciones.ContextoResultado = ContextoDeRespuesta();
                // Completing an interaction drops any confirmation still on screen.
                _p.ConfirmacionInteraccion = null;
                // La caravana cambia el lugar: se avisa y se repinta el mundo.
                bool esCaravana = completada.Resultado.MensajeClave.StartsWith("caravana.junco.", StringComparison.Ordinal);
                // La acción completada genérica no se avisa.
                if (esCaravana || completada.Resultado.MensajeClave != "interaccion.aviso.accion_completada")
                    _p.Avisos.Emitir(esCaravana ? TipoAviso.Narrativa : TipoAviso.ResultadoInteraccion, completada.Resultado.MensajeClave, _p.AhoraMs);
                if (esCaravana)
                    _p.NotificarMundoCambio();
                _p.Senal(SenalConexion.InteraccionCambio);
                return;
            }

            case TramaEstadoTactico tactica:
                _p.Tactica = tactica.Tactica;
                _p.Senal(SenalConexion.TacticaCambio);
                return;

            case TramaMercado mercado:
                _p.Mercado = mercado.Vista;
                _p.Senal(SenalConexion.MercadoCambio);
                return;

            case TramaTienda tienda:
                _p.Tienda = tienda.Vista;
                _p.Senal(SenalConexion.TiendaCambio);
                return;

            case TramaEstadoFabricacion fabricacion:
                _p.Fabricacion = fabricacion.Vista;
                _p.AvisarFabricacionCambio();
                return;

            case TramaResultadoFabricacion resultado:
                _p.UltimaFabricacion = resultado.Resultado;
                _p.AvisarFabricacionCambio();
                return;

            case TramaOperacionMercadoConfirmada confirmada:
                _p.Avisos.Emitir(TipoAviso.MercadoConfirmado,
                    confirmada.Confirmacion.Operacion == OperacionMercadoConfirmada.Publicacion
                        ? "mercado.aviso.publicacion_confirmada"
                        : "mercado.aviso.cancelacion_confirmada", _p.AhoraMs);
                // After a confirmed market operation, the inventory and the market are requested
                // again, then the panel and the world are refreshed.
                _p.PedirInventario(); // el objeto ya salió o volvió al inventario
                // Refresca con el filtro vigente.
                _p.PedirMercado(_p.Mercado?.FiltroObjetoId);
                _p.Senal(SenalConexion.MercadoCambio);
                _p.NotificarMundoCambio();
                return;

            case TramaResultadoGremio resultadoGremio:
                // Guild and housing replies are handed whole to the port, with no signal or
                // repaint raised here.
                _p.RecibirResultadoGremio(resultadoGremio.Resultado);
                return;

            case TramaDatosGremio datosGremio:
                _p.RecibirDatosGremio(datosGremio.Datos);
                return;

            case TramaResultadoVivienda resultadoVivienda:
                _p.RecibirResultadoVivienda(resultadoVivienda.Resultado);
                return;

            case TramaDatosVivienda datosVivienda:
                _p.RecibirDatosVivienda(datosVivienda.Datos);
                return;

            default:
                // Reached by any frame type without a case above. Throwing stops the frame from
                // being silently dropped.
                throw new InvalidOperationException($"la trama {trama.Tipo} se decodifica pero no tiene efecto escrito.");
        }
    }

    /// <summary>
    /// Contexto de la respuesta en curso: el identificador de la interacción pendiente
    /// más antigua. Una respuesta que no corresponde a nada pendiente se <i>anota</i> y
    /// devuelve <c>-1</c>.
    /// </summary>
    private long ContextoDeRespuesta()
    {
        // Primera only peeks. No code in this class removes entries from the interaction queue, so
        // the confirmation and the result of one interaction read the same id.
        if (_p.InteraccionesEnVuelo.Primera(out long id))
            return id;
        RegistrarRespuestaSinPeticion(_p.InteraccionesEnVuelo);
        return -1;
    }

    /// <summary>
    /// Respuesta sin pregunta: el diario <i>anota</i> y la cola se queda
    /// como está.
    /// </summary>
    private void RegistrarRespuestaSinPeticion<T>(ColaPeticiones<T> cola) =>
        _p.Registrar("[cliente] respuesta de " + cola.Nombre + " sin petición pendiente: se ignora");

    /// <summary>
    /// Sale de la visión una entidad. Si era el objetivo, la selección se libera.
    /// </summary>
    private void OlvidarEntidad(long id)
    {
        // Forgetting clears the target as well if it pointed at this entity, and the world is
        // repainted in every case.
        _p.MundoVisible.OlvidarEntidad(id);
        if (_p.ObjetivoId == id)
            _p.ObjetivoId = null;
        _p.NotificarMundoCambio();
    }
}

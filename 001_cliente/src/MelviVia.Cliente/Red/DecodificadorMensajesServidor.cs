/*
 * Turns one server frame's bytes into a typed TramaDelServidor. Decodificar creates a single
 * LectorBinario, reads the message type, and passes the reader by ref into Leer, which switches on
 * the type and reads each field in wire order. The reader and type then go to
 * PoliticaRecepcionProtocolo.ExigirConsumoTotal. LeerFilas and LeerEntidad are shared by several
 * cases. ContextoDecodificacion supplies the current map and the own character's id for checks
 * that depend on session state. Malformed content is reported as ProtocoloMalFormadoException.
 */
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

internal static class DecodificadorMensajesServidor
{
    /// <summary>
    /// Limits passed to LeerCadena: MaximoToken for the session token and MaximoClave for the
    /// rejection and expulsion strings.
    /// </summary>
    internal const int MaximoToken = 128;
    internal const int MaximoClave = 256;

    internal static TramaDelServidor Decodificar(ReadOnlySpan<byte> datos, ContextoDecodificacion contexto)
    {
        // Leer and every helper take this reader by ref, so each read advances the same position
        // and all cases share one cursor over the frame.
        LectorBinario lector = new(datos);
        TipoMensaje tipo = lector.LeerTipo();

        // Leer has to finish before the consumption check runs, because that check looks at where
        // Leer left the cursor.
        TramaDelServidor trama = Leer(tipo, ref lector, contexto);

        // Runs only after a case returns successfully; a case that throws never reaches this
        // point.
        PoliticaRecepcionProtocolo.ExigirConsumoTotal(ref lector, tipo);

        return trama;
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the order of the l.Leer… calls inside each
    /// constructor is the order of the fields on the wire. Reordering arguments, or changing a
    /// record's parameter order to match, would shift every later field. Where the wire order
    /// differs from the constructor's, the case reads into locals first.
    /// </summary>
    private static TramaDelServidor Leer(TipoMensaje tipo, ref LectorBinario l, ContextoDecodificacion contexto)
    {
        switch (tipo)
        {
            case TipoMensaje.Bienvenida:
                // Wire order: two Int32 values, a string bounded by 64, an access sample, then the
                // launch profile.
                return new TramaBienvenida(
                    l.LeerInt32(),
                    l.LeerInt32(),
                    l.LeerCadena(64),
                    MensajesAcceso.LeerMuestra(ref l),
                    PerfilLanzamiento.Leer(ref l));
            case TipoMensaje.RelojServidor:
                return new TramaRelojServidor(MensajesAcceso.LeerMuestra(ref l));
            case TipoMensaje.ObjetivoConfirmado:
                return new TramaObjetivoConfirmado(MensajesObjetivo.Leer(ref l));
            case TipoMensaje.Rechazo:
                return new TramaRechazo(l.LeerCadena(MaximoClave));
            case TipoMensaje.SesionIniciada:
                return new TramaSesionIniciada(l.LeerInt64(), l.LeerCadena(MaximoToken));
            case TipoMensaje.Expulsado:
                return new TramaExpulsado(l.LeerCadena(MaximoClave));
            case TipoMensaje.ListaPersonajes:
                return new TramaListaPersonajes(MensajesPersonajes.LeerLista(ref l));
            case TipoMensaje.MundoEntrado:
            {
                string nombreZona = l.LeerCadena(1024);
                int ancho = l.LeerInt32();
                int alto = l.LeerInt32();
                // The floor is sent as one byte and reinterpreted as signed, so a byte of 255
                // becomes floor -1.
                sbyte piso = (sbyte)l.LeerByte();

                // The product is computed in long so large sides cannot overflow Int32. The tile
                // bytes alone need ancho*alto bytes, so 10x5 with only 40 bytes left throws before
                // any allocation. The plan JSON and entity still follow, so this is only a lower
                // bound.
                if (ancho < 1 || alto < 1 || (long)ancho * alto > l.Restantes)
                {
                    throw new ProtocoloMalFormadoException(
                        $"Una zona dice medir {ancho}x{alto} y solo quedan {l.Restantes} byte(s).");
                }

                // Reads alto rows of ancho bytes each; with the check above, the row data fits in
                // what remains.
                List<string> filas = LeerFilas(ref l, ancho, alto);
                string planoJson = l.LeerCadenaLarga(PlanoVisualZona.MaximoBytesPorMensaje);
                EntidadRecibida propio = LeerEntidad(ref l);
                // PlanoVisualZona.DesdeJson receives a map. A provisional map with the same name,
                // floor and rows and a null plan is built first, and the final map then carries
                // the parsed plan.
                MapaZona provisional = new(nombreZona, piso, filas, null);

                return new TramaMundoEntrado(
                    new MapaZona(nombreZona, piso, filas, PlanoVisualZona.DesdeJson(planoJson, provisional)),
                    propio);
            }
            // Carries no tile data, only the zone header and the own entity. ancho and alto go to
            // MapaZona.Progresivo without the range checks used by the other cases. The tiles
            // arrive later as ChunkMundo frames.
            case TipoMensaje.MundoEntradoPorChunks:
            {
                string nombreZona = l.LeerCadena(1024);
                int ancho = l.LeerInt32();
                int alto = l.LeerInt32();
                sbyte piso = (sbyte)l.LeerByte();
                EntidadRecibida propio = LeerEntidad(ref l);

                return new TramaMundoEntradoPorChunks(MapaZona.Progresivo(nombreZona, piso, ancho, alto), propio);
            }
            case TipoMensaje.ChunkMundo:
            {
                // Chunk coordinate read as X and Y Int32 values plus a signed floor byte, the same
                // layout ChunkMundoOlvidado uses.
                CoordenadaChunk coordenada = new(l.LeerInt32(), l.LeerInt32(), (sbyte)l.LeerByte());
                int ancho = l.LeerInt32();
                int alto = l.LeerInt32();

                // Each side must lie in 1..ChunkMapa.Lado. The message text gives that limit as
                // 32.
                if (ancho < 1 || ancho > ChunkMapa.Lado || alto < 1 || alto > ChunkMapa.Lado)
                {
                    throw new ProtocoloMalFormadoException(
                        $"Un trozo de mapa dice medir {ancho}x{alto} " + "y el lado maximo es 32.");
                }

                List<string> filas = LeerFilas(ref l, ancho, alto);
                // The plan JSON is read even when it will be discarded, so that the cursor ends at
                // the end of the frame.
                string planoJson = l.LeerCadenaLarga(PlanoVisualZona.MaximoBytesPorMensaje);
                MapaZona? mapa = contexto.Mapa;

                // With no current map, or a map not built progressively, the tiles are still
                // returned but the plan is left null, and the JSON read above is never parsed.
                if (mapa is null || !mapa.EsProgresivo)
                {
                    return new TramaChunkMundo(coordenada, filas, null);
                }

                // An empty JSON string means no plan for this chunk and maps to
                // PlanoVisualZona.Vacio instead of being parsed.
                PlanoVisualZona plano = planoJson.Length == 0
                    ? PlanoVisualZona.Vacio
                    : PlanoVisualZona.DesdeJson(planoJson, mapa);
                // The chunk is checked against the current map during decoding, so a frame that
                // does not fit that map fails here with the other protocol errors.
                mapa.ExigirTrozoAplicable(coordenada, filas, plano);

                return new TramaChunkMundo(coordenada, filas, plano);
            }
            case TipoMensaje.RejillaMinimapa:
            {
                // The zone name may be far longer here (65535) than in the map-entry frames
                // (1024).
                string nombreZona = l.LeerCadena(65535);
                int ancho = l.LeerInt32();
                int alto = l.LeerInt32();
                int tiradas = l.LeerInt32();

                // Each side must lie in 1..MapaZona.LadoMaximo. The message text gives that limit
                // as 2048.
                if (ancho < 1 || ancho > MapaZona.LadoMaximo || alto < 1 || alto > MapaZona.LadoMaximo)
                {
                    throw new ProtocoloMalFormadoException(
                        $"La rejilla del minimapa dice medir {ancho}x{alto} " + "y el lado maximo es 2048.");
                }

                // The run count must be between 1 and the cell count, computed in long. For
                // example, 4x4 allows 1 to 16 runs. This also bounds the list capacity allocated
                // below.
                if (tiradas < 1 || tiradas > (long)ancho * alto)
                {
                    throw new ProtocoloMalFormadoException(
                        $"La rejilla del minimapa anuncia {tiradas} tiradas " + $"para {ancho}x{alto} casillas.");
                }

                List<(char, int)> secuencia = new(tiradas);

                // Each run is one byte widened to char followed by an Int32, so 5 bytes per run.
                for (int i = 0; i < tiradas; i++)
                {
                    secuencia.Add(((char)l.LeerByte(), l.LeerInt32()));
                }

                // The ArgumentException from RejillaMinimapa.Desde is rethrown as
                // ProtocoloMalFormadoException, so callers handle one exception type for every bad
                // frame. Only the message text is kept.
                try
                {
                    return new TramaRejillaMinimapa(RejillaMinimapa.Desde(nombreZona, ancho, alto, secuencia));
                }
                catch (ArgumentException ex)
                {
                    throw new ProtocoloMalFormadoException("Rejilla de minimapa invalida: " + ex.Message);
                }
            }
            case TipoMensaje.ChunkMundoOlvidado:
                return new TramaChunkMundoOlvidado(
                    new CoordenadaChunk(l.LeerInt32(), l.LeerInt32(), (sbyte)l.LeerByte()));
            case TipoMensaje.EntidadAparece:
            {
                EntidadRecibida entidad = LeerEntidad(ref l);

                // An IdPropio of 0 skips the check. Otherwise an appearing entity may not reuse
                // the own character's id.
                if (contexto.IdPropio != 0 && entidad.Id == contexto.IdPropio)
                {
                    throw new ProtocoloMalFormadoException("una entidad aparece con el id del personaje propio.");
                }

                return new TramaEntidadAparece(entidad);
            }
            // Wire order: entity id, X, Y, then the step's orientation.
            case TipoMensaje.EntidadSeMueve:
                return new TramaEntidadSeMueve(
                    l.LeerInt64(), l.LeerInt32(), l.LeerInt32(),
                    l.LeerEnum<Direccion>("orientacion de un paso"));
            case TipoMensaje.EntidadDesaparece:
                return new TramaEntidadDesaparece(l.LeerInt64());
            case TipoMensaje.AparienciaCambiada:
                return new TramaAparienciaCambiada(
                    l.LeerInt64(), MelviVia.Reglas.Arte.AparienciaPersonaje.Leer(ref l));
            case TipoMensaje.EntidadMuere:
                return new TramaEntidadMuere(l.LeerInt64());
            // Wire order: X, Y, then the orientation of the correction.
            case TipoMensaje.CorreccionPosicion:
                return new TramaCorreccionPosicion(
                    l.LeerInt32(), l.LeerInt32(), l.LeerEnum<Direccion>("orientacion de una correccion"));
            case TipoMensaje.MovimientoConfirmado:
            {
                // Only positive sequence numbers are accepted, so 0 and negative values are
                // rejected before the rest of the confirmation is read.
                long secuencia = l.LeerInt64();

                if (secuencia <= 0)
                {
                    throw new ProtocoloMalFormadoException("secuencia invalida");
                }

                // The record is built with a default Plazo because PlazoServidor.Leer needs
                // correccion.DuracionAceleracionMs, which is one of the values read in this
                // constructor call. The with expression then fills in the deadline read from the
                // remaining bytes.
                TramaCorreccionPosicion correccion = new(
                    l.LeerInt32(), l.LeerInt32(), l.LeerEnum<Direccion>("orientacion de una correccion"),
                    secuencia, l.LeerInt32(), l.LeerInt64(), default);

                return correccion with { Plazo = PlazoServidor.Leer(ref l, correccion.DuracionAceleracionMs) };
            }
            case TipoMensaje.DanoAplicado:
            {
                long idOrigen = l.LeerInt64();
                long idDestino = l.LeerInt64();
                int cantidad = l.LeerInt32();
                // The damage type comes before the affinity on the wire, while the constructor
                // takes the affinity first. Reading into locals keeps the wire order.
                TipoDano tipoDano = l.LeerEnum<TipoDano>("tipo de un golpe");

                return new TramaDanoAplicado(
                    idOrigen, idDestino, cantidad, l.LeerEnum<Afinidad>("afinidad de un golpe"), tipoDano);
            }
            case TipoMensaje.TelegrafiaAnunciada:
            {
                long idOrigen = l.LeerInt64();
                FormaTelegrafia forma = l.LeerEnum<FormaTelegrafia>("forma de una telegrafia");
                IntencionColor intencion = l.LeerEnum<IntencionColor>("intencion de una telegrafia");
                int x = l.LeerInt32();
                int y = l.LeerInt32();
                Direccion direccion = l.LeerEnum<Direccion>("direccion de una telegrafia");
                int tamano = l.LeerInt32();
                int duracionMs = l.LeerInt32();

                // A negative duration is rejected before it is passed to PlazoServidor.Leer.
                if (duracionMs < 0)
                {
                    throw new ProtocoloMalFormadoException(
                        $"Una telegrafia anuncia una duracion negativa ({duracionMs} ms).");
                }

                return new TramaTelegrafiaAnunciada(
                    idOrigen, forma, intencion, x, y, direccion, tamano, duracionMs,
                    PlazoServidor.Leer(ref l, duracionMs));
            }
            case TipoMensaje.EstadoCombate:
            {
                TramaEstadoCombate estado = new(
                    l.LeerInt64(), l.LeerEnum<TipoEstadoCombate>("tipo de estado de combate"),
                    l.LeerInt32(), l.LeerInt32(), l.LeerByte(), default);

                // Unlike the telegraphy and channelling cases, a negative duration is not rejected
                // here. It is clamped to 0 before it is passed to PlazoServidor.Leer.
                return estado with { Plazo = PlazoServidor.Leer(ref l, Math.Max(0, estado.DuracionMs)) };
            }
            case TipoMensaje.EstadoPropio:
                return new TramaEstadoPropio(
                    l.LeerInt32(), l.LeerInt32(), l.LeerInt32(), l.LeerInt32(), l.LeerInt64());
            case TipoMensaje.VidaEntidad:
                return new TramaVidaEntidad(l.LeerInt64(), l.LeerInt32(), l.LeerInt32());
            case TipoMensaje.AccionRechazada:
                return new TramaAccionRechazada(l.LeerCadena(1024));
            case TipoMensaje.Caida:
            {
                // Wire order: notice key, lost experience (Int64, must not be negative), then a
                // second string bounded by the same MensajesCaida.MaximoTexto.
                string avisoClave = l.LeerCadena(MensajesCaida.MaximoTexto);
                long experienciaPerdida = l.LeerInt64();

                if (experienciaPerdida < 0)
                {
                    throw new ProtocoloMalFormadoException(
                        $"Una caída anuncia experiencia perdida negativa ({experienciaPerdida}).");
                }

                return new TramaCaida(avisoClave, experienciaPerdida, l.LeerCadena(MensajesCaida.MaximoTexto));
            }
            case TipoMensaje.JefeCambiaFase:
                return new TramaJefeCambiaFase(
                    l.LeerInt64(), l.LeerCadena(1024), l.LeerCadena(1024));
            case TipoMensaje.JefeCanaliza:
            {
                long idJefe = l.LeerInt64();
                string avisoClave = l.LeerCadena(1024);
                // Same rule as the telegraphy case: the duration must be zero or positive before
                // it is used to read the deadline.
                int duracionMs = l.LeerInt32();

                if (duracionMs < 0)
                {
                    throw new ProtocoloMalFormadoException(
                        $"Una canalizacion anuncia una duracion negativa ({duracionMs} ms).");
                }

                return new TramaJefeCanaliza(idJefe, avisoClave, duracionMs, PlazoServidor.Leer(ref l, duracionMs));
            }
            case TipoMensaje.JefeCanalizacionRota:
                return new TramaJefeCanalizacionRota(l.LeerInt64());
            case TipoMensaje.BotinConcedido:
            {
                string objeto = l.LeerCadena(1024);
                long cantidad = l.LeerInt64();
                // The third string is read and dropped, so the cursor still reaches the end of the
                // frame.
                l.LeerCadena(1024);

                return new TramaBotinConcedido(objeto, cantidad);
            }
            case TipoMensaje.Inventario:
                return new TramaInventario(MensajesInventario.LeerInventario(ref l));
            case TipoMensaje.EquipoPropio:
                return new TramaEquipoPropio(MensajesInventario.LeerEquipo(ref l));
            case TipoMensaje.AtributosPropios:
                return new TramaAtributosPropios(
                    new MelviVia.Reglas.Objetos.AtributosEquipo(
                        l.LeerInt32(), l.LeerInt32(), l.LeerInt32(), l.LeerInt32()),
                    l.LeerInt32(), l.LeerInt32(), l.LeerInt32());
            case TipoMensaje.ResultadoMejora:
                return new TramaResultadoMejora(
                    l.LeerEnum<MelviVia.Reglas.Objetos.ResultadoMejora>("resultado de una mejora"),
                    l.LeerInt32(), l.LeerInt32(), l.LeerInt32());
            case TipoMensaje.HabilidadesPropias:
            {
                // The count is a single byte, so at most 255 skills, each a string bounded by
                // 1024.
                byte cantidad = l.LeerByte();
                List<string> habilidades = new(cantidad);

                for (int i = 0; i < cantidad; i++)
                {
                    habilidades.Add(l.LeerCadena(1024));
                }

                return new TramaHabilidadesPropias(habilidades);
            }
            case TipoMensaje.DetallesHabilidadesPropias:
                return new TramaDetallesHabilidades(
                    MensajesHabilidades.LeerDetalles(ref l));
            case TipoMensaje.EstadoRecargasHabilidad:
                return new TramaEstadoRecargas(MensajesHabilidades.Leer(ref l));
            case TipoMensaje.ObjetosSuelo:
                return new TramaObjetosSuelo(MensajesObjetosSuelo.LeerInstantanea(ref l));
            case TipoMensaje.ObjetoSueloCambio:
            {
                (TipoCambioSuelo cambio, ObjetoSueloVista objeto) = MensajesObjetosSuelo.LeerCambio(ref l);

                return new TramaObjetoSueloCambio(cambio, objeto);
            }
            case TipoMensaje.Contenedor:
                return new TramaContenedor(MensajesContenedores.LeerInstantanea(ref l));
            case TipoMensaje.MovimientoContenedorConfirmado:
                return new TramaMovimientoContenedorConfirmado(
                    MensajesContenedores.LeerConfirmacion(ref l));
            case TipoMensaje.EstadoGrupo:
                return new TramaEstadoGrupo(MensajesGrupo.LeerEstado(ref l));
            case TipoMensaje.InvitacionGrupo:
                return new TramaInvitacionGrupo(l.LeerInt64(), l.LeerCadena(1024));
            case TipoMensaje.Dijo:
            {
                (CanalChat canal, long remitente, string nombre, string texto) = MensajesChat.LeerDijo(ref l);

                return new TramaDijo(canal, remitente, nombre, texto);
            }
            case TipoMensaje.MensajeChatRecibido:
                return new TramaChatRecibido(
                    MensajesChat.LeerRecibido(ref l));
            case TipoMensaje.Bloqueados:
                return new TramaBloqueados(MensajesChat.LeerBloqueados(ref l));
            case TipoMensaje.DenunciaRecibida:
                return new TramaDenunciaRecibida(l.LeerInt64());
            case TipoMensaje.EstadoSocial:
                return new TramaEstadoSocial(
                    MensajesSociales.LeerEstado(ref l));
            case TipoMensaje.AccionSocialConfirmada:
                return new TramaAccionSocialConfirmada(
                    l.LeerCadena(1024));
            case TipoMensaje.EstadoMisiones:
            {
                EstadoMisiones estado = MensajesMisiones.Leer(ref l);

                return new TramaMisiones(estado.Misiones, estado.Aceptables);
            }
            case TipoMensaje.Examen:
                return new TramaExamen(
                    MensajesInteracciones.LeerVistaExamen(ref l));
            case TipoMensaje.ConfirmacionInteraccionRequerida:
                return new TramaConfirmacionInteraccion(
                    MensajesInteracciones.LeerSolicitudConfirmacion(ref l));
            case TipoMensaje.InteraccionCompletada:
                return new TramaInteraccionCompletada(
                    MensajesInteracciones.LeerResultado(ref l));
            case TipoMensaje.EstadoTactico:
                return new TramaEstadoTactico(
                    MensajesTacticos.LeerEstado(ref l));
            case TipoMensaje.Mercado:
                return new TramaMercado(MensajesMercado.LeerInstantanea(ref l));
            case TipoMensaje.EstadoFabricacion:
                return new TramaEstadoFabricacion(MensajesFabricacion.LeerEstado(ref l));
            case TipoMensaje.ResultadoFabricacion:
                return new TramaResultadoFabricacion(MensajesFabricacion.LeerResultado(ref l));
            case TipoMensaje.OperacionMercadoConfirmada:
                return new TramaOperacionMercadoConfirmada(
                    MensajesMercado.LeerConfirmacion(ref l));
            case TipoMensaje.Tienda:
                return new TramaTienda(MensajesTienda.LeerVista(ref l));
            case TipoMensaje.ResultadoOperacionGremio:
                return new TramaResultadoGremio(MensajesGremios.LeerResultado(ref l));
            case TipoMensaje.DatosGremio:
                return new TramaDatosGremio(MensajesGremios.LeerDatos(ref l));
            case TipoMensaje.ResultadoOperacionVivienda:
                return new TramaResultadoVivienda(MensajesVivienda.LeerResultado(ref l));
            case TipoMensaje.DatosVivienda:
                return new TramaDatosVivienda(MensajesVivienda.LeerDatos(ref l));
            default:
                // Reached for a type that LeerTipo accepted but that has no case in this switch.
                throw new ProtocoloMalFormadoException($"el tipo {tipo} esta admitido pero no tiene decodificador en el cliente.");
        }
    }

    /// <summary>
    /// Builds alto strings of ancho chars, widening each byte to a char. For example, ancho 3 and
    /// alto 2 read 6 bytes into two strings of 3 characters. The sides are validated by the caller.
    /// </summary>
    private static List<string> LeerFilas(ref LectorBinario l, int ancho, int alto)
    {
        List<string> filas = new(alto);

        for (int fila = 0; fila < alto; fila++)
        {
            char[] casillas = new char[ancho];

            for (int columna = 0; columna < ancho; columna++)
            {
                casillas[columna] = (char)l.LeerByte();
            }

            filas.Add(new string(casillas));
        }

        return filas;
    }

    /// <summary>
    /// Field order shared by MundoEntrado, MundoEntradoPorChunks and EntidadAparece: id, name, X,
    /// Y, signed floor, orientation, life, max life, creature flag, creature shape, then
    /// appearance.
    /// </summary>
    private static EntidadRecibida LeerEntidad(ref LectorBinario l)
    {
        long id = l.LeerInt64();
        string nombre = l.LeerCadena(1024);
        Posicion posicion = new(l.LeerInt32(), l.LeerInt32(), (sbyte)l.LeerByte());
        Direccion orientacion = l.LeerEnum<Direccion>("orientacion de una entidad");
        int vida = l.LeerInt32();
        int vidaMaxima = l.LeerInt32();
        bool esCriatura = l.LeerBooleano("es criatura");
        MelviVia.Reglas.Arte.FormaCriatura forma =
            l.LeerEnum<MelviVia.Reglas.Arte.FormaCriatura>("forma de una entidad");
        MelviVia.Reglas.Arte.AparienciaPersonaje apariencia =
            MelviVia.Reglas.Arte.AparienciaPersonaje.Leer(ref l);

        return new EntidadRecibida(id, nombre, posicion, orientacion, vida, vidaMaxima, esCriatura, forma, apariencia);
    }
}

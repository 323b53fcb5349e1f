/*
 * Tests that frames from the server change the client's state objects: visible world, chat and
 * notices, housing, guild, own character, containers and own movement. Most tests write a frame
 * with the shared message writers, decode it and hand it to AplicadorTramasCliente or to a state's
 * own Aplicar, then read the state back. PuertoFalso.Crear builds a port whose members are filled
 * by name, and its second result records the calls made on it.
 */
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Pruebas.Nucleo;

public class EstadoPruebas
{
    [Fact]
    public void Una_trama_escrita_decodificada_y_aplicada_llega_al_mundo_visible_y_la_muerte_la_retira()
    {
        var mundo = new EstadoMundoVisibleCliente();
        // The port starts at 1000 ms with entity 9 targeted, so the death below can be checked
        // against both.
        var (puerto, falso) = PuertoFalso.Crear(("MundoVisible", mundo), ("AhoraMs", 1000ul), ("ObjetivoId", (long?)9));
        var aplicador = new AplicadorFalso(new AplicadorTramasCliente(puerto).Aplicar);

        // The wolf, with 30 of 40 life, enters Otras under its id 9.
        TuberiaRecepcion.Procesar(MensajesMundo.Aparece(new EntidadMundo(9, "criatura.lobo", new Posicion(4, 5, 0), Direccion.Sur,
            30, 40, true, FormaCriatura.Lobo, AparienciaPersonaje.DeSerie)).AArray(), FaseConexion.EnSesion, null, default, aplicador);
        EntidadVista lobo = mundo.Otras[9];
        Assert.Equal(("criatura.lobo", new Posicion(4, 5, 0), 30, 40, FormaCriatura.Lobo),
            (lobo.Nombre, lobo.Posicion, lobo.Vida, lobo.VidaMaxima, lobo.Forma));

        // Death of the targeted entity clears the target, removes it from Otras, keeps a record
        // with its form and the current time 1000, and plays the creature death sound.
        TuberiaRecepcion.Procesar(MensajesMundo.Muere(9).AArray(), FaseConexion.EnSesion, null, default, aplicador);
        Assert.Null(puerto.ObjetivoId);
        Assert.False(mundo.Otras.ContainsKey(9));
        Assert.Equal((FormaCriatura.Lobo, 1000ul), (mundo.MuertesVisibles[9].Forma, mundo.MuertesVisibles[9].DesdeMs));
        Assert.Contains("Sonar(MuerteCriatura)", falso.Llamadas);
    }

    [Fact]
    public void Un_privado_ajeno_se_oye_sin_burbuja_y_sale_en_la_banda()
    {
        var social = new EstadoSocialCliente();
        var avisos = new CanalAvisos();
        // MiId is 1 and the sender is 7, so the message comes from someone else.
        var (puerto, _) = PuertoFalso.Crear(("EstadoSocial", social), ("Avisos", avisos), ("MiId", 1L), ("AhoraMs", 500ul));
        var escrita = MensajesChat.Recibido(new MensajeChat(
            7, "Ana", CanalChat.Privado, "hola", DateTimeOffset.UnixEpoch, 1, "Yo"));

        // The decoded frame is applied directly here, without the reception pipeline and its phase
        // gate.
        new AplicadorTramasCliente(puerto).Aplicar(DecodificadorMensajesServidor.Decodificar(escrita.AArray(), default));

        // A private message is stored as heard with the port's time 500, gets no bubble, and shows
        // in the band at that same time.
        Assert.Equal(("Ana", "hola", 500ul), (social.Oidos[0].Nombre, social.Oidos[0].Texto, social.Oidos[0].RecibidoMs));
        Assert.Empty(social.Burbujas);
        Assert.Equal(TipoAviso.PrivadoRecibido, avisos.EnBanda(500)?.Tipo);
    }

    [Fact]
    public void Un_cartel_del_mundo_sale_como_aviso_sin_burbuja()
    {
        var social = new EstadoSocialCliente();
        var avisos = new CanalAvisos();
        var (puerto, _) = PuertoFalso.Crear(("EstadoSocial", social), ("Avisos", avisos), ("AhoraMs", 500ul));

        new AplicadorTramasCliente(puerto).Aplicar(DecodificadorMensajesServidor.Decodificar(
            MensajesChat.AvisoEntorno("cartel.corto").AArray(), default));

        Assert.Equal((TipoAviso.Cartel, "cartel.corto"), (avisos.Ultimo.Tipo, avisos.Ultimo.Clave));
        Assert.Empty(social.Burbujas);
    }

    [Fact]
    public void Lo_dicho_en_proximidad_deja_burbuja_sobre_quien_habla()
    {
        var social = new EstadoSocialCliente();
        // Proximity speech gives a bubble keyed by speaker id 7 that lasts until 1000 plus
        // DuracionBurbujaMs.
        social.Aplicar(new TramaDijo(CanalChat.Proximidad, 7, "Ana", "hola"), 1000);
        Assert.Equal(("hola", 1000 + EstadoSocialCliente.DuracionBurbujaMs), social.Burbujas[7]);
    }

    [Fact]
    public void La_banda_muestra_el_ultimo_aviso_con_banda_hasta_su_plazo_o_su_lectura()
    {
        var avisos = new CanalAvisos();
        avisos.Emitir(TipoAviso.Cartel, "cartel.corto", 1000);
        avisos.Emitir(TipoAviso.InvitacionGrupo, "grupo.aviso.invitacion", 1000, "Ana");

        // Ultimo is the latest notice, yet the band skips the invitation and shows the sign, so
        // not every notice type is banded.
        Assert.Equal(TipoAviso.InvitacionGrupo, avisos.Ultimo.Tipo);
        // Both were emitted at 1000; the sign is shown at 7999 and gone at 8000.
        Assert.Equal(TipoAviso.Cartel, avisos.EnBanda(7999)?.Tipo);
        Assert.Null(avisos.EnBanda(8000));
        // When the function yields a 200-character text the same notice is still shown at 8000 but
        // not at 10 000, so longer text stretches the deadline.
        Assert.NotNull(avisos.EnBanda(8000, _ => new string('x', 200)));
        Assert.Null(avisos.EnBanda(10_000, _ => new string('x', 200)));
    }

    [Theory]
    [InlineData(OperacionVivienda.AdquirirPersonal, MotivoOperacionVivienda.Permitida, 42)]
    [InlineData(OperacionVivienda.AdquirirPersonal, MotivoOperacionVivienda.SinMoneda, 0)]
    public void Una_adquisicion_de_vivienda_aceptada_fija_la_vivienda(
        OperacionVivienda operacion, MotivoOperacionVivienda motivo, long esperada)
    {
        var vivienda = new EstadoViviendaCliente();
        // Only a permitted result stores the id 42; a refusal leaves ViviendaId at 0.
        vivienda.RecibirResultado(new ResultadoOperacionViviendaProtocolo(operacion, motivo, 42));
        Assert.Equal(esperada, vivienda.ViviendaId);
    }

    [Theory]
    [InlineData(OperacionGremio.AceptarInvitacion, MotivoOperacionGremio.Permitida, 5)]
    [InlineData(OperacionGremio.AceptarInvitacion, MotivoOperacionGremio.InvitacionCaducada, 0)]
    public void Aceptar_una_invitacion_de_gremio_fija_el_gremio(
        OperacionGremio operacion, MotivoOperacionGremio motivo, long esperado)
    {
        var gremio = new EstadoGremioCliente();
        // Same rule as housing: 5 is taken only when the acceptance is permitted.
        gremio.RecibirResultado(new ResultadoOperacionGremioProtocolo(operacion, motivo, 5));
        Assert.Equal(esperado, gremio.GremioId);
    }

    [Fact]
    public void El_estado_y_los_atributos_propios_escritos_por_Reglas_llegan_al_personaje()
    {
        var personaje = new EstadoPersonajeCliente();
        // State and attributes arrive in separate frames; each Aplicar returns true and sets its
        // own received flag.
        foreach (var escrita in new[] { MensajesPropios.Estado(30, 40, 5, 50, 0), MensajesPropios.Atributos(default, 120, 3000, 7) })
            Assert.True(personaje.Aplicar(DecodificadorMensajesServidor.Decodificar(escrita.AArray(), default)));
        Assert.Equal((30, 40, 5, 50, 120, 3000, 7), (personaje.Vida, personaje.VidaMaxima, personaje.Vigor,
            personaje.VigorMaximo, personaje.Peso, personaje.Capacidad, personaje.Nivel));
        Assert.True(personaje.EstadoPropioRecibido && personaje.AtributosPropiosRecibidos);
    }

    [Fact]
    public void Un_contenedor_cerrado_no_reabre_su_ventana_hasta_pedirlo_otra_vez()
    {
        var contenedores = new EstadoContenedoresCliente();
        var escrita = MensajesContenedores.Instantanea(new VistaContenedor(9, "cofre", 20, [], []));
        contenedores.Aplicar(Assert.IsType<TramaContenedor>(DecodificadorMensajesServidor.Decodificar(escrita.AArray(), default)).Vista);
        Assert.Equal("cofre", contenedores.Vistas[9].ObjetoId);

        // Closing drops the view and also blocks the window, so a late snapshot for 9 would not
        // reopen it until Solicitar lifts the block.
        contenedores.Cerrar(9);
        Assert.False(contenedores.Vistas.ContainsKey(9) || contenedores.VentanaPermitida(9));
        contenedores.Solicitar(9);
        Assert.True(contenedores.VentanaPermitida(9));
    }

    [Fact]
    public void El_paso_propio_espera_su_recarga_y_el_siguiente_se_enlaza_con_el_anterior()
    {
        var movimiento = new MovimientoPropioCliente();
        movimiento.Entrar(new Posicion(4, 5), Direccion.Sur, nuevaSesion: true);
        movimiento.DarPaso(Direccion.Este, 1000, 1.0);
        // The step cost is read back rather than fixed, so the test holds for whatever cost the
        // speed factor 1.0 yields.
        ulong fin = 1000 + (ulong)movimiento.CosteUltimoPasoMs;
        Assert.Equal(new Posicion(5, 5), movimiento.Posicion);
        Assert.False(movimiento.RecargaCumplida(fin - 1));

        // The second step is asked for 10 ms late, yet UltimoPasoMs becomes fin, not fin plus 10,
        // so each step starts where the previous one ended and lateness does not accumulate.
        movimiento.DarPaso(Direccion.Este, fin + 10, 1.0);
        Assert.Equal((new Posicion(6, 5), fin), (movimiento.Posicion, movimiento.UltimoPasoMs));
    }
}

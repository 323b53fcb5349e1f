/*
 * Round-trip tests for the binary protocol. Each message is written with its builder, then read
 * back with Cuerpo, which checks the type byte and positions the reader at the body. The body is
 * then parsed with the matching reader. They also check that out-of-range enum bytes and over-long
 * strings make the readers throw ProtocoloMalFormadoException.
 */
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Reglas;

public class ProtocoloPruebas
{
    /// <summary>Lector colocado tras el byte de tipo, que comprueba.</summary>
    private static LectorBinario Cuerpo(byte[] bytes, TipoMensaje tipo)
    {
        var lector = new LectorBinario(bytes);
        Assert.Equal(tipo, lector.LeerTipo());
        return lector;
    }

    [Fact]
    public void La_tactica_vuelve_igual_por_el_binario()
    {
        var tactica = new ConfiguracionTactica(PosturaCombate.Ofensiva, ModoMovimientoCombate.Perseguir, false);
        var lector = Cuerpo(MensajesTacticos.Solicitar(tactica).AArray(), TipoMensaje.ConfigurarTactica);
        Assert.Equal(tactica, MensajesTacticos.LeerSolicitud(ref lector));
        // Restantes at 0 shows the reader consumed exactly the bytes the writer produced.
        Assert.Equal(0, lector.Restantes);
    }

    [Fact]
    public void El_hola_pasa_la_comprobacion_de_version_e_identidad_del_cliente()
    {
        var hola = Cuerpo(MensajesAcceso.Hola(envioLocalMs: 42).AArray(), TipoMensaje.Hola);
        // The Hola body starts with two Int32 values forming the version, then the content
        // identity string, read with a limit of 64.
        Assert.True(Protocolo.Comprobar(new VersionProtocolo(hola.LeerInt32(), hola.LeerInt32())).Aceptado);
        Assert.Equal(IdentidadContenido.Cliente, hola.LeerCadena(64));

        // A major version one above the current one is not accepted.
        Assert.False(Protocolo.Comprobar(new VersionProtocolo(Protocolo.Actual.Mayor + 1, 0)).Aceptado);
    }

    [Fact]
    public void El_contenedor_y_sus_peticiones_vuelven_iguales_por_el_binario()
    {
        var linea = new LineaInventario("espada", 7, 1, 0, 3, new AtributosEquipo(5, 0, 0, 1), 40, 50, 2, "libre", RanuraEquipo.Arma, 4);
        var vista = new VistaContenedor(9, "cofre", 20, [ClaseObjeto.Arma, ClaseObjeto.Material],
            [new ElementoContenedor(11, linea, 0, []) { Posicion = 3 }]);

        var l = Cuerpo(MensajesContenedores.Instantanea(vista).AArray(), TipoMensaje.Contenedor);
        var leida = MensajesContenedores.LeerInstantanea(ref l);
        Assert.Equal(0, l.Restantes);
        Assert.Equal((9L, "cofre", 20), (leida.ContenedorId, leida.ObjetoId, leida.Capacidad));
        Assert.Equal(vista.ClasesAdmitidas, leida.ClasesAdmitidas);
        var elemento = Assert.Single(leida.Elementos);
        // Posicion is set by initializer to 3 and must come back as 3. The reconstructed line must
        // equal the original, field for field.
        Assert.Equal((11L, linea, 3, false), (elemento.InstanciaId, elemento.Linea, elemento.Posicion, elemento.EsContenedor));

        var c = Cuerpo(MensajesContenedores.Confirmacion(new ConfirmacionMovimientoContenedor(0, 9)).AArray(), TipoMensaje.MovimientoContenedorConfirmado);
        Assert.Equal(new ConfirmacionMovimientoContenedor(0, 9), MensajesContenedores.LeerConfirmacion(ref c));
        var m = Cuerpo(MensajesContenedores.Mover(new PeticionMovimientoContenedor(11, 0, 1)).AArray(), TipoMensaje.MoverObjetoContenedor);
        Assert.Equal(new PeticionMovimientoContenedor(11, 0, 1), MensajesContenedores.LeerMover(ref m));
        var r = Cuerpo(MensajesContenedores.Reordenar(new PeticionReordenamientoContenedor(11, 9, 0)).AArray(), TipoMensaje.ReordenarObjetoContenedor);
        Assert.Equal(new PeticionReordenamientoContenedor(11, 9, 0), MensajesContenedores.LeerReordenar(ref r));
        var p = Cuerpo(MensajesContenedores.Pedir(9).AArray(), TipoMensaje.PedirContenedor);
        Assert.Equal(9, MensajesContenedores.LeerPedir(ref p));
    }

    [Fact]
    public void Los_bytes_sobrantes_tras_una_apariencia_la_dejan_de_serie()
    {
        var bytes = new AparienciaPersonaje([new ColorPieza(1, 0xFF0000)]).ABytes();
        Assert.False(AparienciaPersonaje.DeBytes(bytes).EsDeSerie);
        // A single trailing byte does not throw: DeBytes falls back to the default appearance, so
        // an otherwise valid colour list is lost.
        Assert.True(AparienciaPersonaje.DeBytes([.. bytes, 0]).EsDeSerie);
    }

    [Fact]
    public void Un_byte_de_enum_no_declarado_es_un_mensaje_mal_formado()
    {
        var bytes = MensajesTacticos.Solicitar(ConfiguracionTactica.Predeterminada).AArray();
        // Index 0 is the type byte, so index 1 is the first body byte, the posture, and 9 lies
        // outside its declared values.
        bytes[1] = 9; // postura no declarada
        Assert.Throws<ProtocoloMalFormadoException>(() =>
        {
            var l = Cuerpo(bytes, TipoMensaje.ConfigurarTactica);
            MensajesTacticos.LeerSolicitud(ref l);
        });
    }

    [Fact]
    public void Una_cadena_mas_larga_que_su_maximo_es_un_mensaje_mal_formado()
    {
        // Writing an 801-character text does not throw, since this call is outside Assert.Throws.
        // The limit is enforced only when the message is read.
        var mensaje = MensajesChat.Recibido(new MelviVia.Reglas.Social.MensajeChat(
            1, "Ana", MelviVia.Reglas.Social.CanalChat.General, new string('a', 801), DateTimeOffset.UnixEpoch, 0, ""));
        Assert.Throws<ProtocoloMalFormadoException>(() =>
        {
            var l = Cuerpo(mensaje.AArray(), TipoMensaje.MensajeChatRecibido);
            MensajesChat.LeerRecibido(ref l);
        });
    }
}

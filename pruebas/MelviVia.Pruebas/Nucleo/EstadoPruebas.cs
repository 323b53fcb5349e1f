using MelviVia.Cliente.Red;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Pruebas.Nucleo;

public class EstadoPruebas
{
    static byte[] Aparece(long id, string nombre, int x, int y)
    {
        var m = new EscritorBinario(TipoMensaje.EntidadAparece);
        m.EscribirInt64(id);
        m.EscribirCadena(nombre);
        m.EscribirInt32(x);
        m.EscribirInt32(y);
        m.EscribirByte(0);
        m.EscribirByte((byte)Direccion.Sur);
        m.EscribirInt32(30);
        m.EscribirInt32(40);
        m.EscribirByte(1);
        m.EscribirByte((byte)FormaCriatura.Lobo);
        AparienciaPersonaje.DeSerie.Escribir(m);
        return m.AArray();
    }

    [Fact]
    public void Una_trama_escrita_decodificada_y_aplicada_llega_al_mundo_visible_y_la_muerte_la_retira()
    {
        var mundo = new EstadoMundoVisibleCliente();
        var (puerto, falso) = PuertoFalso.Crear(("MundoVisible", mundo), ("AhoraMs", 1000ul), ("ObjetivoId", (long?)9));
        var aplicador = new AplicadorFalso(new AplicadorTramasCliente(puerto).Aplicar);

        TuberiaRecepcion.Procesar(Aparece(9, "criatura.lobo", 4, 5), FaseConexion.EnSesion, null, default, aplicador);
        EntidadVista lobo = mundo.Otras[9];
        Assert.Equal(("criatura.lobo", new Posicion(4, 5, 0), 30, 40, FormaCriatura.Lobo),
            (lobo.Nombre, lobo.Posicion, lobo.Vida, lobo.VidaMaxima, lobo.Forma));

        TuberiaRecepcion.Procesar(RecepcionPruebas.Muere(9), FaseConexion.EnSesion, null, default, aplicador);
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
        var (puerto, _) = PuertoFalso.Crear(("EstadoSocial", social), ("Avisos", avisos), ("MiId", 1L), ("AhoraMs", 500ul));
        var escrita = MensajesChat.Recibido(new MensajeChat(
            7, "Ana", CanalChat.Privado, "hola", DateTimeOffset.UnixEpoch, 1, "Yo"));

        new AplicadorTramasCliente(puerto).Aplicar(DecodificadorMensajesServidor.Decodificar(escrita.AArray(), default));

        Assert.Equal(("Ana", "hola", 500ul), (social.Oidos[0].Nombre, social.Oidos[0].Texto, social.Oidos[0].RecibidoMs));
        Assert.Empty(social.Burbujas);
        Assert.Equal(TipoAviso.PrivadoRecibido, avisos.EnBanda(500)?.Tipo);
    }

    [Fact]
    public void Lo_dicho_en_proximidad_deja_burbuja_sobre_quien_habla()
    {
        var social = new EstadoSocialCliente();
        social.Aplicar(new TramaDijo(CanalChat.Proximidad, 7, "Ana", "hola"), 1000);
        Assert.Equal(("hola", 1000 + EstadoSocialCliente.DuracionBurbujaMs), social.Burbujas[7]);
    }

    [Fact]
    public void La_banda_muestra_el_ultimo_aviso_con_banda_hasta_su_plazo_o_su_lectura()
    {
        var avisos = new CanalAvisos();
        avisos.Emitir(TipoAviso.Cartel, "cartel.corto", 1000);
        avisos.Emitir(TipoAviso.InvitacionGrupo, "grupo.aviso.invitacion", 1000, "Ana");

        Assert.Equal(TipoAviso.InvitacionGrupo, avisos.Ultimo.Tipo);
        Assert.Equal(TipoAviso.Cartel, avisos.EnBanda(7999)?.Tipo);
        Assert.Null(avisos.EnBanda(8000));
        Assert.NotNull(avisos.EnBanda(8000, _ => new string('x', 200)));
        Assert.Null(avisos.EnBanda(10_000, _ => new string('x', 200)));
    }

    [Theory]
    [InlineData(OperacionVivienda.AdquirirPersonal, MotivoOperacionVivienda.Permitida, 42)]
    [InlineData(OperacionVivienda.AdquirirSingular, MotivoOperacionVivienda.Permitida, 42)]
    [InlineData(OperacionVivienda.AdquirirPersonal, MotivoOperacionVivienda.SinMoneda, 0)]
    public void Una_adquisicion_de_vivienda_aceptada_fija_la_vivienda(
        OperacionVivienda operacion, MotivoOperacionVivienda motivo, long esperada)
    {
        var vivienda = new EstadoViviendaCliente();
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
        gremio.RecibirResultado(new ResultadoOperacionGremioProtocolo(operacion, motivo, 5));
        Assert.Equal(esperado, gremio.GremioId);
    }
}

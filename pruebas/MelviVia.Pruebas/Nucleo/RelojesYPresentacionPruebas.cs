/*
 * Tests client clocks and presentation choices: estimating server time from samples, skill
 * cooldowns run in local time, parsing the private-message command, per-creature hit animation,
 * telegraph effect and step duration, and music selection.
 */
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Audio;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Nucleo;

public class RelojesYPresentacionPruebas
{
    [Fact]
    public void El_reloj_traduce_un_vencimiento_del_servidor_a_hora_local_y_descarta_la_muestra_repetida()
    {
        var reloj = new RelojServidorEstimado();
        Assert.True(reloj.Muestrear(1000, 1100, 5050, 5050));
        // 2000 equals 1050, the midpoint of 1000 and 1100, plus the 950 ms from 5050 to 6000.
        Assert.Equal(2000ul, reloj.VencimientoLocal(6000, 1100));
        // The same sample fed again returns false.
        Assert.False(reloj.Muestrear(1000, 1100, 5050, 5050));
    }

    [Fact]
    public void Las_recargas_llegadas_del_servidor_corren_con_su_reloj()
    {
        var reloj = new RelojServidorEstimado();
        // This sample maps local 0 to server 10 000, so the cooldown state stamped 10 000 starts
        // at local 0.
        reloj.Muestrear(0, 0, 10_000, 10_000);
        var recargas = new RelojRecargasHabilidad(reloj);
        var escrita = MensajesHabilidades.Escribir(
            new EstadoRecargasHabilidad(null, [new RecargaHabilidadProtocolo(2, 3000, 1000)], 10_000));
        var trama = Assert.IsType<TramaEstadoRecargas>(DecodificadorMensajesServidor.Decodificar(escrita.AArray(), default));

        recargas.Aplicar(trama.Estado, 0);

        // Slot 2 reports 3000 and 600 at local 400, which is 1000 minus 400; a slot with no entry
        // reports the default.
        Assert.Equal(new EstadoRecargaHotbar(3000, 600), recargas.EstadoEn(2, 400));
        Assert.Equal(default, recargas.EstadoEn(3, 400));
    }

    [Theory]
    [InlineData("/w Ana hola que tal", "Ana", "hola que tal")]
    [InlineData("  /PRIVADO Ana", "Ana", "")]
    [InlineData("hola a todos", null, null)]
    public void El_comando_privado_separa_destinatario_y_texto(string texto, string? nombre, string? cuerpo) =>
        Assert.Equal(nombre is null ? null : ((string, string)?)(nombre, cuerpo!), ComandoPrivado.Leer(texto));

    [Theory]
    [InlineData(FormaCriatura.JabaliPedernal, TipoDano.Corte, true)]
    [InlineData(FormaCriatura.JabaliPedernal, TipoDano.Contundencia, false)]
    [InlineData(FormaCriatura.GuardianEscarcha, TipoDano.Contundencia, true)]
    [InlineData(FormaCriatura.MiconidoEsporoso, TipoDano.Perforacion, false)]
    [InlineData(FormaCriatura.Orco, TipoDano.Perforacion, true)]
    public void Cada_bestia_anima_solo_el_golpe_que_le_toca(FormaCriatura forma, TipoDano tipo, bool anima) =>
        Assert.Equal(anima, SecuenciaAnimacion.DebeAnimarGolpe(forma, tipo));

    [Theory]
    [InlineData(FormaCriatura.MiconidoEsporoso, EfectoTelegrafia.Esporas)]
    [InlineData(FormaCriatura.ArpiaVendaval, EfectoTelegrafia.Vendaval)]
    [InlineData(FormaCriatura.Orco, EfectoTelegrafia.Normal)]
    public void El_aviso_de_cada_forma_lleva_su_efecto(FormaCriatura forma, EfectoTelegrafia efecto) =>
        Assert.Equal(efecto, EfectosTelegrafia.De(forma));

    [Fact]
    public void Los_npc_caminan_a_su_paso_comun() =>
        Assert.Equal((1333, 1333, 750), (SecuenciaAnimacion.DuracionPasoVisual(FormaCriatura.NpcTenderoAlbor, false),
            SecuenciaAnimacion.DuracionPasoVisual(FormaCriatura.NpcTenderoAlbor, true),
            SecuenciaAnimacion.DuracionPasoVisual(FormaCriatura.JabaliPedernal, true)));

    [Fact]
    public void Suena_el_tema_del_jefe_luego_el_de_la_zona_y_si_no_el_del_piso()
    {
        var temas = new Dictionary<string, MusicaJuego> { ["puerto"] = MusicaJuego.Ciudad };
        // The first flag off silences everything; with it on, the fourth flag gives Jefe over the
        // zone's theme, "puerto" takes its dictionary theme, and "cueva", with no entry and -1,
        // falls back to Mazmorra.
        Assert.Equal((MusicaJuego.Ninguna, MusicaJuego.Jefe, MusicaJuego.Ciudad, MusicaJuego.Mazmorra),
            (PoliticaSonidos.MusicaDe(false, "puerto", 0, true, temas), PoliticaSonidos.MusicaDe(true, "puerto", 0, true, temas),
             PoliticaSonidos.MusicaDe(true, "puerto", 0, false, temas), PoliticaSonidos.MusicaDe(true, "cueva", -1, false, temas)));
    }
}

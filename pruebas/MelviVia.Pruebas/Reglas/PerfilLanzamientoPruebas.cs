/*
 * Tests the launch profile. It parses switched-off features and licensed vocations from comma
 * lists, blocks only the message types of the switched-off features, and reads back equal after
 * the Bienvenida type byte. Impossible profile bytes and unknown vocations are refused.
 */
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Reglas;

public class PerfilLanzamientoPruebas
{
    [Fact]
    public void El_perfil_bloquea_los_mensajes_de_lo_apagado_y_vuelve_igual_por_el_binario()
    {
        var perfil = PerfilLanzamiento.Parsear("gremios,mercado", "combatiente,arcanista");
        Assert.True(perfil.Bloquea(TipoMensaje.CrearGremio));
        Assert.True(perfil.Bloquea(TipoMensaje.PedirMercado));
        Assert.False(perfil.Bloquea(TipoMensaje.ConsultarVivienda));
        Assert.False(perfil.Bloquea(TipoMensaje.Mover));
        Assert.Equal([Vocacion.Combatiente, Vocacion.Arcanista], perfil.Vocaciones);

        var m = new EscritorBinario(TipoMensaje.Bienvenida);
        perfil.Escribir(m);
        var l = new LectorBinario(m.AArray());
        l.LeerTipo();
        Assert.Equal(perfil, PerfilLanzamiento.Leer(ref l));
    }

    [Theory]
    [InlineData(0, 0)]        // sin vocaciones
    [InlineData(0, 0x10)]     // vocación no declarada
    [InlineData(0x08, 0x0F)]  // función no declarada
    public void Un_perfil_imposible_es_un_mensaje_mal_formado(byte apagadas, byte vocaciones)
    {
        // The raw body after the type byte is one byte for switched-off features and one for
        // vocations; each case's comment names what makes it impossible.
        var bytes = new byte[] { (byte)TipoMensaje.Bienvenida, apagadas, vocaciones };
        Assert.Throws<ProtocoloMalFormadoException>(() =>
        {
            var l = new LectorBinario(bytes);
            l.LeerTipo();
            PerfilLanzamiento.Leer(ref l);
        });
    }

    [Fact]
    public void Una_vocacion_desconocida_en_la_licencia_no_se_admite()
        => Assert.Throws<ArgumentException>(() => PerfilLanzamiento.Parsear(null, "nigromante"));
}

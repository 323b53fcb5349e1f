/*
 * Tests for client input: a router that offers an event to named steps in registration order, and
 * the sender that turns a chosen skill index into a UsarHabilidad frame.
 */
using MelviVia.Cliente;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Nucleo;

public class EntradaPruebas
{
    [Fact]
    public void El_enrutador_pasa_el_evento_en_el_orden_declarado_hasta_que_alguien_lo_reclama()
    {
        var vistos = new List<string>();
        var enrutador = new EnrutadorEntrada<int>()
            .AntesDeLaGui("atajos", _ => { vistos.Add("atajos"); return DecisionEntrada.Seguir; })
            .AntesDeLaGui("dialogo", _ => { vistos.Add("dialogo"); return DecisionEntrada.Consumir; })
            .AntesDeLaGui("mundo", _ => { vistos.Add("mundo"); return DecisionEntrada.Seguir; });

        // "dialogo" consumes the event, so "mundo" is never called even though it stays listed in
        // Pasos, and the router returns the consuming decision.
        Assert.Equal(DecisionEntrada.Consumir, enrutador.Atender(MomentoEntrada.AntesDeLaGui, 1));
        Assert.Equal(["atajos", "dialogo"], vistos);
        Assert.Equal(["atajos", "dialogo", "mundo"], enrutador.Pasos(MomentoEntrada.AntesDeLaGui));
        // A name already used before the GUI cannot be reused after it, so step names are unique
        // across both moments.
        Assert.Throws<InvalidOperationException>(() => enrutador.TrasLaGui("mundo", _ => DecisionEntrada.Seguir));
    }

    [Fact]
    public void La_habilidad_elegida_sale_como_UsarHabilidad_con_su_indice_en_un_byte()
    {
        var emisor = new EmisorFalso();
        // Index 300 is written as 255, so an index out of byte range saturates at the maximum
        // instead of wrapping to 44.
        Assert.True(EmisorHabilidadesCliente.Enviar(emisor, 300));
        var lector = new LectorBinario(Assert.Single(emisor.Enviados).AArray());
        Assert.Equal((TipoMensaje.UsarHabilidad, (byte)255), (lector.LeerTipo(), lector.LeerByte()));
    }
}

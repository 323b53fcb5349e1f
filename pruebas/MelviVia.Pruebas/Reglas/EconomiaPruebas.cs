/*
 * Tests market, shop and upgrade rules, and that market and shop requests read back equal after
 * writing.
 */
using MelviVia.Reglas.Mercado;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Tienda;

namespace MelviVia.Pruebas.Reglas;

public class EconomiaPruebas
{
    [Fact]
    public void Una_orden_de_mercado_se_comprueba_y_viaja_igual()
    {
        Assert.Equal(MotivoOrden.Permitida, ReglasMercado.Comprobar(3, 50, 40));
        Assert.Equal(MotivoOrden.PrecioFueraDeRango, ReglasMercado.Comprobar(3, 401, 40));
        // 285 is 95% of 3 times 100.
        Assert.Equal(285, ReglasMercado.CobroNeto(3, 100));

        var orden = new PeticionOrdenMercado(TipoOrden.Venta, "hierro", 0, 3, 50);
        var l = new LectorBinario(MensajesMercado.Publicar(orden).AArray());
        Assert.Equal(TipoMensaje.PublicarOrdenMercado, l.LeerTipo());
        Assert.Equal(orden, MensajesMercado.LeerPublicacion(ref l));
    }

    [Fact]
    public void La_tienda_compra_a_un_cuarto_y_la_peticion_viaja_igual()
    {
        Assert.Equal(25, ReglasTienda.PrecioCompra(100));
        // A quarter of 1 would round to 0, yet the price is 1, so a purchase is never free.
        Assert.Equal(1, ReglasTienda.PrecioCompra(1));
        Assert.False(ReglasTienda.CantidadValida(ReglasTienda.CantidadMaxima + 1));
        // An overflowing total gives null instead of a wrapped value.
        Assert.Null(ReglasTienda.Importe(long.MaxValue, 2));

        var peticion = new PeticionTienda(5, "pan", 0, 2);
        var l = new LectorBinario(MensajesTienda.Comprar(peticion).AArray());
        Assert.Equal(TipoMensaje.ComprarEnTienda, l.LeerTipo());
        Assert.Equal(peticion, MensajesTienda.LeerPeticion(ref l));
    }

    [Theory]
    [InlineData(5, 4)]
    [InlineData(6, 6)]
    [InlineData(0, 0)]
    public void Fallar_la_mejora_no_baja_del_peldano_consolidado(int nivel, int tras)
        => Assert.Equal(tras, ReglasMejora.NivelTrasFallar(nivel));
}

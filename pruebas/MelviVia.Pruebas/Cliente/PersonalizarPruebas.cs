namespace MelviVia.Pruebas.Cliente;

/// <summary>La personalización de punta a punta, por los accesos del Hud, contra el servidor suplente.</summary>
[Collection(SesionAnfitrion.Coleccion)]
public class PersonalizarPruebas
{
    [Fact(Timeout = 180_000)]
    public async Task Guardar_un_color_nuevo_lo_confirma_la_sala()
    {
        // La tercera muestra del pelo y Guardar: PersonalizarApariencia, y la sala contesta AparienciaCambiada.
        var (pantalla, _) = await Mundo.Jugar("pulsar Personalizar / esperar 30 / clic 600 240 / esperar 10 / pulsar Guardar / esperar 60 / volcar");
        Assert.All([": Pelo\n", ": Guardado.\n", ": Restablecer\n", ": Guardar [desactivado]"],
            texto => Assert.Contains(texto, SesionAnfitrion.UltimoVolcado(pantalla)));
    }
}

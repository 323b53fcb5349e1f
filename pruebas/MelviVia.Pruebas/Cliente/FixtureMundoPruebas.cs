using System.Diagnostics;

namespace MelviVia.Pruebas.Cliente;

[Collection(SesionAnfitrion.Coleccion)]
public class FixtureMundoPruebas
{
    [Fact(Timeout = 180_000)]
    public async Task Principal_abre_el_panel_de_estado_sobre_el_fixture_del_puerto()
    {
        var carpeta = Directory.CreateTempSubdirectory("melvivia-pruebas-");
        var inicio = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Anfitrion.dll"), "--", "--modo-cliente=fixture",
                "--fixture-visual=mundo_puerto", "--panel-estado", "--salir-tras-fotogramas=30" },
            Environment = { ["MELVIVIA_CARPETA_USUARIO"] = carpeta.FullName },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var anfitrion = Process.Start(inicio)!;
        var salida = anfitrion.StandardOutput.ReadToEndAsync();
        var errores = anfitrion.StandardError.ReadToEndAsync();
        await anfitrion.WaitForExitAsync();

        // Sin avisos: tampoco el del atlas de casillas que cae al terreno de respaldo.
        Assert.Equal("", await errores);
        Assert.Equal(0, anfitrion.ExitCode);
        var pantalla = await salida;
        Assert.All(["panel_estado_fixture_v1={\"nombre\":\"Aria\",\"nivel\":3,\"vida\":90", "fixture_visual_fotogramas=30"],
            texto => Assert.Contains(texto, pantalla));
        carpeta.Delete(true);
    }
}

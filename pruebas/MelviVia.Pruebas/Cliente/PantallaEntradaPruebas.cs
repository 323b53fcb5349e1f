using System.Diagnostics;

namespace MelviVia.Pruebas.Cliente;

public class PantallaEntradaPruebas
{
    [Fact(Timeout = 60_000)]
    public async Task Principal_abre_la_pantalla_de_acceso_de_un_fixture_de_entrada()
    {
        var carpeta = Directory.CreateTempSubdirectory("melvivia-pruebas-");
        var guion = Path.Combine(carpeta.FullName, "guion.txt");
        await File.WriteAllTextAsync(guion, "esperar 10\nvolcar\n");
        var inicio = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Anfitrion.dll"), "--guion=" + guion, "--",
                "--modo-cliente=fixture", "--fixture-visual=entrada_acceso_escritorio", "--salir-tras-fotogramas=30" },
            Environment = { ["MELVIVIA_CARPETA_USUARIO"] = carpeta.FullName },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var anfitrion = Process.Start(inicio)!;
        var salida = anfitrion.StandardOutput.ReadToEndAsync();
        var errores = anfitrion.StandardError.ReadToEndAsync();
        await anfitrion.WaitForExitAsync();

        Assert.Equal("", await errores);
        Assert.Equal(0, anfitrion.ExitCode);
        var pantalla = await salida;
        Assert.All(["Control(VistaAcceso)", ": MelviVia", "recordada@ejemplo.test", "(Password)", "Remember me", "Log in"], texto => Assert.Contains(texto, pantalla));
        carpeta.Delete(true);
    }
}

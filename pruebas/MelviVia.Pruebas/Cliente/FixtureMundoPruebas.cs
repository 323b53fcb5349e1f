/*
 * Runs the client host in fixture mode as its own dotnet process and checks what it prints: the
 * status panel over the port fixture, the minotaur animation export against its frames.csv, and a
 * capture that waits for an advance file before moving to the next view. ProcesoAnfitrion.Correr
 * writes any script into the user folder, launches Anfitrion.dll with host options before "--" and
 * client arguments after it, and hands each stdout line to an optional callback as it arrives. The
 * tests share the host collection, so they run one at a time.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MelviVia.Pruebas.Cliente;

[Collection(SesionAnfitrion.Coleccion)]
public class FixtureMundoPruebas
{
    private static readonly string[] Puerto = ["--modo-cliente=fixture", "--fixture-visual=mundo_puerto"];

    [Fact(Timeout = 180_000)]
    public async Task Principal_abre_el_panel_de_estado_sobre_el_fixture_del_puerto()
    {
        var (codigo, pantalla, errores) = await ProcesoAnfitrion.Correr([], [.. Puerto, "--panel-estado", "--salir-tras-fotogramas=30"]);

        // Sin avisos: tampoco el del atlas de casillas que cae al terreno de respaldo.
        Assert.Equal("", errores);
        Assert.Equal(0, codigo);
        // The JSON prefix is matched as raw text, so the panel must print these keys in this order
        // with no spaces.
        Assert.All(["panel_estado_fixture_v1={\"nombre\":\"Aria\",\"nivel\":3,\"vida\":90", "fixture_visual_fotogramas=30"],
            texto => Assert.Contains(texto, pantalla));
    }

    [Fact(Timeout = 180_000)]
    public async Task La_animacion_del_minotauro_deja_un_png_por_cada_fila_de_frames_csv()
    {
        var carpeta = Directory.CreateTempSubdirectory("melvivia-animacion-");
        // The frame count is a host option and goes before "--"; the output folder is a client
        // argument.
        var (codigo, salida, errores) = await ProcesoAnfitrion.Correr(["--fotogramas=3000"],
            [.. Puerto, "--animacion-minotauro=" + carpeta.FullName]);

        Assert.Equal("", errores);
        Assert.Equal(0, codigo);
        // Skip(1) drops the header row; the asserts below read column 0 as the png name and
        // columns 2 and 3 as direction and phase.
        var filas = File.ReadAllLines(Path.Combine(carpeta.FullName, "frames.csv")).Skip(1).Select(f => f.Split(',')).ToList();
        Assert.Contains($"animacion_minotauro_capturada={carpeta.FullName} frames={filas.Count}", salida);
        // Cada dirección pasa por quieto, andando, atacando y muriendo, y cada fila nombra su fotograma.
        Assert.Equal(from direccion in new[] { "Este", "Norte", "Oeste", "Sur" }
                     from fase in new[] { "andando", "atacando", "muriendo", "quieto" }
                     select $"{direccion},{fase}", filas.Select(f => $"{f[2]},{f[3]}").Distinct().Order());
        // The sorted lists must match one for one, so each row needs its own png and no png may be
        // left over.
        Assert.Equal(filas.Select(f => f[0]).Order(), carpeta.GetFiles("*.png").Select(f => f.Name).Order());
        carpeta.Delete(true);
    }

    [Fact(Timeout = 180_000)]
    public async Task La_captura_da_la_metadata_de_cada_vista_y_pasa_a_la_siguiente_cuando_aparece_el_fichero_de_avance()
    {
        // Only the path is built here; the test later creates "avance.1", the file the capture
        // should wait for before view 1.
        var avance = Path.Combine(Directory.CreateTempSubdirectory("melvivia-avance-").FullName, "avance");
        var reloj = Stopwatch.StartNew();
        TimeSpan? creado = null, segunda = null;
        var (codigo, salida, errores) = await ProcesoAnfitrion.Correr(["--fotogramas=360"],
            [.. Puerto, "--captura-fixture", "--vistas-captura=3,4;10,6", "--avance-captura=" + avance], linea =>
            {
                // The first view's line schedules the file to appear a second later, and the
                // second view's line is timed, so an early second view fails the check below.
                if (linea.StartsWith("captura_fixture_metadata vista=0 "))
                    _ = Task.Delay(1000).ContinueWith(_ => { File.Create(avance + ".1").Dispose(); creado = reloj.Elapsed; });
                else if (linea.StartsWith("captura_fixture_metadata vista=1 ")) segunda = reloj.Elapsed;
            });
        Directory.Delete(Path.GetDirectoryName(avance)!, true);

        Assert.Equal("", errores);
        Assert.Equal(0, codigo);
        // If either time is still null, the comparison is false and the test fails.
        Assert.True(segunda > creado, $"la vista 1 a los {segunda}, el fichero a los {creado}");
        // El jugador pasa de (3,4) a (10,6): la otra figura de la fixture queda 7 casillas (de 96 px) más cerca en x y 2 en y.
        var distancias = salida.Split('\n').Where(l => l.StartsWith("captura_fixture_metadata")).Select(l =>
        {
            // Parses from the first '{' to the end of the line; Eje subtracts roi 0 from roi 1 on
            // one axis.
            var rois = JsonDocument.Parse(l[l.IndexOf('{')..]).RootElement.GetProperty("actor_rois");
            int Eje(string nombre) => rois[1].GetProperty(nombre).GetInt32() - rois[0].GetProperty(nombre).GetInt32();
            return (X: Eje("x0"), Y: Eje("y0"));
        }).ToList();
        Assert.Equal(2, distancias.Count);
        // The gap between views must shrink by 672 px in x and 192 px in y, that is 7 and 2 tiles
        // of 96 px.
        Assert.Equal((7 * 96, 2 * 96), (distancias[0].X - distancias[1].X, distancias[0].Y - distancias[1].Y));
    }
}

/// <summary>El anfitrión en un proceso propio, con sus opciones y los argumentos del cliente, y su carpeta de usuario (si no
/// se da, una vacía que se borra al acabar).</summary>
internal static class ProcesoAnfitrion
{
    /// <summary>Corre el anfitrión (con el guion, si lo hay) hasta que sale; cada línea de stdout pasa por
    /// <paramref name="alLeer"/> según llega. Devuelve el código de salida, stdout y stderr.</summary>
    public static async Task<(int Codigo, string Salida, string Errores)> Correr(string[] opciones, string[] cliente,
        Action<string>? alLeer = null, Dictionary<string, string>? entorno = null, string? guion = null, DirectoryInfo? usuario = null)
    {
        var carpeta = usuario ?? Directory.CreateTempSubdirectory("melvivia-pruebas-");
        if (guion != null)
        {
            // A GUID name keeps scripts apart when several runs share one user folder.
            var fichero = Path.Combine(carpeta.FullName, $"guion-{Guid.NewGuid():N}.txt");
            File.WriteAllText(fichero, guion);
            opciones = [.. opciones, "--guion=" + fichero];
        }
        // Uses the running dotnet host when DOTNET_HOST_PATH is set, otherwise "dotnet" from the
        // path.
        var inicio = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            Environment = { ["MELVIVIA_CARPETA_USUARIO"] = carpeta.FullName },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argumento in (string[])[Path.Combine(AppContext.BaseDirectory, "Anfitrion.dll"), .. opciones, "--", .. cliente])
            inicio.ArgumentList.Add(argumento);
        // Applied after the user folder variable, so an entry with that name replaces it.
        foreach (var (nombre, valor) in entorno ?? []) inicio.Environment[nombre] = valor;
        using var anfitrion = Process.Start(inicio)!;
        // Stderr is drained in the background while stdout is read, so neither pipe can fill and
        // stall the child.
        var errores = anfitrion.StandardError.ReadToEndAsync();
        var salida = new StringBuilder();
        // The 150 s limit ends before the tests' 180 s timeout, so a hung host is killed here
        // rather than left running.
        using var plazo = new CancellationTokenSource(150_000);
        try
        {
            while (await anfitrion.StandardOutput.ReadLineAsync(plazo.Token) is { } linea)
            {
                salida.Append(linea).Append('\n');
                alLeer?.Invoke(linea);
            }
            await anfitrion.WaitForExitAsync(plazo.Token);
        }
        catch (OperationCanceledException) { anfitrion.Kill(true); throw; }
        if (usuario == null) carpeta.Delete(true);
        return (anfitrion.ExitCode, salida.ToString(), await errores);
    }
}

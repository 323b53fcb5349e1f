/*
 * Runs the client's two check entry points as separate processes and asserts on their exit code,
 * standard output and error output. Each test runs one good case, which must exit 0 with no
 * errors, and one bad input, which must exit 1 with a specific message.
 */
namespace MelviVia.Pruebas.Cliente;

/// <summary>Los nodos de inicio de comprobación (SmokeTileMapHibrido, SmokeAtlasEmpaquetado), por el anfitrión.</summary>
[Collection(SesionAnfitrion.Coleccion)]
public class SmokePruebas
{
    /// <summary>
    /// The zone JSON is written to a temporary folder and passed by path. The same folder receives
    /// the PNG capture.
    /// </summary>
    [Fact(Timeout = 180_000)]
    public async Task El_smoke_del_tilemap_cuenta_las_celdas_y_los_chunks_de_la_zona_y_una_pieza_ausente_sale_con_1()
    {
        // 40×3 casillas: dos filas enteras y diez de la tercera con hierba, en los chunks (0,0) y (1,0) de 32 de lado.
        const string Zona = """
            {"id":"prado","piso":0,"mapa":{"ancho":40,"alto":3,"relleno":".","tramos":[]},
             "visual":{"version":1,"bioma":"prado","semilla":7,"capas":[{"id":"suelo","tipo":"terreno",
               "paleta":[{"pieza":"albor_grass","variante":0,"rotacionCuartos":0}],"tramos":[[0,0,0,40],[0,0,1,40],[0,5,2,10]]}]}}
            """;
        // One temporary folder serves both runs. The local Smoke function overwrites zona.json
        // each time, so the second run sees only the altered zone.
        var carpeta = Directory.CreateTempSubdirectory("melvivia-tilemap-");
        async Task<(int Codigo, string Salida, string Errores)> Smoke(string zona)
        {
            File.WriteAllText(Path.Combine(carpeta.FullName, "zona.json"), zona);
            return await ProcesoAnfitrion.Correr(["--inicio=SmokeTileMapHibrido"], ["--tilemap-zona=" + Path.Combine(carpeta.FullName, "zona.json"),
                "--tilemap-capture=" + Path.Combine(carpeta.FullName, "captura.png")]);
        }

        var (codigo, salida, errores) = await Smoke(Zona);
        Assert.Equal((0, ""), (codigo, errores));
        // Two full rows of 40 plus 10 give 90 cells. With 32-wide chunks, columns 0–31 fall in
        // chunk (0,0) and 32–39 in (1,0), so there are 2 chunks. Only the hash's format (64
        // lowercase hex digits) is checked, not its value.
        Assert.Matches("tilemap_parity_cliente=[0-9a-f]{64} cells=90 chunks=2\n", salida);
        // 786432 pixels is 1024×768, the capture size reported on the same line.
        Assert.Contains("tilemap_capture_cliente=ok pixels=786432 size=1024x768 cells=90 chunks=2\n", salida);
        Assert.True(File.Exists(Path.Combine(carpeta.FullName, "captura.png")));

        (codigo, _, errores) = await Smoke(Zona.Replace("albor_grass", "tonel"));
        Assert.Equal(1, codigo);
        Assert.Contains("tilemap_shared_smoke=error La capa 'suelo' del mapa 'prado' usa la pieza ausente 'tonel'.", errores);
        carpeta.Delete(true);
    }

    [Fact(Timeout = 180_000)]
    public async Task El_smoke_del_atlas_da_la_region_pedida_y_un_tamano_equivocado_sale_con_1()
    {
        // El fogón es un PNG simple de 64×128: su región es la imagen entera.
        var (codigo, salida, errores) = await ProcesoAnfitrion.Correr(["--inicio=SmokeAtlasEmpaquetado"],
            ["albor_forge_hearth", "0", "0", "0", "64", "128"]);
        Assert.Equal((0, ""), (codigo, errores));
        Assert.Contains("atlas_package_smoke=ok asset=albor_forge_hearth variant=0 region=[P: (0, 0), S: (64, 128)]\n", salida);

        (codigo, _, errores) = await ProcesoAnfitrion.Correr(["--inicio=SmokeAtlasEmpaquetado"], ["albor_forge_hearth", "0", "0", "0", "128", "64"]);
        // The same asset is asked for with width and height swapped (128×64). The process must
        // exit 1 and report both the packed and the expected region.
        Assert.Equal(1, codigo);
        Assert.Contains("region empaquetada [P: (0, 0), S: (64, 128)], esperada [P: (0, 0), S: (128, 64)]", errores);
    }
}

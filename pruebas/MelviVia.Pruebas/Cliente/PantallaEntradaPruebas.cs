/*
 * Drives the client's entry screens through the host session and asserts on the printed dump. The
 * theory opens each entry fixture in fixture mode. The fact first saves the entry options, then
 * starts the client a second time in the same session folder, where the saved file must change the
 * language and fill in the email.
 */
namespace MelviVia.Pruebas.Cliente;

[Collection(SesionAnfitrion.Coleccion)]
public class PantallaEntradaPruebas
{
    /// <summary>
    /// The first argument is the fixture id and the second is the view name that the start line
    /// must report. Only the desktop login row lists screen texts. The other rows check just the
    /// start line, exit code and empty error output.
    /// </summary>
    [Theory(Timeout = 180_000)]
    [InlineData("entrada_acceso_escritorio", "acceso", "Control(VistaAcceso)", ": MelviVia", "recordada@ejemplo.test", "(Password)", "Remember me", "Log in")]
    [InlineData("entrada_registro_movil_estrecho", "registro")]
    [InlineData("entrada_personajes_movil", "personajes")]
    [InlineData("entrada_crear_movil_estrecho", "crear")]
    [InlineData("entrada_opciones_movil_estrecho", "opciones")]
    public async Task Principal_abre_la_pantalla_de_un_fixture_de_entrada(string fixture, string vista, params string[] enPantalla)
    {
        using var sesion = new SesionAnfitrion();
        // The script waits 10 frames and dumps the screen. The client is also told to exit after
        // 30 frames, so the process ends without an exit command in the script.
        var (codigo, salida, errores) = await sesion.Correr("esperar 10\nvolcar\n",
            "--modo-cliente=fixture", "--fixture-visual=" + fixture, "--salir-tras-fotogramas=30");

        Assert.Equal("", errores);
        Assert.Equal(0, codigo);
        // The trailing space after the view name keeps, for example, vista=crear from matching a
        // longer view name.
        Assert.Contains($"entrada_fixture=ok id={fixture} vista={vista} ", salida);
        Assert.All(enPantalla, texto => Assert.Contains(texto, salida));
    }

    [Fact(Timeout = 180_000)]
    public async Task Las_opciones_de_entrada_se_guardan_y_el_siguiente_arranque_usa_el_idioma_y_el_correo()
    {
        using var sesion = new SesionAnfitrion();
        // Idioma: abrir la lista y elegir su segunda fila; volumen y escala: clic en el carril de cada deslizador;
        // "Recordar el correo" guarda el escrito en el acceso.
        await sesion.CorrerSinErrores("""
            esperar 90
            escribir Correo nora@ejemplo.test
            pulsar Opciones
            pulsar Español
            clic 500 248
            clic 478 287
            clic 632 394
            pulsar "Pantalla completa"
            pulsar "Recordar el correo"
            pulsar Guardar
            esperar 10

            """);
        // The options file is written into the session's folder, which the second run below
        // reuses.
        var guardado = await File.ReadAllTextAsync(Path.Combine(sesion.Carpeta.FullName, "entrada.cfg"));
        Assert.All(["correo=\"nora@ejemplo.test\"", "locale=\"en\"", "volumen=0.25", "escala=1.25", "pantalla_completa=true"],
            valor => Assert.Contains(valor, guardado));

        // This run has no login steps. It only shows the remembered email and English labels if
        // the first run's entrada.cfg is read at startup.
        var pantalla = await sesion.CorrerSinErrores("esperar 30\nvolcar\n");
        Assert.All([": nora@ejemplo.test", "(Password)", ": Log in", ": Options"], texto => Assert.Contains(texto, pantalla));
    }
}

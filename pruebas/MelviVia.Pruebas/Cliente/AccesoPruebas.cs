using System.Net;
using System.Net.Sockets;
using MelviVia.Pruebas.Servidor;
using MelviVia.Servidor;

namespace MelviVia.Pruebas.Cliente;

/// <summary>Los trabajos de acceso del cliente, por el anfitrión de stubs/Anfitrion contra el servidor suplente.</summary>
[Collection(SesionAnfitrion.Coleccion)]
public class AccesoPruebas
{
    // Las esperas van en fotogramas (1/60 s de reloj): varias veces lo que tarda cada respuesta en una máquina cargada.
    private const string Registro = """
        esperar 90
        pulsar "Crear cuenta"
        escribir Correo ana@ejemplo.test
        escribir Contraseña marea1234
        escribir "Confirmar contraseña" marea1234
        pulsar Registrarse
        esperar 60

        """;

    /// <summary>
    /// Builds on Registro, so it also registers first. The click targets a fixed screen point, so
    /// layout changes in the character list break it.
    /// </summary>
    private const string EntrarAlMundo = Registro + """
        clic 500 330 # la ranura libre
        esperar 5
        escribir Nombre Nauta
        pulsar Crear
        esperar 90

        """;

    [Fact(Timeout = 180_000)]
    public async Task Registrarse_entra_y_muestra_la_lista_de_personajes()
    {
        using var sesion = new SesionAnfitrion();
        // Each script command needs its own line, hence the trailing newline after volcar.
        var pantalla = await sesion.CorrerSinErrores(Registro + "volcar\n");
        // The escaped backslash makes the test look for a literal \n, as the dump writes it inside
        // the text.
        Assert.All(["Control(VistaPersonajes)", ": Elige un personaje", ": Combatiente\\n", ": Cambiar contraseña"],
            texto => Assert.Contains(texto, SesionAnfitrion.UltimoVolcado(pantalla)));
    }

    [Fact(Timeout = 180_000)]
    public async Task Crear_un_personaje_lo_selecciona_y_entra_al_mundo()
    {
        using var sesion = new SesionAnfitrion();
        var mundo = SesionAnfitrion.UltimoVolcado(await sesion.CorrerSinErrores(EntrarAlMundo + "volcar\n"));
        Assert.DoesNotContain("FlujoEntrada", mundo);
        // FlujoEntrada must be gone from the tree, and the HUD values show the world is open.
        Assert.All(["« 100 / 110 »", "« Mochila/4 8 »", "AbrirEstado"], texto => Assert.Contains(texto, mundo));
    }

    [Fact(Timeout = 180_000)]
    public async Task Una_contrasena_equivocada_deja_su_aviso_y_la_buena_entra_despues()
    {
        using var sesion = new SesionAnfitrion();
        // El rechazo deja el socket en reposo: ni se agota la espera del acceso ni se reconecta.
        var salida = await sesion.CorrerSinErrores(Registro + """
            pulsar "Cerrar sesión"
            esperar 60
            pulsar Volver
            escribir Contraseña oleaje567
            pulsar Entrar
            esperar 600
            volcar
            escribir Contraseña marea1234
            pulsar Entrar
            esperar 60
            volcar

            """);
        // The first dump follows the rejected password, and the last one follows the correct
        // password.
        Assert.Contains(": Correo o contraseña incorrectos.", SesionAnfitrion.VolcadoAnterior(salida));
        Assert.Contains("Control(VistaPersonajes)", SesionAnfitrion.UltimoVolcado(salida));
    }

    [Fact(Timeout = 180_000)]
    public async Task Cambiar_la_contrasena_cierra_la_sesion_y_la_nueva_abre()
    {
        using var sesion = new SesionAnfitrion();
        // Los campos del cambio no tienen texto de ayuda: se teclean con el foco, que empieza en la contraseña actual.
        static string Teclear(string texto) => string.Concat(texto.Select(c => $"tecla {char.ToUpperInvariant(c)}\n"));
        // Keys are sent one by one as uppercase key names. Tab moves the focus to the next field.
        var salida = await sesion.CorrerSinErrores(Registro + "pulsar \"Cambiar contraseña\"\n" + Teclear("marea1234")
            + "tecla Tab\n" + Teclear("oleaje567") + "tecla Tab\n" + Teclear("oleaje567") + """
            pulsar Cambiar
            esperar 60
            volcar
            pulsar Volver
            escribir Contraseña oleaje567
            pulsar Entrar
            esperar 60
            volcar

            """);
        Assert.Contains(": Contraseña cambiada.", SesionAnfitrion.VolcadoAnterior(salida));
        Assert.Contains("Control(VistaPersonajes)", SesionAnfitrion.UltimoVolcado(salida));
    }

    [Fact(Timeout = 180_000)]
    public async Task Cerrar_sesion_desde_el_menu_del_juego_vuelve_al_acceso()
    {
        using var sesion = new SesionAnfitrion();
        var pantalla = SesionAnfitrion.UltimoVolcado(await sesion.CorrerSinErrores(EntrarAlMundo + """
            tecla Escape
            pulsar "Cerrar sesión"
            esperar 60
            volcar

            """));
        Assert.Contains("Control(VistaAcceso)", pantalla);
        Assert.Contains(": Sesión cerrada.", pantalla);
        // The HUD health text must not survive the return to the login screen.
        Assert.DoesNotContain("« 100 / 110 »", pantalla);
    }
}

/// <summary>Un servidor suplente en un puerto libre y una carpeta de usuario propia, para correr el cliente en el anfitrión.</summary>
internal sealed class SesionAnfitrion : IDisposable
{
    /// <summary>
    /// Las pruebas que arrancan el anfitrión van de una en una: cada cliente corre a ritmo real y sus plazos (recargas,
    /// reapariciones) no aguantan que otros clientes y servidores le quiten la máquina.
    /// </summary>
    public const string Coleccion = "Anfitrión";

    private readonly ServidorJuego _servidor;
    /// <summary>
    /// Each session has its own temporary user folder, so saved state never carries over between
    /// tests.
    /// </summary>
    public DirectoryInfo Carpeta { get; } = Directory.CreateTempSubdirectory("melvivia-pruebas-");
    /// <summary>Variables de entorno añadidas al cliente (MELVIVIA_INTERFAZ_TACTIL…).</summary>
    public Dictionary<string, string> Entorno { get; } = [];

    /// <summary>Sin perfil, el servidor manda el más estrecho, como su arranque.</summary>
    public SesionAnfitrion(MelviVia.Reglas.Protocolo.PerfilLanzamiento? perfil = null) => _servidor = ServidorSuplentePruebas.EnPuertoLibre(perfil);

    /// <summary>Corre el cliente con el guion y los argumentos dados; devuelve el código de salida, stdout y stderr.</summary>
    public Task<(int Codigo, string Salida, string Errores)> Correr(string guion, params string[] argumentos) =>
        ProcesoAnfitrion.Correr([], argumentos, entorno: new(Entorno) { ["MELVIVIA_SERVIDOR"] = $"ws://127.0.0.1:{_servidor.Puerto}/juego" },
            guion: guion, usuario: Carpeta);

    /// <summary>Corre el cliente en modo real y comprueba que sale con 0 y sin errores en stderr (los avisos de arte que no
    /// está en el repositorio, como el catálogo de piezas del atlas, sí); devuelve stdout.</summary>
    public async Task<string> CorrerSinErrores(string guion)
    {
        var (codigo, salida, errores) = await Correr(guion, "--modo-cliente=real");
        // Every non-empty stderr line must be a warning. Any other line fails the test even when
        // the exit code is 0.
        Assert.All(errores.Split('\n', StringSplitOptions.RemoveEmptyEntries), linea => Assert.StartsWith("WARNING: ", linea));
        Assert.Equal(0, codigo);
        return salida;
    }

    /// <summary>El último volcado de pantalla de la salida.</summary>
    public static string UltimoVolcado(string salida) => salida[Math.Max(0, salida.LastIndexOf("Control(Principal)"))..];

    /// <summary>El volcado de pantalla anterior al último.</summary>
    public static string VolcadoAnterior(string salida) => UltimoVolcado(salida[..salida.LastIndexOf("Control(Principal)")]);

    public void Dispose()
    {
        // The server is stopped before its user folder is deleted. The recursive delete also
        // removes the script files written there.
        _servidor.Dispose();
        Carpeta.Delete(true);
    }
}

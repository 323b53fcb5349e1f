using MelviVia.Pruebas.Servidor;
using MelviVia.Servidor;

namespace MelviVia.Pruebas.Cliente;

/// <summary>Lo que el servidor guarda al volver: la sesión tras una caída en el mundo y la táctica al entrar de nuevo.</summary>
[Collection(SesionAnfitrion.Coleccion)]
public class ReanudarPruebas
{
    [Fact(Timeout = 180_000)]
    public async Task Tras_una_caida_se_reanuda_y_un_servidor_que_olvido_la_sesion_deja_el_acceso_con_la_sesion_caducada()
    {
        var servidor = ServidorSuplentePruebas.EnPuertoLibre();
        // The port is kept apart because servidor is replaced below. The replacement must bind the
        // same port for the client's URL to stay valid.
        var puerto = servidor.Puerto;
        int volcados = 0;
        // Tras el primer volcado (en el mundo) el servidor corta las conexiones; tras el segundo, otro servidor sin la sesión toma su puerto.
        try
        {
            // The callback sees each output line as it arrives. It counts dumps by the lines that
            // start with the dump marker.
            var (codigo, salida, errores) = await ProcesoAnfitrion.Correr([], ["--modo-cliente=real"], linea =>
                {
                    if (!linea.StartsWith("Control(Principal)")) return;
                    // On the first dump the connections are cut so the client resumes. On the
                    // second, a fresh ServidorJuego that never saw the session takes over the
                    // port.
                    if (++volcados == 1) servidor.CerrarConexiones();
                    else if (volcados == 2) { servidor.Dispose(); servidor = ServidorJuego.Iniciar(puerto); }
                }, new() { ["MELVIVIA_SERVIDOR"] = $"ws://127.0.0.1:{puerto}/juego" },
                MundoJuegoPruebas.Entrar("Nauta") + "volcar\nesperar 240\nvolcar\nesperar 240\nvolcar\nesperar 300\nvolcar\n");

            // Stderr may contain lines, but every one of them must be a warning.
            Assert.All(errores.Split('\n', StringSplitOptions.RemoveEmptyEntries), linea => Assert.StartsWith("WARNING: ", linea));
            Assert.Equal(0, codigo);
            var pantallas = salida.Split("Control(Principal)")[1..];
            Assert.Equal(4, pantallas.Length);
            Assert.All(pantallas[..2], pantalla => Assert.Contains("« 100 / 110 »", pantalla));
            // El mundo vuelve a estar listo (Conectado) solo cuando el servidor acepta el testigo y manda el mundo de nuevo.
            Assert.Contains("[cliente] Reanudando…\n[cliente] Conectado\n", pantallas[0]);
            Assert.DoesNotContain("FlujoEntrada", pantallas[1]);
            Assert.All(pantallas[2..], pantalla => Assert.Contains(": La sesión ha caducado.", pantalla));
        }
        finally { servidor.Dispose(); }
    }

    [Fact(Timeout = 180_000)]
    public async Task La_tactica_cambiada_en_el_panel_vuelve_del_servidor_al_entrar_de_nuevo()
    {
        // En táctil las tácticas son un formulario: ☰ y luego Tácticas lo abren, pasada la pista que lo tapa.
        const string Tacticas = "pulsar Entendido\nclic 1100 120\nesperar 10\nclic 668 128\nesperar 10\n";
        using var sesion = new SesionAnfitrion { Entorno = { ["MELVIVIA_INTERFAZ_TACTIL"] = "1" } };
        // Modo seguro starts checked, so pressing it once unchecks it and the server stores that.
        await sesion.CorrerSinErrores(MundoJuegoPruebas.Entrar("Nauta") + Tacticas + "pulsar \"Modo seguro\"\nesperar 30\n");
        // Un cliente nuevo solo sabe de la táctica lo que le manda el servidor (el modo seguro viene puesto de serie).
        var pantalla = await sesion.CorrerSinErrores("""
            esperar 90
            escribir Correo nauta@ejemplo.test
            escribir Contraseña marea1234
            pulsar Entrar
            esperar 60
            clic 500 330 # el personaje
            esperar 120

            """ + Tacticas + "volcar\n");
        Assert.Contains(": [ ] Modo seguro", pantalla);
    }
}

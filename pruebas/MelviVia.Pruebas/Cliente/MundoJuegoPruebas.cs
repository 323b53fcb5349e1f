namespace MelviVia.Pruebas.Cliente;

/// <summary>Los trabajos del cliente en el mundo, por el anfitrión de stubs/Anfitrion contra el servidor suplente.
/// Al entrar el personaje está en la casilla (3,4) del puerto y la cámara pone la casilla (x,y) en el punto
/// (816 + 96·(x−8), 516 + 96·(y−6)) de la pantalla mientras no se aleje del borde izquierdo.</summary>
[Collection(SesionAnfitrion.Coleccion)]
public class MundoJuegoPruebas
{
    internal static string Entrar(string nombre) => $"""
        esperar 90
        pulsar "Crear cuenta"
        escribir Correo {nombre.ToLowerInvariant()}@ejemplo.test
        escribir Contraseña marea1234
        escribir "Confirmar contraseña" marea1234
        pulsar Registrarse
        esperar 60
        clic 500 330 # la ranura libre
        esperar 5
        escribir Nombre {nombre}
        pulsar Crear
        esperar 90

        """;

    /// <summary>
    /// Selects the wolf with Tab, then clicks tile (8,6). By the camera formula that tile is at
    /// (816 + 96·0, 516 + 96·0) = (816, 516).
    /// </summary>
    private const string JuntoAlLobo = """
        tecla Tab
        clic 816 516 # la casilla (8,6), junto al lobo
        esperar 360

        """;

    /// <summary>Teclea un texto de letras y espacios en el control con foco.</summary>
    private static string Teclear(string texto) =>
        string.Concat(texto.Select(c => c == ' ' ? "tecla Space\n" : $"tecla {char.ToUpperInvariant(c)}\n"));

    [Fact(Timeout = 180_000)]
    public async Task WASD_y_las_flechas_andan_y_cumplen_la_pista_de_moverse()
    {
        using var sesion = new SesionAnfitrion();
        // La pista de moverse se da por cumplida a los tres pasos.
        var salida = await sesion.CorrerSinErrores(Entrar("Nauta") + "volcar\nmantener D 120\nmantener Down 60\nesperar 30\nvolcar\n");
        Assert.Contains(": Usa WASD o las flechas para moverte.", SesionAnfitrion.VolcadoAnterior(salida));
        Assert.DoesNotContain("moverte", SesionAnfitrion.UltimoVolcado(salida));
    }

    [Fact(Timeout = 180_000)]
    public async Task Un_clic_lleva_andando_y_la_casilla_de_paso_cambia_de_zona()
    {
        using var sesion = new SesionAnfitrion();
        var pantalla = SesionAnfitrion.UltimoVolcado(await sesion.CorrerSinErrores(Entrar("Nauta") + """
            clic 912 612 # la casilla (9,7)
            esperar 420
            clic 1056 504 # la casilla de paso (14,8), vista desde (9,7)
            esperar 360
            volcar

            """));
        Assert.Contains("« Entrada a la cueva del trol »", pantalla);
    }

    [Fact(Timeout = 180_000)]
    public async Task Tab_fija_el_lobo_espacio_lo_hiere_y_sus_mordiscos_tumban_al_personaje()
    {
        using var sesion = new SesionAnfitrion();
        // Cuatro golpes tumban al lobo (y sus tres mordiscos dejan 40 de vida); vuelve a los 10 s y dos mordiscos más tumban.
        const string Golpe = "tecla Space\nesperar 120\n";
        // Splitting on the dump marker and dropping the first piece leaves one piece per dump.
        // Each piece holds that dump plus whatever was printed before the next one.
        var volcados = (await sesion.CorrerSinErrores(Entrar("Nauta") + JuntoAlLobo + "tecla Space\nesperar 30\nvolcar\nesperar 90\n"
            + string.Concat(Enumerable.Repeat(Golpe, 3)) + "esperar 600\ntecla Tab\n" + Golpe + Golpe + "volcar\npulsar Seguir\nvolcar\n"))
            .Split("Control(Principal)")[1..];
        Assert.Equal(3, volcados.Length);
        // After one hit the wolf shows 29 of 40. 40 − 29 = 11, which is the "« 11 »" figure
        // expected alongside.
        Assert.All(["« Lobo gris »", "« 29 / 40 »", "« 11 »"], texto => Assert.Contains(texto, volcados[0]));
        // The second dump follows the revived wolf's bites and shows the fallen screen. The third
        // dump comes after pressing Seguir and must no longer show it.
        Assert.All(["« Has caído »", ": Vencido por Lobo gris", ": Experiencia perdida: 1", "« 110 / 110 »"],
            texto => Assert.Contains(texto, volcados[1]));
        Assert.DoesNotContain("« Has caído »", volcados[2]);
    }

    [Fact(Timeout = 180_000)]
    public async Task Intro_abre_el_chat_lo_dicho_se_oye_y_mayusculas_tab_recorre_los_canales_de_jugadores()
    {
        using var sesion = new SesionAnfitrion();
        // Mayúsculas+Tab con el chat cerrado pasa al canal siguiente; Intro abre el chat para verlo y Escape lo cierra.
        const string Canal = "tecla Tab shift\ntecla Enter\nesperar 2\nvolcar\ntecla Escape\nesperar 2\n";
        // Five channel cycles plus the final dump give the six pieces checked below.
        var volcados = (await sesion.CorrerSinErrores(Entrar("Nauta") + "tecla Enter\n" + Teclear("hola") + "tecla Enter\nesperar 30\n"
            + string.Concat(Enumerable.Repeat(Canal, 5)) + "tecla Enter\n" + Teclear("adios") + "tecla Enter\nesperar 30\ntecla Enter\nesperar 5\nvolcar\n"))
            .Split("Control(Principal)")[1..];
        Assert.Equal(6, volcados.Length);
        // Zip stops at the shorter list, so only the first five dumps are matched against channel
        // names. The sixth dump is checked separately.
        Assert.All(volcados.Zip(["General", "Comercio", "Grupo", "Privado", "Cerca"]), par => Assert.Contains($"« {par.Second} »", par.First));
        // De vuelta en Cerca (no en Sistema, que rechaza lo dicho) se habla.
        Assert.All(["Cerca · Nauta: hola »", "Cerca · Nauta: adios »"], texto => Assert.Contains(texto, volcados[^1]));
    }

    [Fact(Timeout = 180_000)]
    public async Task En_modo_tactil_se_anda_tocando_casillas_y_mantener_el_dedo_abre_el_menu_contextual()
    {
        // The environment variable switches the client to the touch interface for this session
        // only.
        using var sesion = new SesionAnfitrion { Entorno = { ["MELVIVIA_INTERFAZ_TACTIL"] = "1" } };
        // Cada toque en la casilla (9,4) da un paso hacia ella (uno por paso, pasada su recarga): a los tres se cumple la
        // pista de moverse. Mantener el dedo en el lobo (la cámara ya ha seguido al personaje una casilla) abre su menú.
        var salida = await sesion.CorrerSinErrores(Entrar("Nauta") + "volcar\n"
            + string.Concat(Enumerable.Repeat("tocar 912 324\nesperar 70\n", 3)) + "volcar\ntocar 816 516 60\nesperar 10\npulsar Examinar\nesperar 30\nvolcar\n");
        var volcados = salida.Split("Control(Principal)")[1..];
        Assert.All(["Control(MandoTactil)", "« ◎ »", "« ☰ »", ": Usa el joystick o toca una casilla para moverte."],
            texto => Assert.Contains(texto, volcados[0]));
        // Keyboard-only controls must be absent from the touch interface.
        Assert.All(["AbrirAmigos", "AbrirEstado", "AyudaTecladoHud"], texto => Assert.DoesNotContain(texto, volcados[0]));
        Assert.DoesNotContain("moverte", volcados[1]);
        // The dump writes line breaks as a backslash and an n. The C# string therefore escapes the
        // backslash so the test looks for those two characters.
        Assert.Contains("): Lobo gris\\nSalud: Intacta", volcados[2]);
    }

    [Fact(Timeout = 180_000)]
    public async Task El_menu_social_pide_amistad_habla_en_privado_y_bloquea()
    {
        using var sesion = new SesionAnfitrion();
        // Beto habla; Ana abre el chat, toca su línea y pide amistad desde el menú; Beto acepta en el panel de amigos.
        var beto = sesion.CorrerSinErrores(Entrar("Beto") + "tecla Enter\n" + Teclear("hola") + """
            tecla Enter
            esperar 360
            pulsar AbrirAmigos
            pulsar Solicitudes
            esperar 10
            clic 401 240 # la solicitud de Ana
            pulsar Aceptar
            esperar 30
            tecla Escape
            esperar 600
            tecla Enter
            esperar 5
            volcar

            """);
        // Las zonas del chat y del menú se miden al dibujar: cada clic espera a un fotograma dibujado.
        var ana = sesion.CorrerSinErrores(Entrar("Ana") + """
            esperar 90
            tecla Enter
            esperar 5
            clic 100 470 # la línea de Beto
            esperar 5
            clic 123 299 # Solicitar amistad
            esperar 600
            clic 100 470
            esperar 5
            clic 123 275 # Privado

            """ + Teclear("hola") + """
            tecla Enter
            esperar 30
            tecla Enter
            esperar 5
            clic 100 452 # la línea de Beto, ya bajo la propia
            esperar 5
            clic 123 323 # Bloquear
            esperar 30
            clic 100 452
            esperar 5
            volcar

            """);
        // Both scripts are already running, so the order of the awaits does not order the clients.
        var pantallaAna = SesionAnfitrion.UltimoVolcado(await ana);
        Assert.Contains("« A Beto: hola »", pantallaAna);
        Assert.Contains("« Desbloquear »", pantallaAna);
        Assert.Contains("« De Ana: hola »", SesionAnfitrion.UltimoVolcado(await beto));
    }

    [Fact(Timeout = 180_000)]
    public async Task Un_clic_en_otro_jugador_lo_invita_al_grupo_y_la_regla_de_botin_cambia()
    {
        using var sesion = new SesionAnfitrion();
        // Beto runs alongside Ana. His later key presses leave Ana's second dump, 300 frames after
        // the first, showing no group.
        var beto = sesion.CorrerSinErrores(Entrar("Beto") + "esperar 300\ntecla Y\nesperar 360\ntecla L\nesperar 30\n");
        var salida = await sesion.CorrerSinErrores(Entrar("Ana") + """
            clic 432 324 # un paso a (4,4)
            esperar 120
            clic 336 324 # Beto, en (3,4)
            esperar 420
            tecla G
            esperar 5
            clic 996 162 # la regla de botín
            esperar 30
            volcar
            esperar 300
            volcar

            """);
        // Awaiting Beto makes the test fail if his script produced errors.
        await beto;
        Assert.All(["« Grupo 2/6 »", "« Por turnos »", "« ★ Ana »", "«   Beto »"], texto => Assert.Contains(texto, SesionAnfitrion.VolcadoAnterior(salida)));
        Assert.Contains("« Grupo: Sin grupo »", SesionAnfitrion.UltimoVolcado(salida));
    }

    [Fact(Timeout = 180_000)]
    public async Task P_muestra_la_privacidad_y_la_pista_vista_se_guarda()
    {
        using var sesion = new SesionAnfitrion();
        var salida = await sesion.CorrerSinErrores(Entrar("Nauta") + "volcar\npulsar Entendido\ntecla P\nesperar 5\nvolcar\n");
        Assert.Contains("« Pista »", SesionAnfitrion.VolcadoAnterior(salida));
        Assert.All(["« Privacidad »", "« Política de privacidad »"], texto => Assert.Contains(texto, SesionAnfitrion.UltimoVolcado(salida)));
        // Dismissing the hint with Entendido is what records "moverse" in pistas.cfg inside the
        // session folder.
        Assert.Contains("moverse", await File.ReadAllTextAsync(Path.Combine(sesion.Carpeta.FullName, "pistas.cfg")));
    }

    [Fact(Timeout = 180_000)]
    public async Task F6_abre_el_menu_sin_las_funciones_sin_licencia_y_salir_cierra_el_juego()
    {
        using var sesion = new SesionAnfitrion();
        var salida = await sesion.CorrerSinErrores(Entrar("Nauta") + """
            tecla F6
            esperar 5
            volcar
            pulsar Ajustes
            esperar 5
            volcar
            tecla Escape
            tecla F6
            pulsar "Salir del juego"
            volcar

            """);
        var pantalla = SesionAnfitrion.VolcadoAnterior(salida);
        // The check is limited to the game menu so that labels elsewhere on screen cannot satisfy
        // it. If the menu is missing, IndexOf gives −1 and the slice throws.
        var menu = pantalla[pantalla.IndexOf("Control(MenuJuego)")..];
        Assert.Contains(": Salir del juego", menu);
        Assert.All([": Gremio", ": Vivienda", ": Mercado"], texto => Assert.DoesNotContain(texto, menu));
        // Salir no deja llegar al último volcado: el de los ajustes es el último.
        Assert.Contains(": Pantalla completa", SesionAnfitrion.UltimoVolcado(salida));
    }
}

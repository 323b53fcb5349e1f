namespace MelviVia.Pruebas.Cliente;

/// <summary>
/// Los trabajos del mundo de punta a punta: el cliente en modo real por el anfitrión de stubs/Anfitrion, contra el
/// servidor suplente en proceso. Cada guion entra (registro, personaje, mundo) y sigue; se comprueba el volcado.
/// Ventana de 1152×648: el jugador empieza en (3,4) y la capitana está en (6,2), a (336,324) y (624,132) en pantalla.
/// </summary>
internal static class Mundo
{
    /// <summary>
    /// Registers, creates Ines and dismisses the first hint. Every world script below starts from
    /// that state.
    /// </summary>
    private const string Entrada = """
        esperar 60
        escribir Correo ines@example.com
        escribir Contraseña secreta123
        pulsar Crear cuenta
        escribir Contraseña secreta123
        escribir "Confirmar contraseña" secreta123
        pulsar Registrarse
        esperar 120
        clic 500 330
        esperar 30
        escribir Nombre Ines
        pulsar Crear
        esperar 500
        pulsar Entendido

        """;

    /// <summary>Corre el guion tras la entrada; devuelve lo volcado y los ficheros de user://.</summary>
    public static async Task<(string Pantalla, Func<string, string> Fichero)> Jugar(string guion)
    {
        using var sesion = new SesionAnfitrion();
        // Rows write their scripts on one line with " / " between commands, so no command may
        // itself contain " / ". The extra newline closes the last command.
        var pantalla = await sesion.CorrerSinErrores(Entrada + guion.Replace(" / ", "\n") + "\n");
        // Every file is read into memory while the session is still alive, before it is disposed
        // at the end of the method.
        var ficheros = sesion.Carpeta.GetFiles().ToDictionary(f => f.Name, f => File.ReadAllText(f.FullName));
        // A missing file reads as empty. Rows with no file pass "" for both name and text, and
        // Assert.Contains("", "") then always passes.
        return (pantalla, nombre => ficheros.GetValueOrDefault(nombre, ""));
    }
}

[Collection(SesionAnfitrion.Coleccion)]
public class MundoTrabajosPruebas
{
    /// <summary>
    /// Mochila cells are 41 px wide from x = 816: 816, 857, 898, 939. So 899 falls in the third
    /// cell and 940 in the fourth.
    /// </summary>
    [Theory(Timeout = 180_000)]
    // Bolsa: clic en el muñeco desequipa, clic en la lista equipa y elige la pieza, R pide reparar (no hace falta);
    // pulsar el título de la mochila guarda su disposición en user://hud.cfg.
    [InlineData("tecla I / esperar 30 / clic 1051 262 / esperar 30 / clic 52 248 / esperar 30 / tecla R / esperar 30 / clic 850 184 / esperar 10 / volcar",
        "hud.cfg", "mochila_x=", "« Espada corta ×1Puesto »", "« No se puede ahora. »")]
    // Equipo: Q y E quitan arma y armadura; con la bolsa abierta, 6 equipa la segunda pieza (el jubón).
    [InlineData("tecla I / esperar 30 / tecla Q / esperar 20 / tecla E / esperar 20 / tecla 6 / esperar 30 / tecla I / esperar 10 / pulsar Estado / esperar 30 / volcar",
        "", "", "Vida del equipo", "): +10", "): 0")]
    // Estado: nombre, nivel, vida y lo que suma el equipo de salida.
    [InlineData("pulsar Estado / esperar 30 / volcar", "", "", "): Ines", "): Nivel 1", "): 100 / 110", "): +6")]
    // Suelo: una poción y luego la bolsa de cuero se sueltan en la casilla (4,4), la segunda vez sobre la poción (3 piezas);
    // dos clics en ella las recogen (4).
    [InlineData("tecla I / esperar 20 / clic 899 213 derecho / esperar 10 / pulsar Soltar / esperar 10 / tecla I / esperar 10 / clic 432 324 / esperar 60 / tecla I / esperar 20 / clic 238 248 / esperar 10 / pulsar Soltar / esperar 10 / tecla I / esperar 10 / clic 432 324 / esperar 60 / volcar / clic 432 324 / esperar 60 / clic 432 324 / esperar 60 / volcar",
        "", "", "« Mochila/3 8 »", "« Mochila/4 8 »")]
    // Interacciones: menú contextual de la espada en la mochila → Soltar → casilla → confirmación; clic en la capitana.
    [InlineData("tecla I / esperar 20 / tecla Q / esperar 20 / clic 816 213 derecho / esperar 10 / pulsar Soltar / esperar 10 / tecla I / esperar 10 / clic 432 324 / esperar 30 / volcar / pulsar Lo comprendo / pulsar Confirmar / esperar 30 / clic 624 132 / esperar 120 / volcar",
        "", "", "Vas a soltar un objeto valioso.", "« Mochila/3 8 »", "): Capitana del puerto\\nSalud: Intacta\\nComerciar")]
    // Arrastres con la bolsa abierta (mochila: casillas de 41 px desde (816,213); el arma del muñeco en (1051,262)).
    // La espada quitada con Q vuelve a equiparse arrastrándola al muñeco: el estado suma su daño.
    [InlineData("tecla I / esperar 30 / tecla Q / esperar 30 / arrastrar 816 213 1051 262 / esperar 30 / tecla I / esperar 10 / pulsar Estado / esperar 30 / volcar",
        "", "", "): +6")]
    // La poción (tercera casilla) soltada en la primera toma su sitio: el menú de la primera casilla examina la poción.
    [InlineData("tecla I / esperar 30 / arrastrar 899 213 816 213 / esperar 30 / clic 816 213 derecho / esperar 10 / pulsar Examinar / esperar 30 / volcar",
        "", "", "): Poción menor\\nClase: Consumibles\\nPeso: 1\\nValor: 5")]
    // La bolsa de cuero (cuarta casilla) arrastrada a la casilla (4,4) queda allí: un clic en esa casilla la recoge.
    [InlineData("tecla I / esperar 30 / arrastrar 940 213 432 324 / esperar 30 / volcar / clic 432 324 / esperar 60 / volcar",
        "", "", "« Mochila/3 8 »", "« Mochila/4 8 »")]
    // Contenedores: se abre la bolsa de cuero y una poción pasa a ella.
    [InlineData("pulsar Abrir / esperar 30 / clic 300 330 / esperar 10 / pulsar Abrir contenido / esperar 30 / clic 300 305 / esperar 10 / pulsar Mover / esperar 30 / volcar",
        "", "", "): 1/8 Sin restricción", "Poción menor ×2", "Poción menor ×1")]
    // Tienda: la capitana vende un lingote (50 → 44) y compra la espada desequipada (44 → 64).
    [InlineData("tecla I / esperar 20 / tecla Q / esperar 20 / tecla I / esperar 10 / clic 624 132 / esperar 120 / pulsar Comerciar / esperar 30 / clic 400 299 / esperar 30 / volcar / pulsar Vender / esperar 30 / volcar",
        "", "", "« Comprado. »", "): 44 monedas", "« Vendido. »", "): 64 monedas")]
    // Fabricación: dos lingotes comprados, se aprende herrería y se fabrica una daga.
    [InlineData("clic 624 132 / esperar 120 / pulsar Comerciar / esperar 30 / clic 400 299 / esperar 30 / clic 400 299 / esperar 30 / pulsar Cerrar / esperar 10 / pulsar Fabricación / esperar 30 / pulsar Aprender / esperar 30 / pulsar Fabricar / esperar 30 / volcar",
        "", "", "): Nivel: 1 · Maestría: No", "\\nDaga de hierro × 1")]
    // Encargo: se acepta a la capitana, se anda a la mesa de piedra (5,4) y se usa, el lobo cae (botín), se entrega, y el
    // diario (J) y el mapa (M) lo muestran.
    [InlineData("clic 624 132 / esperar 120 / pulsar Tengo un encargo para ti. / esperar 30 / pulsar Cerrar / esperar 10 / clic 240 324 / esperar 120 / clic 528 324 / esperar 200 / volcar / clic 816 516 / esperar 240 / clic 672 420 / esperar 20 / tecla Space / esperar 120 / tecla Space / esperar 120 / tecla Space / esperar 120 / tecla Space / esperar 30 / volcar / clic 384 132 / esperar 240 / clic 384 36 / esperar 60 / pulsar Entrega tu encargo. / esperar 30 / volcar / pulsar Cerrar / esperar 10 / tecla J / esperar 30 / volcar / tecla M / esperar 30 / volcar",
        "", "", "« Ahuyenta al lobo gris de la »", "« 1/2 »", "« Botín recibido »", "« Piel de lobo ×1 »", "« Entrégalo a Capitana del »", "« Encargo entregado »", "): Terminados", "): El espadín perdido", ": *Mapa | Diario")]
    // Ajustes: pantalla completa se guarda en user://entrada.cfg; un permiso social llega al servidor.
    [InlineData("pulsar Ajustes / esperar 20 / clic 560 299 / esperar 20 / pulsar Social / esperar 20 / clic 600 465 / esperar 30 / volcar",
        "entrada.cfg", "pantalla_completa=true", "« Preferencias guardadas. »")]
    // Personalizar: la tercera muestra del pelo y Guardar piden PersonalizarApariencia, y la sala contesta AparienciaCambiada.
    [InlineData("pulsar Personalizar / esperar 30 / clic 523 222 / esperar 10 / pulsar Guardar / esperar 60 / volcar",
        "", "", ": Pelo\n", ": Guardado.\n", ": Restablecer\n", ": Guardar [desactivado]")]
    // Minimapa: con el diario abierto en su pestaña (J) y cerrado otra vez, un clic en el minimapa lo abre en la del mapa.
    [InlineData("tecla J / esperar 10 / tecla J / esperar 10 / clic 1040 100 / esperar 10 / volcar", "", "", ": *Mapa | Diario")]
    public async Task Trabajo_en_el_mundo(string guion, string fichero, string enFichero, params string[] enPantalla)
    {
        var (pantalla, leer) = await Mundo.Jugar(guion);
        Assert.All(enPantalla, texto => Assert.Contains(texto, pantalla));
        // Asserting on the file after the screen means an empty file argument still checks nothing
        // beyond the screen.
        Assert.Contains(enFichero, leer(fichero));
    }

    [Fact(Timeout = 180_000)]
    public async Task Gremio_vivienda_y_mercado_se_rechazan_con_el_perfil_mas_estrecho()
    {
        var (pantalla, _) = await Mundo.Jugar("pulsar Gremio / esperar 20 / pulsar Vivienda / esperar 20 / pulsar Mercado / esperar 20 / volcar");
        Assert.Contains("« Esa función no está disponible. »", pantalla);
        // The rejection message alone is not enough: none of the three panels may have been
        // created either.
        Assert.All(["PanelGremios", "PanelVivienda", "PanelMercado"], panel => Assert.DoesNotContain($"Control({panel})", pantalla));
    }
}

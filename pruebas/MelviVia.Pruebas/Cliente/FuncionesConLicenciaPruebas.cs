using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Cliente;

/// <summary>Gremios, vivienda y mercado tras la comprobación de licencia: el cliente por el anfitrión contra un servidor
/// suplente que la prueba arranca con un perfil que los trae. Las pestañas de los paneles se eligen con un clic en su
/// título (y = 150) y las filas de las listas miden 27 puntos.</summary>
[Collection(SesionAnfitrion.Coleccion)]
public class FuncionesConLicenciaPruebas
{
    /// <summary>El perfil más estrecho (solo Combatiente) con vivienda, gremios y mercado.</summary>
    private static readonly PerfilLanzamiento ConFunciones = PerfilLanzamiento.Parsear(null, "combatiente");

    /// <summary>
    /// Creates a guild named Marea from the world HUD.
    /// </summary>
    private const string CrearGremio = """
        pulsar AbrirGremio
        esperar 30
        escribir Nombre Marea
        pulsar "Crear gremio"
        esperar 30

        """;

    [Fact(Timeout = 180_000)]
    public async Task Un_gremio_creado_invita_a_otro_jugador_que_acepta_y_los_dos_ven_a_ambos_miembros()
    {
        using var sesion = new SesionAnfitrion(ConFunciones);
        // Beto abre el panel cuando Ana ya lo ha invitado, elige la invitación y la acepta.
        var beto = sesion.CorrerSinErrores(MundoJuegoPruebas.Entrar("Beto") + """
            esperar 480
            pulsar AbrirGremio
            esperar 30
            clic 300 320 # la invitación de Marea
            esperar 30
            pulsar Aceptar
            esperar 30
            clic 200 150 # Miembros
            esperar 5
            volcar

            """);
        // Ana crea el gremio y un rango que ofrecer, e invita a Beto, a la vista; luego vuelve a abrir el panel.
        var ana = await sesion.CorrerSinErrores(MundoJuegoPruebas.Entrar("Ana") + "esperar 120\n" + CrearGremio + """
            clic 290 150 # Rangos
            escribir Nombre Miembro
            pulsar "Crear rango"
            esperar 30
            clic 200 150 # Miembros
            esperar 5
            clic 300 545 # Beto, entre los jugadores a la vista
            pulsar Invitar
            esperar 600
            pulsar Cerrar
            esperar 5
            pulsar AbrirGremio
            esperar 30
            volcar

            """);
        // Both clients run at the same time, and Beto is awaited only here. His 480-frame wait
        // gives Ana time to create the guild and invite him.
        Assert.All([SesionAnfitrion.UltimoVolcado(ana), SesionAnfitrion.UltimoVolcado(await beto)],
            pantalla => Assert.All(["Ana · Líder · ", "Beto · Miembro · "], texto => Assert.Contains(texto, pantalla)));
    }

    [Fact(Timeout = 180_000)]
    public async Task Una_casa_adquirida_recibe_una_pocion_colocada_y_la_devuelve_al_recogerla()
    {
        using var sesion = new SesionAnfitrion(ConFunciones);
        // Lo colocado va de cama a la casilla (0,0), los valores que el panel trae de serie.
        var salida = await sesion.CorrerSinErrores(MundoJuegoPruebas.Entrar("Nauta") + """
            pulsar AbrirVivienda
            esperar 30
            escribir Plantilla casa_puerto
            escribir Puerta puerto_1
            pulsar "Adquirir vivienda"
            esperar 30
            clic 300 237 # la casa, en Mis viviendas
            esperar 30
            pulsar Entrar
            esperar 30
            clic 190 150 # Interior
            esperar 5
            clic 300 360 # las pociones de la bolsa
            pulsar Colocar
            esperar 30
            volcar
            clic 300 446 # la colocada
            pulsar Recoger
            esperar 30
            volcar

            """);
        // The bag starts with three potions: placing one leaves ×2, and picking it up restores ×3.
        Assert.All(["Colocar: Permitida.", "Poción menor · 1 (0,0) · alcoba · ", "Poción menor ×2 "],
            texto => Assert.Contains(texto, SesionAnfitrion.VolcadoAnterior(salida)));
        Assert.All(["Recoger: Permitida.", "No hay piezas colocadas.", "Poción menor ×3 "],
            texto => Assert.Contains(texto, SesionAnfitrion.UltimoVolcado(salida)));
    }

    /// <summary>Elige vender pociones en el mercado abierto: Venta en el tipo y Poción menor en el objeto.</summary>
    private const string VenderPociones = """
        pulsar AbrirMercado
        esperar 30
        clic 600 233 # el tipo
        esperar 5
        clic 600 291 # Venta
        esperar 5
        clic 600 270 # el objeto
        esperar 5
        clic 600 383 # Poción menor
        esperar 30

        """;

    [Fact(Timeout = 180_000)]
    public async Task Una_orden_de_venta_publicada_sale_en_el_libro_y_se_cancela()
    {
        using var sesion = new SesionAnfitrion(ConFunciones);
        var salida = await sesion.CorrerSinErrores(MundoJuegoPruebas.Entrar("Nauta") + VenderPociones + """
            pulsar Publicar
            esperar 30
            volcar
            clic 280 460 # Mis órdenes (bajo la fila de la pieza)
            esperar 5
            clic 300 490 # la orden
            esperar 5
            pulsar "Cancelar orden"
            esperar 30
            volcar

            """);
        // After publishing, the order lists a quantity of 1. After cancelling, the first number
        // drops to 0 and the state reads Cancelada.
        Assert.Contains("Poción menor · Venta · 1 · 1 · ", SesionAnfitrion.VolcadoAnterior(salida));
        Assert.All(["Poción menor · Venta · 0 · 1 · 1 · Cancelada · ", "« Orden cancelada. »"],
            texto => Assert.Contains(texto, SesionAnfitrion.UltimoVolcado(salida)));
    }

    [Fact(Timeout = 180_000)]
    public async Task Retirar_del_almacen_mas_de_lo_que_el_rango_puede_en_su_periodo_lo_rechaza_el_limite()
    {
        // All clicks use fixed coordinates based on the 27-point rows, so adding a row above a
        // target shifts every later click.
        using var sesion = new SesionAnfitrion(ConFunciones);
        // Dos pociones al almacén y un límite de una por hora al rango del líder: la primera retirada pasa, la segunda no
        // (el panel solo mira la cantidad pedida; lo ya retirado en el periodo lo lleva el servidor).
        var salida = await sesion.CorrerSinErrores(MundoJuegoPruebas.Entrar("Nauta") + CrearGremio + """
            clic 380 150 # Almacén
            esperar 5
            clic 300 304 # las pociones de la bolsa
            pulsar Depositar
            esperar 30
            clic 300 304
            pulsar Depositar
            esperar 30
            clic 290 150 # Rangos
            esperar 5
            clic 300 184 # Líder
            esperar 30
            escribir Objeto pocion_menor
            pulsar "Declarar límite"
            esperar 30
            clic 380 150 # Almacén
            esperar 5
            clic 300 476 # las pociones del almacén
            esperar 5
            pulsar Retirar
            esperar 30
            volcar
            clic 300 476
            esperar 5
            pulsar Retirar
            esperar 30
            volcar

            """);
        Assert.Contains("Retirar: Permitida.", SesionAnfitrion.VolcadoAnterior(salida));
        // One potion stays in the store after the single allowed withdrawal.
        Assert.All(["Retirar: Límite agotado.", "Poción menor ×1 ("], texto => Assert.Contains(texto, SesionAnfitrion.UltimoVolcado(salida)));
    }
}

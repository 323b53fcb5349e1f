using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;
using MelviVia.Servidor;

namespace MelviVia.Pruebas.Servidor;

public class ServidorSuplentePruebas
{
    /// <summary>
    /// El servidor suplente en un puerto libre. Otra conexión de las pruebas en paralelo puede tomar el puerto antes que
    /// el servidor: entonces se prueba otro.
    /// </summary>
    internal static ServidorJuego EnPuertoLibre(PerfilLanzamiento? perfil = null)
    {
        for (int intento = 1; ; intento++)
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            try { return ServidorJuego.Iniciar(puerto, perfil); }
            catch (HttpListenerException) when (intento < 5) { }
        }
    }

    [Fact(Timeout = 30_000)]
    public async Task Del_saludo_al_primer_paso_por_un_WebSocket_local()
    {
        using var servidor = EnPuertoLibre();
        var puerto = servidor.Puerto;
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{puerto}/juego"), CancellationToken.None);

        var recibidos = new List<TipoMensaje>();
        async Task<TramaDelServidor> Recibir()
        {
            var datos = await ReceptorMensajeWebSocket.RecibirAsync(socket);
            recibidos.Add((TipoMensaje)datos![0]);
            return DecodificadorMensajesServidor.Decodificar(datos, default);
        }
        Task Enviar(EscritorBinario mensaje) =>
            socket.SendAsync(mensaje.AArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
        async Task<TramaDelServidor> Pedir(EscritorBinario mensaje)
        {
            await Enviar(mensaje);
            return await Recibir();
        }
        EscritorBinario Credenciales(TipoMensaje tipo)
        {
            var m = new EscritorBinario(tipo);
            m.EscribirCadena("ana@puerto.es");
            m.EscribirCadena("marea1234");
            return m;
        }

        var bienvenida = Assert.IsType<TramaBienvenida>(await Pedir(MensajesAcceso.Hola(null, 77)));
        Assert.Equal((Protocolo.Actual.Mayor, Protocolo.Actual.Menor, IdentidadContenido.Cliente, 77L),
            (bienvenida.Mayor, bienvenida.Menor, bienvenida.Identidad, bienvenida.Reloj.EnvioClienteMs));
        Assert.False(bienvenida.Perfil!.Activa(FuncionJuego.Mercado));
        Assert.Equal([Vocacion.Combatiente], bienvenida.Perfil.Vocaciones);

        Assert.IsType<TramaBienvenida>(await Pedir(Credenciales(TipoMensaje.Registrar)));
        var sesion = Assert.IsType<TramaSesionIniciada>(
            await Pedir(Credenciales(TipoMensaje.Autenticar)));
        var lista = Assert.IsType<TramaListaPersonajes>(
            await Pedir(MensajesPersonajes.Crear(new("Ana", Vocacion.Combatiente, OrigenCultural.Puerto)))).Instantanea;
        Assert.Equal("Ana", Assert.Single(lista.Personajes, p => p.Id == lista.RecienCreadoId).Nombre);

        var entrada = Assert.IsType<TramaMundoEntrado>(await Pedir(MensajesPersonajes.Seleccionar(lista.RecienCreadoId)));
        Assert.Equal(sesion.CuentaId, entrada.Propia.Id);
        recibidos.Clear();
        await Enviar(MensajesAcceso.SolicitarReloj(long.MaxValue));
        while (await Recibir() is not TramaRelojServidor) { }
        Assert.Superset(new HashSet<TipoMensaje>
        {
            TipoMensaje.EstadoPropio, TipoMensaje.AtributosPropios, TipoMensaje.HabilidadesPropias, TipoMensaje.Inventario,
            TipoMensaje.EquipoPropio, TipoMensaje.EstadoTactico, TipoMensaje.EstadoMisiones, TipoMensaje.EstadoSocial,
            TipoMensaje.Bloqueados, TipoMensaje.EstadoGrupo,
        }, recibidos.ToHashSet());

        var paso = new EscritorBinario(TipoMensaje.Mover);
        paso.EscribirByte((byte)Direccion.Este);
        paso.EscribirInt64(1);
        var confirmado = Assert.IsType<TramaCorreccionPosicion>(await Pedir(paso));
        Assert.Equal((1L, entrada.Propia.Posicion.X + 1, entrada.Propia.Posicion.Y), (confirmado.Secuencia, confirmado.X, confirmado.Y));
    }

    [Fact(Timeout = 30_000)]
    public async Task El_cierre_del_cliente_tras_la_bienvenida_completa_el_saludo_de_cierre()
    {
        using var servidor = EnPuertoLibre();
        var puerto = servidor.Puerto;
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{puerto}/juego"), CancellationToken.None);
        await socket.SendAsync(MensajesAcceso.Hola(null, 1).AArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
        await ReceptorMensajeWebSocket.RecibirAsync(socket);

        using var plazo = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "esperando acceso", plazo.Token);
        Assert.Equal(WebSocketState.Closed, socket.State);
    }
}

// Suplente del servidor de juego de MelviVia, que no forma parte de este código y no se puede tener aquí.
// Escucha WebSocket en ws://127.0.0.1:PUERTO/juego (marcos binarios, un mensaje por marco), guarda todo en memoria
// y escribe y lee cada mensaje con los codecs de MelviVia.Reglas. Sin licencia: manda el perfil de lanzamiento más
// estrecho que admite el protocolo; solo la llamada propia de una prueba a Iniciar le da otro.
// Arranque: dotnet run --project stubs/Servidor -- [--puerto=8080]
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Channels;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Servidor;

public sealed class ServidorJuego : IDisposable
{
    private readonly HttpListener _escucha = new();
    private readonly Almacen _almacen = new();
    private readonly List<Conexion> _conexiones = [];

    /// <summary>Sin licencia: vivienda, gremios y mercado apagados y una sola vocación.</summary>
    public static readonly PerfilLanzamiento PerfilMasEstrecho = PerfilLanzamiento.Parsear("vivienda,gremios,mercado", "combatiente");

    public int Puerto { get; }
    /// <summary>El perfil que manda la bienvenida y con el que se rechazan las funciones que no trae.</summary>
    public PerfilLanzamiento Perfil { get; }

    private ServidorJuego(int puerto, PerfilLanzamiento perfil)
    {
        (Puerto, Perfil) = (puerto, perfil);
        _escucha.Prefixes.Add($"http://127.0.0.1:{puerto}/juego/");
        _escucha.Start();
        _ = AceptarAsync();
    }

    public static async Task Main(string[] args)
    {
        var puerto = args.Select(a => a.StartsWith("--puerto=") ? int.Parse(a["--puerto=".Length..]) : (int?)null)
            .LastOrDefault(p => p is not null) ?? 8080;
        using var servidor = Iniciar(puerto);
        Console.WriteLine($"servidor suplente en ws://127.0.0.1:{puerto}/juego (Ctrl+C para parar)");
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>Arranca en el puerto con el perfil dado; sin perfil, el más estrecho.</summary>
    public static ServidorJuego Iniciar(int puerto, PerfilLanzamiento? perfil = null) => new(puerto, perfil ?? PerfilMasEstrecho);

    public void Dispose() => _escucha.Close();

    /// <summary>Cierra el lado del servidor de cada conexión, como una caída de la red: las cuentas y sus sesiones siguen.</summary>
    public void CerrarConexiones()
    {
        lock (_almacen)
            foreach (var conexion in _conexiones) conexion.Cerrar((int)WebSocketCloseStatus.EndpointUnavailable, "");
    }

    /// <summary>Reloj monótono en milisegundos, el mismo para toda muestra y todo plazo.</summary>
    public static long AhoraMs => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

    internal IEnumerable<Conexion> EnMundo => _conexiones.Where(c => c.Personaje is not null);

    private async Task AceptarAsync()
    {
        while (_escucha.IsListening)
        {
            HttpListenerContext contexto;
            try { contexto = await _escucha.GetContextAsync(); }
            catch (Exception) when (!_escucha.IsListening) { return; }
            _ = AtenderAsync(contexto);
        }
    }

    private async Task AtenderAsync(HttpListenerContext contexto)
    {
        if (!contexto.Request.IsWebSocketRequest || contexto.Request.Url?.AbsolutePath.TrimEnd('/') != "/juego")
        {
            contexto.Response.StatusCode = 400;
            contexto.Response.Close();
            return;
        }
        var socket = (await contexto.AcceptWebSocketAsync(null)).WebSocket;
        var conexion = new Conexion(this, _almacen);
        lock (_almacen) _conexiones.Add(conexion);
        var escritura = EscribirAsync(socket, conexion.Salida.Reader);
        try
        {
            while (await ReceptorMensajeWebSocket.RecibirAsync(socket) is { } datos)
                lock (_almacen) conexion.Atender(datos);
        }
        catch (Exception ex) when (ex is ProtocoloMalFormadoException or InvalidDataException)
        {
            conexion.Cerrar(1002, Reglas.ClavesTraduccion.Red.Protocolo);
        }
        catch (WebSocketException) { }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"servidor suplente: {ex}");
            conexion.Cerrar((int)WebSocketCloseStatus.InternalServerError, Reglas.ClavesTraduccion.Red.OrdenNoCompletada);
        }
        finally
        {
            lock (_almacen) { conexion.Salir(); _conexiones.Remove(conexion); }
            conexion.Salida.Writer.TryComplete();
            await escritura;
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ContinueWith(_ => { });
            socket.Dispose();
        }
    }

    /// <summary>Vacía en orden la cola de salida de una conexión; un cierre la termina.</summary>
    private static async Task EscribirAsync(WebSocket socket, ChannelReader<Conexion.Marco> salida)
    {
        try
        {
            await foreach (var marco in salida.ReadAllAsync())
            {
                if (marco.Datos is { } datos)
                {
                    await socket.SendAsync(datos, WebSocketMessageType.Binary, true, CancellationToken.None);
                    continue;
                }
                await socket.CloseOutputAsync((WebSocketCloseStatus)marco.Codigo, marco.Razon, CancellationToken.None);
                return;
            }
        }
        catch (WebSocketException) { }
    }
}

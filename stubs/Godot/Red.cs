// Sustituto del motor Godot: WebSocketPeer sobre System.Net.WebSockets.ClientWebSocket. Como en el motor, el
// estado y los paquetes recibidos solo cambian al llamar a Poll().
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace Godot;

public partial class TlsOptions : RefCounted
{
}


public partial class WebSocketPeer : RefCounted
{
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cancelar;
    private Task? _conexion;
    private Task _envios = Task.CompletedTask;
    private readonly object _cerrojoEnvio = new();
    private readonly ConcurrentQueue<(byte[] datos, bool texto)> _llegados = new();
    private readonly Queue<(byte[] datos, bool texto)> _disponibles = new();
    private State _estado = State.Closed;
    private volatile bool _cerradoRemoto;
    private volatile bool _fallo;
    private bool _ultimoTexto;
    private int _codigoCierre = -1;
    private string _motivoCierre = "";
    private string _url = "";

    public WebSocketPeer() { }

    /// <summary>
    /// Here this only sets the size of each receive read (at least 1024 bytes), and a message of
    /// any length is still assembled. In Godot it bounds the memory held for inbound packets.
    /// </summary>
    public int InboundBufferSize { get; set; } = 65535;
    /// <summary>
    /// This stub never reads it, so neither queue has a cap, whereas in Godot it limits the packets
    /// allowed in the inbound and outbound queues.
    /// </summary>
    public int MaxQueuedPackets { get; set; } = 4096;
    public string[] SupportedProtocols { get; set; } = [];
    public string[] HandshakeHeaders { get; set; } = [];

    /// <summary>
    /// tlsClientOptions is ignored here, so wss connections use ClientWebSocket's default
    /// certificate checks. Godot uses it to set the trusted authorities or to skip common name
    /// verification.
    /// </summary>
    public Error ConnectToUrl(string url, TlsOptions? tlsClientOptions = null)
    {
        if (_estado != State.Closed) return Error.AlreadyInUse;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "ws" && uri.Scheme != "wss")) return Error.InvalidParameter;
        _url = url;
        _ws = new ClientWebSocket();
        foreach (var p in SupportedProtocols) _ws.Options.AddSubProtocol(p);
        foreach (var h in HandshakeHeaders) { int i = h.IndexOf(':'); if (i > 0) _ws.Options.SetRequestHeader(h[..i].Trim(), h[(i + 1)..].Trim()); }
        _cancelar = new CancellationTokenSource();
        _cerradoRemoto = false; _fallo = false; _codigoCierre = -1; _motivoCierre = "";
        _estado = State.Connecting;
        var ws = _ws; var ct = _cancelar.Token;
        _conexion = Task.Run(async () =>
        {
            try { await ws.ConnectAsync(uri, ct).ConfigureAwait(false); }
            catch (Exception) { _fallo = true; return; }
            _ = Task.Run(() => Recibir(ws, ct));
        });
        return Error.Ok;
    }

    private async Task Recibir(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[Math.Max(1024, InboundBufferSize)];
        var mensaje = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent)
            {
                var r = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    _codigoCierre = (int?)ws.CloseStatus ?? 1005;
                    _motivoCierre = ws.CloseStatusDescription ?? "";
                    if (ws.State == WebSocketState.CloseReceived)
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); } catch (Exception) { }
                    break;
                }
                mensaje.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                {
                    _llegados.Enqueue((mensaje.ToArray(), r.MessageType == WebSocketMessageType.Text));
                    mensaje.SetLength(0);
                }
            }
        }
        catch (Exception) { }
        _cerradoRemoto = true;
    }

    /// <summary>Actualiza el estado y pasa a disponibles los paquetes llegados.</summary>
    public void Poll()
    {
        if (_estado == State.Connecting)
        {
            if (_fallo) { _estado = State.Closed; _codigoCierre = -1; return; }
            if (_ws?.State == WebSocketState.Open) _estado = State.Open;
        }
        while (_llegados.TryDequeue(out var p)) _disponibles.Enqueue(p);
        if ((_estado == State.Open || _estado == State.Closing) && _cerradoRemoto && _llegados.IsEmpty) _estado = State.Closed;
    }

    public State GetReadyState() => _estado;
    public int GetAvailablePacketCount() => _disponibles.Count;
    public byte[] GetPacket()
    {
        if (_disponibles.Count == 0) return [];
        var (datos, texto) = _disponibles.Dequeue();
        _ultimoTexto = texto;
        return datos;
    }
    public int GetCloseCode() => _codigoCierre;
    public string GetCloseReason() => _motivoCierre;

    public Error Send(byte[] message, WriteMode writeMode = WriteMode.Binary) =>
        Enviar(message, writeMode == WriteMode.Text ? WebSocketMessageType.Text : WebSocketMessageType.Binary);

    private Error Enviar(byte[] datos, WebSocketMessageType tipo)
    {
        if (_estado != State.Open || _ws == null) return Error.Unavailable;
        var ws = _ws;
        lock (_cerrojoEnvio)
            _envios = _envios.ContinueWith(async _ =>
            {
                try { await ws.SendAsync(datos, tipo, true, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception) { _cerradoRemoto = true; }
            }, TaskScheduler.Default).Unwrap();
        return Error.Ok;
    }

    public void Close(int code = 1000, string reason = "")
    {
        if (_ws == null || _estado == State.Closed) return;
        if (_estado == State.Connecting) { _cancelar?.Cancel(); _estado = State.Closed; return; }
        _estado = State.Closing;
        var ws = _ws;
        lock (_cerrojoEnvio)
            _envios = _envios.ContinueWith(async _ =>
            {
                try { await ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception) { _cerradoRemoto = true; }
            }, TaskScheduler.Default).Unwrap();
        if (code == -1) { _cancelar?.Cancel(); _estado = State.Closed; }
    }
}

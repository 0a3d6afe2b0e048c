using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Melromex.Shared;

namespace Melromex.Controller;

/// <summary>What a relay dial gave: a link, or the relay's reason for refusing it.</summary>
public sealed record RelayDial(ControllerConnection? Link, string? Refusal);

/// <summary>
/// The controller's link to a host through the relay, a WebSocket. The dial sends one
/// <c>connect</c> — a host id with its password (<see cref="ConnectMessage"/>), with a join token
/// (<see cref="JoinTokenConnect"/>), or a session grant (<see cref="GrantConnect"/>) — and the relay
/// answers <c>connected</c> (with the host's LAN hint, when it has one) or <c>refused</c> with its
/// reason. A link that drops is dialled again with the same connect while
/// <see cref="OnReconnecting"/> says so; when that fails the session is lost.
/// </summary>
public sealed class ControllerConnection : IControllerLink, IDisposable
{
    /// <summary>The waits before each new dial after a drop.</summary>
    public static readonly TimeSpan[] ReconnectAfter = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10)];
    static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(15);

    private readonly Uri _relay;
    private readonly object _connect;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _life = new();
    private ClientWebSocket _ws;
    private bool _disposed;

    private ControllerConnection(Uri relay, object connect, ClientWebSocket ws, LanHint? lan)
    {
        _relay = relay;
        _connect = connect;
        _ws = ws;
        LanHint = lan;
    }

    public event Action<string>? OnText;
    public event Action<byte[]>? OnBinary;
    public event Action? OnSessionLost;
    public event Action? OnReconnecting;

    /// <summary>Where the host can be reached directly, from the relay's <c>connected</c>.</summary>
    public LanHint? LanHint { get; private set; }

    public bool? LastInputAvailable { get; private set; }

    /// <summary>The connect for a session the API granted.</summary>
    public static object GrantConnect(SessionGrant grant) =>
        new { type = "connect", sessionId = grant.SessionId, sessionToken = grant.SessionToken };

    /// <summary>Dials the relay; a failure to reach it comes back as the refusal's text.</summary>
    public static async Task<RelayDial> ConnectAsync(string relayUrl, object connect, CancellationToken ct = default)
    {
        var relay = new Uri(relayUrl);
        var (ws, lan, refusal, error) = await DialAsync(relay, connect, ct);
        return ws is null ? new RelayDial(null, refusal ?? error) : new RelayDial(new ControllerConnection(relay, connect, ws, lan), null);
    }

    /// <summary>A link, or the relay's refusal, or the error that kept the relay from answering.</summary>
    private static async Task<(ClientWebSocket? Ws, LanHint? Lan, string? Refusal, string? Error)> DialAsync(Uri relay, object connect, CancellationToken ct)
    {
        var ws = RelayKeepAlive.Configure(new ClientWebSocket());
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(DialTimeout);
            await ws.ConnectAsync(relay, cts.Token);
            await Send(ws, connect, cts.Token);
            while (await Receive(ws, cts.Token) is { } reply)
            {
                if (reply.Type != WebSocketMessageType.Text) continue;
                using var doc = JsonDocument.Parse(reply.Data);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (type == "connected")
                {
                    var lan = root.TryGetProperty("lan", out var l) && l.ValueKind == JsonValueKind.Object
                        ? l.Deserialize<LanHint>(Protocol.JsonOptions) : null;
                    return (ws, lan, null, null);
                }
                if (type == "refused")
                {
                    ws.Dispose();
                    return (null, null, root.TryGetProperty("reason", out var r) ? r.GetString() ?? "refused" : "refused", null);
                }
            }
            ws.Dispose();
            return (null, null, null, "the relay closed the link");
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            ws.Dispose();
            return (null, null, null, e.Message);
        }
    }

    public async Task SendJsonAsync(object message)
    {
        await _sendLock.WaitAsync();
        try { await Send(_ws, message, _life.Token); }
        finally { _sendLock.Release(); }
    }

    /// <summary>Pumps incoming messages until the link is lost for good or disposed.</summary>
    public async Task ReceiveLoopAsync()
    {
        while (true)
        {
            try
            {
                while (await Receive(_ws, _life.Token) is { } message)
                {
                    if (message.Type == WebSocketMessageType.Binary) { OnBinary?.Invoke(message.Data); continue; }
                    var text = Encoding.UTF8.GetString(message.Data);
                    if (HostStatusReader.TryRead(text, out var inputAvailable)) LastInputAvailable = inputAvailable;
                    OnText?.Invoke(text);
                }
            }
            catch { /* the socket died */ }
            if (_disposed || !await ReconnectAsync()) break;
        }
        if (!_disposed) OnSessionLost?.Invoke();
    }

    private async Task<bool> ReconnectAsync()
    {
        OnReconnecting?.Invoke();
        foreach (var wait in ReconnectAfter)
        {
            try { await Task.Delay(wait, _life.Token); }
            catch (OperationCanceledException) { return false; }
            var (ws, lan, refusal, error) = await DialAsync(_relay, _connect, _life.Token);
            if (ws is null)
            {
                ControllerLog.Append("relay-reconnect", refusal ?? error ?? "");
                // A refusal is the relay's answer, not a network blip: dialling again changes nothing.
                if (refusal is not null) return false;
                continue;
            }
            var old = _ws;
            _ws = ws;
            old.Dispose();
            LanHint = lan;
            // The fresh "connected" goes up like any message, so the layer above can start over.
            OnText?.Invoke(JsonSerializer.Serialize(new { type = "connected", lan }, Protocol.JsonOptions));
            return true;
        }
        return false;
    }

    private static Task Send(WebSocket ws, object message, CancellationToken ct) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Protocol.JsonOptions),
            WebSocketMessageType.Text, true, ct);

    /// <summary>One whole message, or null once the socket closes.</summary>
    private static async Task<(WebSocketMessageType Type, byte[] Data)?> Receive(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult got;
        do
        {
            got = await ws.ReceiveAsync(buffer, ct);
            if (got.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, got.Count);
        } while (!got.EndOfMessage);
        return (got.MessageType, message.ToArray());
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _life.Cancel();
        _ws.Dispose();
    }
}

// Stand-in, not the product's relay: takes the controller's connect on a WebSocket, refuses or
// answers "connected", then plays the remote host plainly (a blank placeholder frame, a host-status,
// and LAN tickets for an optional listener of the project's own LanHandshake on 127.0.0.1).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Melromex.Shared;
using Melromex.Shared.Lan;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Melromex.StandIn;

public static class RelayRoutes
{
    /// <summary>A blank 16x9 dark-grey JPEG: the placeholder for the remote screen.</summary>
    public static readonly byte[] BlankFrame = Convert.FromBase64String(
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAAJABABAREA/8QAFQABAQAAAAAAAAAAAAAAAAAAAAb/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/9oACAEBAAA/AJMB/9k=");

    public static readonly string HostStatusJson = JsonSerializer.Serialize(new HostStatus(true));

    public static void Map(WebApplication app, ApiState s, LanHostListener? lan)
    {
        app.Map("/relay", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            var first = await ReceiveText(ws, c.RequestAborted);
            if (first is null) return;
            var (hostId, reason) = Admit(s, first);
            if (hostId is null)
            {
                await SendText(ws, JsonSerializer.Serialize(new { type = "refused", reason }));
                await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
                return;
            }
            try
            {
                await SendText(ws, JsonSerializer.Serialize(new { type = "connected", hostId,
                    lan = lan is null ? null : new LanHint(lan.Port, ["127.0.0.1"]) }, Protocol.JsonOptions));
                await SendFrame(ws);
                await SendText(ws, HostStatusJson);
                while (await ReceiveText(ws, c.RequestAborted) is { } text)
                {
                    var type = TypeOf(text);
                    if (type == "frame-request") await SendFrame(ws);
                    else if (type == "lan-ticket-request")
                        await SendText(ws, lan is null
                            ? JsonSerializer.Serialize(new { type = "lan-ticket-refused" })
                            : lan.Issue());
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { lock (s.Gate) s.Busy.Remove(hostId); }
        });
    }

    /// <summary>Which host this connect reaches, or why it reaches none.</summary>
    static (string? HostId, string Reason) Admit(ApiState s, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        string? Str(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        if (Str("type") != "connect") return (null, "bad-request");
        lock (s.Gate)
        {
            string? hostId;
            if (Str("sessionToken") is { } grant)
            {
                if (!s.Grants.Remove(grant, out var g)) return (null, "session-token-invalid");
                hostId = g.HostId;
            }
            else
            {
                hostId = new string((Str("hostId") ?? "").Where(char.IsDigit).ToArray());
                if (!s.HostOnline(hostId)) return (null, "no-such-host");
                if (Str("joinToken") is { } join)
                {
                    if (!s.JoinTokens.TryGetValue(join, out var forHost) || forHost != hostId)
                        return (null, "join-token-invalid");
                    s.JoinTokens.Remove(join);
                }
                else if (s.HostPassword(hostId) is not { } password || password != Str("password"))
                    return (null, "wrong-password");
            }
            if (!s.HostOnline(hostId)) return (null, "no-such-host");
            if (!s.Busy.Add(hostId)) return (null, "already-in-session");
            return (hostId, "");
        }
    }

    static string? TypeOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    static Task SendText(WebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    static Task SendFrame(WebSocket ws) =>
        ws.SendAsync(BlankFrame, WebSocketMessageType.Binary, true, CancellationToken.None);

    /// <summary>The next text message; binary ones are skipped. Null once the socket closes.</summary>
    static async Task<string?> ReceiveText(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult got;
            do
            {
                got = await ws.ReceiveAsync(buffer, ct);
                if (got.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, got.Count);
            } while (!got.EndOfMessage);
            if (got.MessageType == WebSocketMessageType.Text) return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}

/// <summary>
/// A LAN listener of the project's own handshake on 127.0.0.1: each ticket the relay issues opens
/// one encrypted session, on which it plays the host as the relay does.
/// </summary>
public sealed class LanHostListener : IDisposable
{
    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<string, (byte[] Salt, byte[] Verifier)> _tickets = new();
    private readonly CancellationTokenSource _life = new();
    public int Port { get; }

    private LanHostListener(TcpListener listener)
    {
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static LanHostListener Start(int port)
    {
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        var host = new LanHostListener(l);
        _ = host.AcceptLoop();
        return host;
    }

    /// <summary>A fresh one-use ticket, as the relay's <c>lan-ticket</c> message.</summary>
    public string Issue()
    {
        var id = ApiState.NewSecret();
        var secret = ApiState.NewSecret();
        _tickets[id] = SrpAuth.CreateVerifier(secret);
        return JsonSerializer.Serialize(new { type = "lan-ticket", ticketId = id, secret,
            lan = new LanHint(Port, ["127.0.0.1"]) }, Protocol.JsonOptions);
    }

    private async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                var tcp = await _listener.AcceptTcpClientAsync(_life.Token);
                _ = Serve(tcp);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    private async Task Serve(TcpClient tcp)
    {
        using var _ = tcp;
        try
        {
            var won = await LanHandshake.TicketServerAsync<string>(tcp.GetStream(),
                id => _tickets.TryRemove(id, out var t) ? (t.Salt, t.Verifier, id) : null, _life.Token);
            if (won is not { Channel: var channel }) return;
            using var __ = channel;
            await channel.SendAsync(RelayRoutes.BlankFrame, true, _life.Token);
            await channel.SendAsync(Encoding.UTF8.GetBytes(RelayRoutes.HostStatusJson), false, _life.Token);
            while (await channel.ReceiveAsync(_life.Token) is { } frame)
            {
                if (!frame.Binary && Encoding.UTF8.GetString(frame.Payload).Contains("\"frame-request\""))
                    await channel.SendAsync(RelayRoutes.BlankFrame, true, _life.Token);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or System.Security.Cryptography.CryptographicException) { }
    }

    public void Dispose()
    {
        _life.Cancel();
        _listener.Stop();
    }
}

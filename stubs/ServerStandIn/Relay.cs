// Stand-in, not the product's relay: takes the controller's connect on a WebSocket, refuses or
// answers "connected", then plays the remote host plainly (HostPlay), and hands out LAN tickets for
// an optional listener of the project's own LanHandshake, bound and advertised as a host does.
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
                await SendText(ws, JsonSerializer.Serialize(new { type = "connected", hostId, lan = lan?.Hint },
                    Protocol.JsonOptions));
                var training = new TrainingState();
                var host = new HostPlay(training, text => SendText(ws, text), () => SendFrame(ws));
                await host.StartAsync();
                while (await ReceiveText(ws, c.RequestAborted) is { } text)
                {
                    if (await host.HandleAsync(text)) continue;
                    if (TypeOf(text) == "lan-ticket-request")
                        await SendText(ws, lan is null
                            ? JsonSerializer.Serialize(new { type = "lan-ticket-refused" })
                            : lan.Issue(training));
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
/// A LAN listener of the project's own handshake, bound as a host binds: on this machine's private
/// addresses and on 127.0.0.1, the same port on each. It takes either the tickets the relay issues
/// or one seeded host's password, and plays the host on each session it opens.
/// </summary>
public sealed class LanHostListener : IDisposable
{
    private readonly List<TcpListener> _listeners = [];
    private readonly ConcurrentDictionary<string, (byte[] Salt, byte[] Verifier, TrainingState Training)> _tickets = new();
    /// <summary>The password's salt and verifier; null for a ticket listener.</summary>
    private readonly (byte[] Salt, byte[] Verifier)? _password;
    private readonly CancellationTokenSource _life = new();
    public int Port { get; }
    /// <summary>The port and the addresses a host advertises: its advertisable ones, else 127.0.0.1.</summary>
    public LanHint Hint { get; }

    private LanHostListener(int port, IReadOnlyList<IPAddress>? addresses, (byte[], byte[])? password)
    {
        _password = password;
        var mine = addresses ?? LanEndpoint.BindableAddresses();
        var first = new TcpListener(IPAddress.Loopback, port);
        first.Start();
        _listeners.Add(first);
        Port = ((IPEndPoint)first.LocalEndpoint).Port;
        foreach (var address in mine.Where(a => !IPAddress.IsLoopback(a)))
        {
            var l = new TcpListener(address, Port);
            try { l.Start(); _listeners.Add(l); }
            catch (SocketException) { }
        }
        var advertised = mine.Where(LanEndpoint.IsAdvertisable).Select(a => a.ToString()).ToList();
        Hint = new LanHint(Port, advertised.Count > 0 ? advertised : ["127.0.0.1"]);
        foreach (var l in _listeners) _ = AcceptLoop(l);
    }

    /// <summary>A listener for the relay's tickets; <paramref name="addresses"/> null = this machine's.</summary>
    public static LanHostListener Start(int port, IReadOnlyList<IPAddress>? addresses = null) => new(port, addresses, null);

    /// <summary>A host on the LAN that takes its own password, as the Host ID tab dials it.</summary>
    public static LanHostListener ForPassword(int port, string password, IReadOnlyList<IPAddress>? addresses = null) =>
        new(port, addresses, SrpAuth.CreateVerifier(password));

    /// <summary>A fresh one-use ticket, as the relay's <c>lan-ticket</c> message; its LAN session goes on with the relay session's training.</summary>
    public string Issue(TrainingState training)
    {
        var id = ApiState.NewSecret();
        var secret = ApiState.NewSecret();
        var (salt, verifier) = SrpAuth.CreateVerifier(secret);
        _tickets[id] = (salt, verifier, training);
        return JsonSerializer.Serialize(new { type = "lan-ticket", ticketId = id, secret, lan = Hint }, Protocol.JsonOptions);
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync(_life.Token);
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
            SecureChannel? channel;
            TrainingState training = new();
            if (_password is { } p)
                channel = await LanHandshake.ServerAsync(tcp.GetStream(), p.Salt, p.Verifier, _life.Token);
            else if (await LanHandshake.TicketServerAsync<TrainingState>(tcp.GetStream(),
                         id => _tickets.TryRemove(id, out var t) ? (t.Salt, t.Verifier, t.Training) : null, _life.Token) is { } won)
                (channel, training) = won;
            else return;
            if (channel is null) return;
            using var __ = channel;
            var host = new HostPlay(training, text => channel.SendAsync(Encoding.UTF8.GetBytes(text), false, _life.Token),
                () => channel.SendAsync(RelayRoutes.BlankFrame, true, _life.Token));
            await host.StartAsync();
            while (await channel.ReceiveAsync(_life.Token) is { } frame)
                if (!frame.Binary) await host.HandleAsync(Encoding.UTF8.GetString(frame.Payload));
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or System.Security.Cryptography.CryptographicException) { }
    }

    public void Dispose()
    {
        _life.Cancel();
        foreach (var l in _listeners) l.Stop();
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Melromex.Shared;
using Melromex.Shared.Lan;

namespace Melromex.Controller;

/// <summary>
/// The controller's plain TCP link to a host on the same network. Carries the same input,
/// pointer and clipboard JSON the relay room used to carry, so the message layer above this
/// is unchanged; only the transport and its encryption differ.
///
/// After the handshake every message travels inside an encrypted frame.
/// </summary>
public sealed class LanConnection : IControllerLink, IDisposable
{
    readonly TcpClient _tcp;
    readonly SecureChannel _channel;

    LanConnection(TcpClient tcp, SecureChannel channel) { _tcp = tcp; _channel = channel; }

    public event Action<string>? OnText;
    public event Action<byte[]>? OnBinary;

    /// <summary>
    /// Latest answer to "will my input be applied" from the host, so the remote end can tell
    /// that its input was refused rather than applied late. Null until the host says, which
    /// is what a host that predates this knows how to say.
    /// </summary>
    public bool? LastInputAvailable { get; private set; }

    /// <summary>
    /// Fired once, from the receive loop, when the link is gone for good (either the peer
    /// closed it or the socket died). The controller uses it to notice the remote end has
    /// dropped the session; without it a closed session just sits there silent.
    /// </summary>
    public event Action? OnSessionLost;

    /// <summary>Part of the link contract; a LAN link never raises it.</summary>
    public event Action? OnReconnecting;

    /// <summary>
    /// Connects and completes the password handshake, or returns null on a refused password
    /// (connect and auth failures are deliberately indistinguishable; see
    /// <see cref="LanHandshake"/>). A short timeout keeps "wrong address" from hanging for
    /// the operating system's own much longer connect timeout.
    /// </summary>
    public static async Task<LanConnection?> ConnectAsync(
        IPAddress addr, int port, string password, TimeSpan timeout, CancellationToken ct = default)
    {
        // NoDelay turns off Nagle batching so small input frames are sent at once instead of
        // waiting to coalesce.
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The one timeout covers both the TCP connect and the handshake, so a host that
            // accepts but never answers still gives up.
            cts.CancelAfter(timeout);
            await tcp.ConnectAsync(addr, port, cts.Token);
            var channel = await LanHandshake.ClientAsync(tcp.GetStream(), password, cts.Token);
            // A refused handshake and an exception both end in a disposed socket and null, so the
            // caller cannot tell them apart.
            if (channel is null) { tcp.Dispose(); return null; }
            return new LanConnection(tcp, channel);
        }
        catch { tcp.Dispose(); return null; }
    }

    /// <summary>Connects and proves the ticket holder knows its secret (no password involved).</summary>
    public static async Task<LanConnection?> ConnectWithTicketAsync(
        IPAddress addr, int port, string ticketId, string secret, TimeSpan timeout, CancellationToken ct = default)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            await tcp.ConnectAsync(addr, port, cts.Token);
            var channel = await LanHandshake.TicketClientAsync(tcp.GetStream(), ticketId, secret, cts.Token);
            if (channel is null) { tcp.Dispose(); return null; }
            // Keep-alive is set only on ticket links; password links rely on the receive loop
            // alone to notice a dead peer.
            LanKeepAlive.Configure(tcp);
            return new LanConnection(tcp, channel);
        }
        catch { tcp.Dispose(); return null; }
    }

    public Task SendJsonAsync(object message) =>
        _channel.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Protocol.JsonOptions), false, default);

    public Task SendBinaryAsync(byte[] data) => _channel.SendAsync(data, true, default);

    /// <summary>Pumps incoming frames until the connection closes or cancels.</summary>
    public async Task ReceiveLoopAsync(CancellationToken ct = default)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await _channel.ReceiveAsync(ct);
                // A null frame is an orderly close by the peer; it leaves the loop the same way as
                // an error.
                if (frame is null) break; // peer closed

                if (frame.Value.Binary) OnBinary?.Invoke(frame.Value.Payload);
                else
                {
                    var raw = Encoding.UTF8.GetString(frame.Value.Payload);
                    // The status is recorded before OnText fires, so a handler reading
                    // LastInputAvailable sees the value from this frame.
                    if (HostStatusReader.TryRead(raw, out var inputAvailable))
                        LastInputAvailable = inputAvailable;
                    OnText?.Invoke(raw);
                }
            }
        }
        catch { /* connection ended */ }
        // Only reached once the link is gone: tell the owner, so it can hand the remote
        // end back to its chooser instead of leaving it on a frozen, idle screen.
        OnSessionLost?.Invoke();
    }

    public void Dispose()
    {
        // The channel is disposed before the socket it writes to.
        _channel.Dispose();
        _tcp.Dispose();
    }
}

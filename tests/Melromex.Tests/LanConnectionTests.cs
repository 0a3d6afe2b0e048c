using System.Net;
using System.Net.Sockets;
using System.Text;
using Melromex.Controller;
using Melromex.Shared;
using Melromex.Shared.Lan;

namespace Melromex.Tests;

/// <summary>The controller's direct link against the project's own LAN handshake on 127.0.0.1.</summary>
public class LanConnectionTests
{
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Accepts one connection and runs <paramref name="serve"/> on it.</summary>
    internal static (int Port, Task<SecureChannel?> Channel) Listen(Func<Stream, CancellationToken, Task<SecureChannel?>> serve)
    {
        // Port 0 lets the OS pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return (port, Task.Run(async () =>
        {
            using var cts = new CancellationTokenSource(Timeout);
            // The timeout keeps a test from hanging when the client never connects.
            var tcp = await listener.AcceptTcpClientAsync(cts.Token);
            // Only one connection is accepted.
            listener.Stop();
            // Any handshake failure gives null, so refusals are asserted as a null channel.
            try { return await serve(tcp.GetStream(), cts.Token); }
            catch { return null; }
        }));
    }

    static async Task CarriesFramesBothWays(LanConnection client, SecureChannel server)
    {
        var texts = new List<string>();
        var binary = new TaskCompletionSource<byte[]>();
        client.OnText += texts.Add;
        client.OnBinary += b => binary.TrySetResult(b);
        var lost = new TaskCompletionSource();
        client.OnSessionLost += () => lost.TrySetResult();
        _ = client.ReceiveLoopAsync();

        // This stays null until the first host-status arrives.
        Assert.Null(client.LastInputAvailable);
        await server.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"host-status\",\"inputAvailable\":false}"), false, default);
        await server.SendAsync(new byte[] { 1, 2, 3 }, true, default);
        // Frames arrive in send order, so once the binary frame is seen, the host-status text sent
        // before it has already been handled.
        Assert.Equal(new byte[] { 1, 2, 3 }, await binary.Task.WaitAsync(Timeout));
        Assert.False(client.LastInputAvailable);
        Assert.Contains("host-status", Assert.Single(texts));

        await client.SendJsonAsync(new FrameRequest());
        var text = await server.ReceiveAsync(default);
        Assert.False(text!.Value.Binary);
        Assert.Equal("{\"type\":\"frame-request\"}", Encoding.UTF8.GetString(text.Value.Payload));
        await client.SendBinaryAsync(new byte[] { 9 });
        var bin = await server.ReceiveAsync(default);
        Assert.True(bin!.Value.Binary);
        Assert.Equal(new byte[] { 9 }, bin.Value.Payload);

        // Closing the server side must raise OnSessionLost on the client.
        server.Dispose();
        await lost.Task.WaitAsync(Timeout);
    }

    [Fact]
    public async Task PasswordLinkCarriesTextAndBinaryAndFollowsHostStatus()
    {
        // The server keeps only the salt and verifier, never the password.
        var (salt, verifier) = SrpAuth.CreateVerifier("open sesame");
        var (port, channel) = Listen((s, ct) => LanHandshake.ServerAsync(s, salt, verifier, ct));
        using var client = await LanConnection.ConnectAsync(IPAddress.Loopback, port, "open sesame", Timeout);
        Assert.NotNull(client);
        await CarriesFramesBothWays(client!, (await channel)!);
    }

    [Fact]
    public async Task WrongPasswordGivesNull()
    {
        var (salt, verifier) = SrpAuth.CreateVerifier("open sesame");
        var (port, channel) = Listen((s, ct) => LanHandshake.ServerAsync(s, salt, verifier, ct));
        Assert.Null(await LanConnection.ConnectAsync(IPAddress.Loopback, port, "guess", Timeout));
        // A wrong password fails the server side too, so its channel is null.
        Assert.Null(await channel);
    }

    static (int Port, Task<SecureChannel?> Channel) TicketListener(string ticketId, string secret)
    {
        var (salt, verifier) = SrpAuth.CreateVerifier(secret);
        return Listen(async (s, ct) =>
        {
            var won = await LanHandshake.TicketServerAsync<string>(s,
                id => id == ticketId ? (salt, verifier, "info") : null, ct);
            return won?.Channel;
        });
    }

    [Fact]
    public async Task TicketLinkCarriesFrames()
    {
        var (port, channel) = TicketListener("t-1", "s3cret");
        using var client = await LanConnection.ConnectWithTicketAsync(IPAddress.Loopback, port, "t-1", "s3cret", Timeout);
        Assert.NotNull(client);
        await CarriesFramesBothWays(client!, (await channel)!);
    }

    [Fact]
    public async Task UnknownTicketIsRefused()
    {
        var (port, channel) = TicketListener("t-1", "s3cret");
        Assert.Null(await LanConnection.ConnectWithTicketAsync(IPAddress.Loopback, port, "t-2", "s3cret", Timeout));
        Assert.Null(await channel);
    }
}

using System.Net;
using Melromex.Controller;
using Melromex.Shared;
using Melromex.StandIn;

namespace Melromex.Tests;

/// <summary>ControllerConnection and LanPathLink against the relay stand-in.</summary>
public class RelayLinkTests
{
    static string Relay(StandIn.StandIn s) => s.HttpUrl.Replace("http:", "ws:") + "/relay";

    [Fact]
    public async Task ConnectsWithEachDialAndFollowsTheHost()
    {
        // The host id is dialled with spaces here. The refusal below uses the bare digits and
        // still reaches the same host, so both forms name one host.
        await using var server = await Servers.StartAsync(lanPort: 0);
        var dial = await ControllerConnection.ConnectAsync(Relay(server), new ConnectMessage("123 456 789", "kasir-host"));
        using var link = dial.Link!;
        Assert.Equal(server.LanPort, link.LanHint!.Port);
        var frame = new TaskCompletionSource<byte[]>();
        var status = new TaskCompletionSource();
        link.OnBinary += b => frame.TrySetResult(b);
        link.OnText += t => { if (t.Contains("host-status")) status.TrySetResult(); };
        // The handlers are attached before the loop starts, so the first frame cannot arrive with
        // no handler.
        _ = link.ReceiveLoopAsync();
        Assert.Equal(RelayRoutes.BlankFrame, await frame.Task.WaitAsync(LanConnectionTests.Timeout));
        await status.Task.WaitAsync(LanConnectionTests.Timeout);
        Assert.True(link.LastInputAvailable);

        // The same host while it is in a session, then the other two dials.
        Assert.Equal("already-in-session", (await ControllerConnection.ConnectAsync(Relay(server), new ConnectMessage("123456789", "kasir-host"))).Refusal);
        // The other two dials: a join token from a claimed request, and a grant from a session
        // request.
        var api = new SupportApiClient(server.HttpUrl);
        await api.LoginAsync(Servers.Rina, Servers.RinaPassword);
        var claim = await api.ClaimSessionRequestAsync(2);
        using var joined = (await ControllerConnection.ConnectAsync(Relay(server), new JoinTokenConnect("987654321", claim.JoinToken!))).Link;
        Assert.NotNull(joined);
        var grant = (await api.RequestSessionAsync(9))!;
        using var granted = (await ControllerConnection.ConnectAsync(grant.RelayUrl, ControllerConnection.GrantConnect(grant))).Link;
        Assert.NotNull(granted);
    }

    [Fact]
    public async Task RefusalsCarryTheRelaysReason()
    {
        await using var server = await Servers.StartAsync();
        // Returns only the relay's reason, so each refused dial reads as one string.
        async Task<string?> Refusal(object connect) => (await ControllerConnection.ConnectAsync(Relay(server), connect)).Refusal;
        Assert.Equal("wrong-password", await Refusal(new ConnectMessage("123456789", "guess")));
        Assert.Equal("no-such-host", await Refusal(new ConnectMessage("111222333", "x")));
        Assert.Equal("join-token-invalid", await Refusal(new JoinTokenConnect("987654321", "made-up")));
        Assert.Equal("session-token-invalid", await Refusal(ControllerConnection.GrantConnect(new SessionGrant(1, "made-up", 7, ""))));
        // After every failed dial, the right password still connects, so refusals do not shut the
        // host out.
        using var right = (await ControllerConnection.ConnectAsync(Relay(server), new ConnectMessage("123456789", "kasir-host"))).Link;
        Assert.NotNull(right);
    }

    [Fact]
    public async Task LanPathLinkMovesToTheLanAndFallsBackToTheRelay()
    {
        await using var server = await Servers.StartAsync(lanPort: 0);
        var relay = (await ControllerConnection.ConnectAsync(Relay(server), new ConnectMessage("123456789", "kasir-host"))).Link!;
        LanConnection? direct = null;
        // Dials the LAN path on loopback with the hinted port and the ticket id and secret. The
        // connection is kept so the test can kill it.
        using var link = new LanPathLink(relay, async (hint, id, secret, ct) =>
            direct = await LanConnection.ConnectWithTicketAsync(IPAddress.Loopback, hint.Port, id, secret, LanConnectionTests.Timeout, ct));
        var paths = new List<bool>();
        // The path events are raised on the link's own path; the test must not hold that thread.
        var onLan = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var backOnRelay = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        link.OnPathChanged += lan => { paths.Add(lan); (lan ? onLan : backOnRelay).TrySetResult(); };
        var frames = 0;
        // Frames may arrive on the receive path while the test thread reads the count.
        link.OnBinary += _ => Interlocked.Increment(ref frames);
        _ = relay.ReceiveLoopAsync();
        link.Start();

        await onLan.Task.WaitAsync(LanConnectionTests.Timeout);
        Assert.True(link.OnLan);
        await link.SendJsonAsync(new FrameRequest());
        // Passes only once the direct connection has seen input and at least three frames have
        // arrived.
        UpdatePrograms.WaitFor(() => direct!.LastInputAvailable == true && frames >= 3, 10);

        // The direct path dies; the link goes back to the relay, which keeps the frames coming.
        direct!.Dispose();
        await backOnRelay.Task.WaitAsync(LanConnectionTests.Timeout);
        Assert.False(link.OnLan);
        // Frames counted before the fallback are set aside, so only frames that came through the
        // relay can pass.
        var before = frames;
        UpdatePrograms.WaitFor(() => frames > before, 10);
        Assert.Equal(new[] { true, false }, paths);
    }
}

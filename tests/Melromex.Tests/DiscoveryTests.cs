using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using WpfAutoUpdater;

namespace Melromex.Tests;

/// <summary>
/// LAN patch-server discovery broadcasts to 255.255.255.255, so it runs only inside a private
/// network namespace made for the test (loopback up, a veth pair with an address and a default
/// route): the broadcast reaches the responder there and never leaves the machine.
/// </summary>
public class DiscoveryTests
{
    [DllImport("libc", SetLastError = true)] static extern int unshare(int flags);
    [DllImport("libc")] static extern int gettid();
    const int CloneNewNet = 0x40000000;

    /// <summary>Runs <paramref name="body"/> on a thread moved into a new network namespace.</summary>
    static T InPrivateNetwork<T>(Func<T> body)
    {
        T result = default!;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                Assert.Equal(0, unshare(CloneNewNet));
                var setup = Process.Start("nsenter", [$"--net=/proc/{Environment.ProcessId}/task/{gettid()}/ns/net", "sh", "-ec",
                    "ip link set lo up; ip link add veth0 type veth peer name veth1; ip addr add 10.77.0.1/24 dev veth0; " +
                    "ip link set veth0 up; ip link set veth1 up; ip route add default dev veth0"])!;
                setup.WaitForExit();
                Assert.Equal(0, setup.ExitCode);
                result = body();
            }
            catch (Exception e) { failure = e; }
        });
        thread.Start();
        thread.Join();
        if (failure is not null) throw failure;
        return result;
    }

    [Fact]
    public void FindsTheResponderOnceEvenWhenItAnswersTwice()
    {
        var found = InPrivateNetwork(() =>
        {
            using var responder = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            var port = ((IPEndPoint)responder.Client.LocalEndPoint!).Port;
            _ = Task.Run(async () =>
            {
                var probe = await responder.ReceiveAsync();
                if (Encoding.ASCII.GetString(probe.Buffer) != DevServerDiscoveryService.DefaultProbeMagic) return;
                var reply = Encoding.UTF8.GetBytes("""{"httpPort":7790,"hostname":"patch-box"}""");
                await responder.SendAsync(reply, probe.RemoteEndPoint);
                await responder.SendAsync(reply, probe.RemoteEndPoint);
            });
            return DevServerDiscoveryService.DiscoverAsync(TimeSpan.FromSeconds(2), udpPort: port).GetAwaiter().GetResult();
        });
        var server = Assert.Single(found);
        Assert.Equal(new DevServerInfo("10.77.0.1", 7790, "patch-box"), server);
        Assert.Equal("http://10.77.0.1:7790", server.BaseUrl);
    }
}

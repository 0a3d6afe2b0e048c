/*
 * Finds developer machines on the local IPv4 network by sending one UDP broadcast probe and
 * collecting JSON replies. DiscoverAsync sends the probe from an ephemeral socket, then listens on
 * that same socket until the timeout or the caller's token cancels. Each reply becomes a
 * DevServerInfo whose BaseUrl points at the replying address and its announced HTTP port.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace WpfAutoUpdater;

public record DevServerInfo(string Ip, int HttpPort, string Hostname)
{
    public string BaseUrl => $"http://{Ip}:{HttpPort}";
}

public static class DevServerDiscoveryService
{
    public const string DefaultProbeMagic = "LAN_PATCH_PROBE";
    public const int DefaultUdpPort = 7789;

    /// <summary>
    /// Broadcast a probe on the LAN and collect every responding developer machine until
    /// <paramref name="timeout"/> elapses. Best-effort: returns whatever replied (empty if
    /// nothing did).
    /// </summary>
    public static async Task<List<DevServerInfo>> DiscoverAsync(
        TimeSpan timeout,
        string probeMagic = DefaultProbeMagic,
        int udpPort = DefaultUdpPort,
        CancellationToken ct = default)
    {
        var results = new List<DevServerInfo>();
        var seenIps = new HashSet<string>();

        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        // Port 0 lets the OS pick a free local port; replies addressed to the probe's source port
        // arrive on this same socket.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

        var probeBytes = Encoding.ASCII.GetBytes(probeMagic);
        try
        {
            await udp.SendAsync(probeBytes, probeBytes.Length, new IPEndPoint(IPAddress.Broadcast, udpPort));
        }
        catch (Exception)
        {
            // No usable network (offline, no broadcast route) — nothing to discover, that's fine.
            return results;
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        while (!cts.IsCancellationRequested)
        {
            try
            {
                var receive = udp.ReceiveAsync(cts.Token).AsTask();
                // The delay never finishes on its own; it only completes when the linked token
                // cancels, so it acts as the deadline signal.
                var winner = await Task.WhenAny(receive, Task.Delay(Timeout.InfiniteTimeSpan, cts.Token));
                if (winner != receive) break; // timed out
                var result = await receive;

                var json = JObject.Parse(Encoding.UTF8.GetString(result.Buffer));
                // A reply without httpPort is assumed to serve on 7788.
                var httpPort = json["httpPort"]?.Value<int>() ?? 7788;
                var hostname = json["hostname"]?.Value<string>() ?? "";
                var ip = result.RemoteEndPoint.Address.ToString();

                // Deduplicates by address and port, so a machine answering twice is listed once,
                // but two ports on one machine give two entries.
                var key = $"{ip}:{httpPort}";
                if (seenIps.Add(key))
                    results.Add(new DevServerInfo(ip, httpPort, hostname));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // Malformed reply or socket error — keep listening until the deadline.
            }
        }

        return results;
    }
}

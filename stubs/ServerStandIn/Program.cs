// Stand-in, not the product's server: one small program that plays the Melromex API, the relay and
// the update server on 127.0.0.1 so the suite can run against something real. See README.md.
using Melromex.StandIn;

var options = StandInOptions.Parse(args);
await using var standIn = await StandIn.StartAsync(options);
Console.WriteLine($"stand-in ready: http={standIn.HttpUrl} https={standIn.HttpsUrl} " +
                  $"lan={standIn.LanPort?.ToString() ?? "off"} lan-host={standIn.LanHostPort?.ToString() ?? "off"} " +
                  $"cert={standIn.CertPath}");
await standIn.App.WaitForShutdownAsync();

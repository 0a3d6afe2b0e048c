using Melromex.StandIn;

namespace Melromex.Tests;

/// <summary>Starts the server stand-in on 127.0.0.1 with the shipped seed, on free ports.</summary>
static class Servers
{
    public static Task<StandIn.StandIn> StartAsync(int? lanPort = null, string? packages = null) =>
        StandIn.StandIn.StartAsync(new StandInOptions
        {
            // The LAN listeners bind 127.0.0.1 alone: tests serve on no other address.
            Port = 0, HttpsPort = 0, LanPort = lanPort, LanAddresses = [],
            PackagesDir = packages ?? Directory.CreateTempSubdirectory("packages-").FullName,
            CertPath = Path.Combine(Directory.CreateTempSubdirectory("cert-").FullName, "standin.pem"),
        });

    public const string Rina = "rina@melromex.test", RinaPassword = "rina-pass-1";
    public const string Budi = "budi@melromex.test", BudiPassword = "budi-pass-1";
}

// Stand-in, not the product's server: starts the API, relay and update-server stand-ins on one
// Kestrel server bound to 127.0.0.1 (http, plus https with a certificate made at start).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Melromex.Shared.Lan;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Melromex.StandIn;

/// <summary>Where the stand-in listens and what it starts with.</summary>
public sealed record StandInOptions
{
    public int Port { get; init; } = 5080;
    public int HttpsPort { get; init; } = 5443;
    /// <summary>Seed file (staff, clients, devices, hosts, requests, enrol tokens); null = empty.</summary>
    public string? SeedPath { get; init; } = Path.Combine(AppContext.BaseDirectory, "seed.json");
    /// <summary>Folder of update packages, named <c>product-version.zip</c>.</summary>
    public string PackagesDir { get; init; } = "packages";
    /// <summary>Where the https certificate is written as PEM.</summary>
    public string CertPath { get; init; } = Path.Combine(Path.GetTempPath(), "melromex-standin-cert.pem");
    /// <summary>Port of a LAN ticket listener (0 = any free one); null = no listener.</summary>
    public int? LanPort { get; init; }
    /// <summary>A seeded host that also answers on the LAN with its password; null = none.</summary>
    public string? LanHostId { get; init; }
    /// <summary>Port of that host on the LAN.</summary>
    public int LanHostPort { get; init; } = LanEndpoint.DefaultPort;
    /// <summary>
    /// Addresses the LAN listeners bind besides 127.0.0.1 and advertise where they may; null = this
    /// machine's private ones, as a host binds.
    /// </summary>
    public IReadOnlyList<IPAddress>? LanAddresses { get; init; }

    public static StandInOptions Parse(string[] args)
    {
        var o = new StandInOptions();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            var v = args[i + 1];
            o = args[i] switch
            {
                "--port" => o with { Port = int.Parse(v) },
                "--https-port" => o with { HttpsPort = int.Parse(v) },
                "--seed" => o with { SeedPath = v },
                "--packages" => o with { PackagesDir = v },
                "--cert-out" => o with { CertPath = v },
                "--lan-port" => o with { LanPort = int.Parse(v) },
                "--lan-host" => o with { LanHostId = v },
                "--lan-host-port" => o with { LanHostPort = int.Parse(v) },
                _ => throw new ArgumentException("unknown option " + args[i]),
            };
        }
        return o;
    }
}

public sealed class StandIn : IAsyncDisposable
{
    public required WebApplication App { get; init; }
    public required ApiState State { get; init; }
    public required string HttpUrl { get; init; }
    public required string HttpsUrl { get; init; }
    public required string CertPath { get; init; }
    public int? LanPort { get; init; }
    public int? LanHostPort { get; init; }
    private LanHostListener? _lan, _lanHost;

    public static async Task<StandIn> StartAsync(StandInOptions o)
    {
        var state = ApiState.Load(o.SeedPath);
        var cert = MakeCertificate(o.CertPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, o.Port);
            k.Listen(IPAddress.Loopback, o.HttpsPort, l => l.UseHttps(cert));
        });
        var app = builder.Build();
        app.UseWebSockets();

        LanHostListener? lan = o.LanPort is { } lanPort ? LanHostListener.Start(lanPort, o.LanAddresses) : null;
        LanHostListener? lanHost = o.LanHostId is { } hostId
            ? LanHostListener.ForPassword(o.LanHostPort, state.HostPassword(hostId)
                ?? throw new ArgumentException("no seeded host " + hostId), o.LanAddresses)
            : null;
        ApiRoutes.Map(app, state);
        RelayRoutes.Map(app, state, lan);
        UpdateRoutes.Map(app, o.PackagesDir);
        await app.StartAsync();

        var urls = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        return new StandIn
        {
            App = app, State = state, CertPath = o.CertPath, LanPort = lan?.Port, _lan = lan,
            LanHostPort = lanHost?.Port, _lanHost = lanHost,
            HttpUrl = urls.First(u => u.StartsWith("http:")),
            HttpsUrl = urls.First(u => u.StartsWith("https:")),
        };
    }

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost, written out as PEM.</summary>
    static X509Certificate2 MakeCertificate(string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=Melromex stand-in", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pemPath))!);
        File.WriteAllText(pemPath, cert.ExportCertificatePem() + "\n");
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync()
    {
        _lan?.Dispose();
        _lanHost?.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

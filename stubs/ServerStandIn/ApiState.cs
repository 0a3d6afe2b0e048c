// Stand-in, not the product's server: the API's whole state, in memory, loaded from the seed file.
using System.Security.Cryptography;
using System.Text.Json;

namespace Melromex.StandIn;

public sealed class Staff
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Name { get; set; }
    public string Role { get; set; } = "operator";
    public byte[]? Avatar { get; set; }
    public int AvatarVersion { get; set; }
    /// <summary>The account's saved hosts: id → (name, sealed secret).</summary>
    public Dictionary<string, (string Name, string? Secret)> Hosts { get; } = new();
}

public sealed record Client(long Id, string Name, string SubscriptionStatus);

public sealed class Device
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public long ClientId { get; set; }
    public bool Online { get; set; }
    public string? Os { get; set; }
    public int? LastSeenMinutesAgo { get; set; }
    public long? LastSeenAt { get; set; }
    public string? Owner { get; set; }
    public string? HostId { get; set; }
    public string? Secret { get; set; }
}

public sealed record HostSeed(string HostId, string Password);

public sealed class SessionRequest
{
    public long Id { get; set; }
    public string Kind { get; set; } = "help";
    public string Status { get; set; } = "open";
    public string? Note { get; set; }
    public string? Machine { get; set; }
    public long? DeviceId { get; set; }
    public string? HostId { get; set; }
    public long? ClientId { get; set; }
    public int AgeMinutes { get; set; }
    public DateTimeOffset Created { get; set; }
    public Staff? ClaimedBy { get; set; }
}

public sealed record EnrollToken(string Token, long ClientId);

/// <summary>Everything the API and the relay know. One lock guards it all.</summary>
public sealed class ApiState
{
    public object Gate { get; } = new();
    public List<Staff> Staff { get; set; } = [];
    public List<Client> Clients { get; set; } = [];
    public List<Device> Devices { get; set; } = [];
    public List<HostSeed> Hosts { get; set; } = [];
    public List<SessionRequest> Requests { get; set; } = [];
    public List<EnrollToken> EnrollTokens { get; set; } = [];

    /// <summary>Bearer token → who signed in with it.</summary>
    public Dictionary<string, Staff> Tokens { get; } = new();
    /// <summary>Join tokens from claims, one use each: token → host id.</summary>
    public Dictionary<string, string> JoinTokens { get; } = new();
    /// <summary>Session grants: token → (session id, host id).</summary>
    public Dictionary<string, (long SessionId, string HostId)> Grants { get; } = new();
    /// <summary>Hosts that are in a session on the relay right now.</summary>
    public HashSet<string> Busy { get; } = new();
    private long _nextSession = 1;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ApiState Load(string? seedPath)
    {
        var s = seedPath is null ? new ApiState() : JsonSerializer.Deserialize<ApiState>(File.ReadAllText(seedPath), Json)!;
        var now = DateTimeOffset.UtcNow;
        for (int i = 0; i < s.Staff.Count; i++) s.Staff[i].Id = i + 1;
        foreach (var d in s.Devices)
            d.LastSeenAt ??= d.LastSeenMinutesAgo is { } ago ? now.AddMinutes(-ago).ToUnixTimeMilliseconds() : null;
        foreach (var r in s.Requests) r.Created = now.AddMinutes(-r.AgeMinutes);
        return s;
    }

    public static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public long NextSessionId() => _nextSession++;

    /// <summary>The host a relay dial reaches when it names a device's grant.</summary>
    public string? HostPassword(string hostId) => Hosts.FirstOrDefault(h => h.HostId == hostId)?.Password;

    /// <summary>A host is on the relay when it is seeded as a host or is an online device.</summary>
    public bool HostOnline(string hostId) =>
        Hosts.Any(h => h.HostId == hostId) || Devices.Any(d => d.HostId == hostId && d.Online);
}

using System.Net.Http.Json;
using System.Text.Json;

namespace Melromex.Shared;

/// <summary>
/// One entry in the operator's session-request inbox. <c>Kind</c> is "help" (a
/// server is asking to be helped) or "join" (an observer wants to watch a
/// specific server); a help request carries the advertiser's machine ID instead
/// of a numeric device id. <c>Enrolled</c> is whether the request came from an
/// enrolled advertiser rather than an anonymous one. <c>ClaimedBy</c> lets the
/// operator's client tell its own claims apart from another operator's.
/// Constructed via <see cref="FromJson"/>.
/// </summary>
public partial record SessionRequestInfo(long Id, string Kind, string Status, string Note,
    string Machine, long? DeviceId, string? HostId, string? DeviceName, bool DeviceOnline,
    string? ClientName, string? ClaimedBy, int AgeMinutes)
{
    /// <summary>Decode one inbox entry. Returns null on a malformed entry.</summary>
    public static SessionRequestInfo? FromJson(JsonElement e)
    {
        // TryGetProperty, not GetProperty: GetProperty throws
        // KeyNotFoundException on a missing key.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("id", out var idElem)
            || idElem.ValueKind != JsonValueKind.Number || !idElem.TryGetInt64(out long id)) return null;
        // An absent or non-object device yields a default element, and Str then returns null for
        // its name.
        var device = Nested(e, "device");
        // A numeric host_id is kept as its decimal text, so 42 becomes "42".
        string? hostId = Str(e, "host_id")
            ?? (Int(e, "host_id") is long hl ? hl.ToString() : null);
        // Missing kind, status and age default to "help", "open" and 0. Online is true only for a
        // JSON true literal, so "true" or 1 reads as offline.
        return new SessionRequestInfo(
            id,
            Str(e, "kind") ?? "help",
            Str(e, "status") ?? "open",
            Str(e, "note"),
            Str(e, "machine"),
            Int(e, "device_id"),
            hostId,
            Str(device, "name"),
            device.ValueKind == JsonValueKind.Object
                && device.TryGetProperty("online", out var onl)
                && onl.ValueKind == JsonValueKind.True,
            Str(Nested(e, "client"), "name"),
            Str(Nested(e, "claimed_by"), "name"),
            (int)(Int(e, "age_minutes") ?? 0));
    }

    // Hardened shape: missing/null/wrong-typed stay null.
    internal static string? Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// The caller must pass an object: unlike Str, TryGetProperty throws on other kinds. Fractional
    /// or out-of-range numbers such as 3.5 read as null.
    /// </summary>
    internal static long? Int(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt64(out long n) ? n : null;

    /// <summary>
    /// Same precondition as Int. The default result is safe to pass to Str but not to Int or
    /// Nested.
    /// </summary>
    internal static JsonElement Nested(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? v : default;
}

/// <summary>Result of an operator claiming an inbox request: the join token
/// for the request. Carries the request so the caller knows whose token it is
/// (kind/who/which server); <c>ClaimedBy</c> echoes which operator performed
/// the claim. <c>Ok</c> is whether the claim came back with a request and no
/// error.</summary>
public record SessionRequestClaim(SessionRequestInfo? Request, string? JoinToken, string? Error,
    string? ClaimedBy = null)
{
    /// <summary>
    /// JoinToken is not checked, so a claim with a request but no token still counts as Ok.
    /// </summary>
    public bool Ok => Request != null && Error == null;
}

/// <summary>Result of connecting a client to a device: the grant the client
/// opens the session on.</summary>
public record SessionGrant(long SessionId, string SessionToken, long DeviceId, string RelayUrl);

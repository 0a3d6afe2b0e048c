/*
 * Records that are serialized as JSON control messages, each with a fixed type string alongside
 * its own fields. The message records carry a computed Type property, and LanHint is nested inside
 * LanAdvertise. Protocol holds the shared serializer settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melromex.Shared;

/// <summary>
/// With the default null Ip, the ip key is dropped on write, so new LanPathReport("c1", false)
/// produces controllerId, active and type only.
/// </summary>
public record LanPathReport(
    [property: JsonPropertyName("controllerId")] string ControllerId,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("ip"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Ip = null)
{
    /// <summary>
    /// Type has no setter, so it is written on serialization but not bound when reading back into
    /// this record.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "lan-path";
}

public record LanAdvertise([property: JsonPropertyName("lan")] LanHint Lan)
{
    [JsonPropertyName("type")] public string Type => "lan-advertise";
}

public record ConnectMessage(
    [property: JsonPropertyName("hostId")] string HostId,
    [property: JsonPropertyName("password")] string Password)
{
    [JsonPropertyName("type")] public string Type => "connect";
}

/// <summary>
/// It shares the type value "connect" with ConnectMessage, so only the joinToken versus password
/// field tells the two apart.
/// </summary>
public record JoinTokenConnect(
    [property: JsonPropertyName("hostId")] string HostId,
    [property: JsonPropertyName("joinToken")] string JoinToken)
{
    [JsonPropertyName("type")] public string Type => "connect";
}

public record ResolutionMessage(
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height)
{
    [JsonPropertyName("type")] public string Type => "resolution";
}

public record InputMessage(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("button")] string Button)
{
    [JsonPropertyName("type")] public string Type => "input";
}

public record KeyInput(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("modifiers")] string[] Modifiers)
{
    [JsonPropertyName("type")] public string Type => "key-input";
}

public record InputBlockRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("blocked")] bool Blocked)
{
    [JsonPropertyName("type")] public string Type => "input-block-request";
}

/// <summary>
/// How a peer on the LAN can be reached directly: the port it listens on and the addresses it
/// offers. Sent as the <c>lan</c> object of a registration, an advertisement or a ticket.
/// </summary>
public record LanHint(
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("addrs")] IReadOnlyList<string> Addrs);

/// <summary>The serializer settings every JSON control message is written with.</summary>
public static class Protocol
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching when reading, while the
    /// explicit JsonPropertyName attributes fix each key as written.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}

using System.Text.Json.Serialization;

namespace Melromex.Shared;

/// <summary>
/// Reports whether the agent managed to block local input for the current remote session.
/// Id names the session, Blocked is the outcome and Error describes the failing step, if any.
/// </summary>
public record InputBlockResult(
    [property: JsonPropertyName("id")]      string  Id,
    [property: JsonPropertyName("blocked")] bool    Blocked,
    [property: JsonPropertyName("error")]   string? Error)
{
    /// <summary>
    /// Type has no setter, so it is written on serialization but any "type" read back is not
    /// stored; every instance always reports its own fixed tag.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "input-block-result";
}

/// <summary>
/// Tells the connected controller whether input control is available on this device.
/// </summary>
public record HostStatus(
    [property: JsonPropertyName("inputAvailable")] bool InputAvailable)
{
    [JsonPropertyName("type")] public string Type => "host-status";
}

/// <summary>
/// In-band stream control. On switches the requested mode on or off; the optional fields
/// override frame rate, quality, maximum width and H.264 encoding.
/// </summary>
public record StreamControl(
    [property: JsonPropertyName("on")]      bool  On,
    [property: JsonPropertyName("fps")]     int?  Fps     = null,
    [property: JsonPropertyName("quality")] long? Quality = null,
    [property: JsonPropertyName("maxWidth")] int? MaxWidth = null,
    [property: JsonPropertyName("h264")]    bool? H264    = null)
{
    /// <summary>
    /// With default serializer options, StreamControl(true) still writes fps, quality, maxWidth and
    /// h264, each as null.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "stream-control";
}

/// <summary>
/// Capture preferences for a stream: whether tile mode is used, and an optional width cap.
/// </summary>
public record StreamPrefs(
    [property: JsonPropertyName("tiles")]    bool   Tiles,
    [property: JsonPropertyName("maxWidth")] int?   MaxWidth = null)
{
    [JsonPropertyName("type")] public string Type => "stream-prefs";
}

/// <summary>
/// Switches an already-open stream between tile mode and whole-frame mode.
/// </summary>
public record StreamMode(
    [property: JsonPropertyName("tiles")] bool Tiles)
{
    [JsonPropertyName("type")] public string Type => "stream-mode";
}

/// <summary>
/// The controller's acknowledgement of one received frame, identified by its sequence number.
/// Lost optionally reports that frames were lost.
/// </summary>
public record FrameAck(
    [property: JsonPropertyName("seq")]  uint    Seq,
    [property: JsonPropertyName("lost")] bool?   Lost = null)
{
    /// <summary>
    /// Seq is unsigned, so a negative "seq" in incoming JSON fails deserialization instead of
    /// wrapping.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "frame-ack";
}

/// <summary>
/// Controller-side request for a fresh keyframe.
/// </summary>
public record FrameRequest
{
    /// <summary>
    /// With no other members, this always serializes as just the tag: {"type":"frame-request"}.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "frame-request";
}

/// <summary>
/// Carries the hash of a new device password.
/// </summary>
public record UpdatePassword(
    [property: JsonPropertyName("passwordHash")] string PasswordHash)
{
    [JsonPropertyName("type")] public string Type => "update-password";
}

/// <summary>
/// Registers a device with its id and secret, optionally with a LAN hint.
/// </summary>
public record DeviceRegister(
    [property: JsonPropertyName("deviceId")]     long DeviceId,
    [property: JsonPropertyName("deviceSecret")] string DeviceSecret,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("lan")] LanHint? Lan = null)
{
    /// <summary>
    /// Unlike the other optional fields here, Lan is left out entirely when null, whatever the
    /// serializer's null-handling settings are.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "device-register";
}

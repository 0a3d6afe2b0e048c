using System.Text.Json;
using System.Text.Json.Serialization;
using Melromex.Shared;

namespace Melromex.Controller.Training;

/// <summary>One <c>training.request</c>: the operation, its arguments and the id its reply echoes.</summary>
public sealed record TrainingRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("args")] JsonElement? Args)
{
    [JsonPropertyName("type")] public string Type => "training.request";
}

/// <summary>The host's <c>training.reply</c> to a request, or a local stand-in for one that never came.</summary>
public sealed record TrainingReply(string Id, bool Ok, string? Error, JsonElement? Data, bool TimedOut)
{
    public static TrainingReply Timeout(string id) => new(id, false, "tidak ada jawaban", null, true);
}

/// <summary>One <c>training.event</c> from the host's event store.</summary>
public sealed record TrainingEventInfo(string Kind, long Seq, long Ts, JsonElement? Data);

/// <summary>A voice clip, decoded from the Shared <see cref="TrainingAudio"/> message.</summary>
public sealed record TrainingAudioClip(string Id, byte[] Bytes, int DurationMs);

/// <summary>Reads the training messages off the controller link.</summary>
public static class TrainingWire
{
    /// <summary>
    /// A <see cref="TrainingReply"/>, <see cref="TrainingEventInfo"/> or
    /// <see cref="TrainingAudioClip"/>; null for any other or a malformed frame.
    /// </summary>
    public static object? Parse(string json)
    {
        if (!json.Contains("training", StringComparison.Ordinal)) return null;
        JsonElement root;
        try { root = JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { return null; }
        switch (Str(root, "type"))
        {
            case "training.reply" when Str(root, "id") is { } id:
                return new TrainingReply(id, Bool(root, "ok") ?? false, Str(root, "error"), Member(root, "data"), false);
            case "training.event" when Str(root, "kind") is { } kind:
                return new TrainingEventInfo(kind, Long(root, "seq") ?? 0, Long(root, "ts") ?? 0, Member(root, "data"));
            case "training-audio":
                try
                {
                    var audio = root.Deserialize<TrainingAudio>();
                    return audio is { Id: not null, Data: not null }
                        ? new TrainingAudioClip(audio.Id, Convert.FromBase64String(audio.Data), audio.DurationMs) : null;
                }
                catch (Exception e) when (e is JsonException or FormatException) { return null; }
            default:
                return null;
        }
    }

    /// <summary>The events of an <c>events</c> reply's <c>{"events":[…]}</c>, malformed ones skipped.</summary>
    public static IEnumerable<TrainingEventInfo> EventsFrom(JsonElement? data)
    {
        if (Member(data, "events") is not { ValueKind: JsonValueKind.Array } events) yield break;
        foreach (var e in events.EnumerateArray())
            if (Str(e, "kind") is { } kind)
                yield return new TrainingEventInfo(kind, Long(e, "seq") ?? 0, Long(e, "ts") ?? 0, Member(e, "data"));
    }

    public static string? Str(JsonElement? o, string name) =>
        Member(o, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    public static bool? Bool(JsonElement? o, string name) => Member(o, name)?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    public static long? Long(JsonElement? o, string name) =>
        Member(o, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : null;

    static JsonElement? Member(JsonElement? o, string name) =>
        o is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty(name, out var v) ? v : null;
}

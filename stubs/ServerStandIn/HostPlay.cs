// Stand-in, not the product's host program: plays the remote host's side of one session, on the
// relay or on the LAN. It sends the placeholder picture and a host-status, the picture again on a
// frame-request, and answers the training panel's requests from the session's training state,
// pushing what happens as training events kept in its event store. Nobody sits at this host: it
// sends no trainee speech and no voice clips.
using System.Text.Json;
using Melromex.Shared;
using static Melromex.StandIn.ApiRoutes;

namespace Melromex.StandIn;

/// <summary>One event of the host's event store, as the <c>events</c> reply lists it.</summary>
public sealed record TrainingEvent(string Kind, long Seq, long Ts, object? Data);

/// <summary>One host session's training; a relay session and its LAN path share it.</summary>
public sealed class TrainingState
{
    public List<TrainingEvent> Events { get; } = [];
    public bool Active { get; set; }
    public string Title { get; set; } = "";
    public string Mode { get; set; } = "demo";
}

public sealed class HostPlay(TrainingState training, Func<string, Task> sendText, Func<Task> sendFrame)
{
    /// <summary>The screen this host shows: the size of the placeholder picture it sends.</summary>
    static readonly object Screen = new { width = 16, height = 9 };

    /// <summary>The ops that need a running training session.</summary>
    static readonly string[] SessionOps = ["end", "mode", "overlay", "clear", "say", "chat"];

    /// <summary>What a host sends as a session opens: the picture and its status.</summary>
    public async Task StartAsync()
    {
        await sendFrame();
        await sendText(RelayRoutes.HostStatusJson);
    }

    /// <summary>Answers one text message from the controller; false when it is not the host's to answer.</summary>
    public async Task<bool> HandleAsync(string json)
    {
        JsonElement r;
        try { r = JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { return false; }
        switch (Str(r, "type"))
        {
            case "frame-request":
                await sendFrame();
                return true;
            case "training.request":
                await RequestAsync(r);
                return true;
            case "input" or "key-input":
                // In the trainee's turn the host does not apply the operator's mouse and keys.
                if (training is { Active: true, Mode: "your_turn" }) await PushAsync("input-refused", new { reason = "your_turn" });
                return true;
            default:
                return false;
        }
    }

    private async Task RequestAsync(JsonElement r)
    {
        var op = Str(r, "op");
        var args = r.TryGetProperty("args", out var a) ? a : default;
        string? error = null;
        object? data = null;
        (string Kind, object? Data)? happened = null;
        if (SessionOps.Contains(op) && !training.Active) error = "no training session is active";
        else switch (op)
        {
            case "hello":
                data = new { active = training.Active, title = training.Title, mode = training.Mode, screen = Screen };
                break;
            case "events":
                var since = Long(args, "since") ?? 0;
                data = new { events = training.Events.Where(e => e.Seq > since).Take((int)(Long(args, "limit") ?? 200)) };
                break;
            case "start" when training.Active:
                error = "a training session is already active";
                break;
            case "start":
                (training.Active, training.Title, training.Mode) = (true, Str(args, "title") ?? "", Str(args, "mode") ?? "demo");
                data = new { title = training.Title, mode = training.Mode, screen = Screen };
                happened = ("started", new { title = training.Title, mode = training.Mode });
                break;
            case "end":
                training.Active = false;
                happened = ("ended", new { reason = Str(args, "reason") });
                break;
            case "mode":
                training.Mode = Str(args, "mode") ?? training.Mode;
                happened = ("mode", new { mode = training.Mode });
                break;
            case "overlay":
                happened = ("overlay", args.ValueKind == JsonValueKind.Object ? args : null);
                break;
            case "clear":
                happened = ("clear", null);
                break;
            case "say":
                data = new { muted = false };
                happened = ("say", new { text = Str(args, "text") });
                break;
            case "chat":
                happened = ("chat", new { from = "operator", text = Str(args, "text"), name = Str(args, "folder") });
                break;
            default:
                error = "unknown op " + op;
                break;
        }
        await sendText(JsonSerializer.Serialize(new { type = "training.reply", id = Str(r, "id"), ok = error is null, error, data },
            Protocol.JsonOptions));
        if (happened is { } h) await PushAsync(h.Kind, h.Data);
    }

    /// <summary>Keeps the event in the store and sends it to the controller.</summary>
    private async Task PushAsync(string kind, object? data)
    {
        var e = new TrainingEvent(kind, training.Events.Count + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), data);
        training.Events.Add(e);
        await sendText(JsonSerializer.Serialize(new { type = "training.event", e.Kind, e.Seq, e.Ts, e.Data }, Protocol.JsonOptions));
    }

    static long? Long(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
}

namespace Melromex.Controller.Training;

/// <summary>
/// The panel's event trail: one line per host event that is not part of the conversation (the
/// chat pane shows those), each event once, the newest <see cref="Max"/> kept.
/// </summary>
public sealed class TrainingFeed
{
    public const int Max = 200;

    private readonly Func<long, string> _clock;
    private readonly List<FeedLine> _lines = [];
    private readonly HashSet<long> _seen = [];

    public TrainingFeed(Func<long, string>? clock = null)
    {
        _clock = clock ?? (ms => ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm:ss") : "");
    }

    public IReadOnlyList<FeedLine> Lines => _lines;

    /// <summary>The line this event adds, or null for a conversation event or one already seen.</summary>
    public FeedLine? Accept(TrainingEventInfo e)
    {
        if (e.Kind is "chat" or "speech") return null;
        if (e.Seq > 0 && !_seen.Add(e.Seq)) return null;
        var detail = TrainingWire.Str(e.Data, "text") ?? TrainingWire.Str(e.Data, "title")
                     ?? TrainingWire.Str(e.Data, "reason");
        var line = new FeedLine(e.Seq, _clock(e.Ts), e.Kind, detail is null ? e.Kind : $"{e.Kind}: {Clip(detail, 120)}");
        _lines.Add(line);
        if (_lines.Count > Max) _lines.RemoveAt(0);
        return line;
    }

    /// <summary>At most <paramref name="max"/> characters, the cut marked with an ellipsis.</summary>
    public static string Clip(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "…";

    /// <summary>The host refused the operator's raw mouse or keyboard input.</summary>
    public static bool IsRawInputRefusal(TrainingEventInfo e) => e.Kind == "input-refused";

    public static string RefusalNotice(string? reason) => reason switch
    {
        "your_turn" => "Input Anda tidak diteruskan: sekarang giliran peserta.",
        null or "" => "Host menolak input dari operator.",
        _ => $"Host menolak input dari operator ({Clip(reason, 80)}).",
    };
}

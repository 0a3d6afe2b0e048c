using System.Text.Json;
using Melromex.Ui.Wpf;

namespace Melromex.Controller.Training;

/// <summary>Where the host's training stands, as the panel shows it.</summary>
public sealed class TrainingSession
{
    public TrainingPhase Phase { get; private set; } = TrainingPhase.Checking;
    public string Title { get; private set; } = "";
    /// <summary>"demo" (the operator shows) or "your_turn" (the trainee does).</summary>
    public string Mode { get; private set; } = "demo";
    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }

    public bool IsActive => Phase == TrainingPhase.Active;
    public bool CanStart => Phase == TrainingPhase.Idle;
    /// <summary>The host answered and supports training, so requests may be sent.</summary>
    public bool Connected => Phase is TrainingPhase.Idle or TrainingPhase.Active;

    public (StatusKind Kind, string Text) Status => Phase switch
    {
        TrainingPhase.Checking => (StatusKind.Busy, "Memeriksa host…"),
        TrainingPhase.Unsupported => (StatusKind.Idle, "Host belum mendukung pelatihan"),
        TrainingPhase.Idle => (StatusKind.Idle, "Siap dimulai"),
        TrainingPhase.Active => (StatusKind.Live, Title.Length > 0 ? $"Berjalan · {Title}" : "Berjalan"),
        _ => (StatusKind.Error, "Terputus"),
    };

    /// <summary>The hello reply: <c>{active, title, mode, screen:{width,height}}</c>.</summary>
    public void ApplyHello(TrainingReply hello)
    {
        if (Phase == TrainingPhase.Disconnected) return;
        if (!hello.Ok) { Phase = TrainingPhase.Unsupported; return; }
        ReadScreen(hello.Data);
        if (TrainingWire.Bool(hello.Data, "active") == true) Start(hello.Data, TrainingWire.Str(hello.Data, "title"));
        else Phase = TrainingPhase.Idle;
    }

    /// <summary>An event from the host: a session that started, ended or stopped, or a mode change.</summary>
    public void Apply(TrainingEventInfo e)
    {
        if (!Connected) return;
        switch (e.Kind)
        {
            case "started": Start(e.Data, TrainingWire.Str(e.Data, "title")); break;
            case "ended" or "stopped": ApplyEnded(); break;
            case "mode" when TrainingWire.Str(e.Data, "mode") is { } mode: Mode = mode; break;
        }
    }

    /// <summary>The host accepted a start; the title is the one that was sent.</summary>
    public void ApplyStarted(JsonElement? data, string title)
    {
        if (!Connected) return;
        ReadScreen(data);
        Start(data, title);
    }

    public void ApplyEnded()
    {
        if (Connected) Phase = TrainingPhase.Idle;
    }

    public void ApplyMode(string mode) => Mode = mode;

    public void ApplyDisconnected() => Phase = TrainingPhase.Disconnected;

    private void Start(JsonElement? data, string? title)
    {
        Phase = TrainingPhase.Active;
        Title = title ?? "";
        Mode = TrainingWire.Str(data, "mode") ?? Mode;
    }

    private void ReadScreen(JsonElement? data)
    {
        var screen = data is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("screen", out var s) ? s : (JsonElement?)null;
        if (TrainingWire.Long(screen, "width") is { } w && TrainingWire.Long(screen, "height") is { } h)
            (ScreenWidth, ScreenHeight) = ((int)w, (int)h);
    }
}

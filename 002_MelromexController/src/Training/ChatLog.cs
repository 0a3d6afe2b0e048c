using Melromex.Shared;

namespace Melromex.Controller.Training;

/// <summary>Satu gelembung di percakapan sesi training.</summary>
public sealed record ChatItem(string Key, ChatRole Role, string Name, string Text, string Time, bool Spoken = false, bool IsVoice = false, string? VoiceStatus = null, int DurationMs = 0, bool HasAudio = false, string? AudioId = null)
{
    public bool IsTrainee => Role == ChatRole.Trainee;

    public bool IsAi => Role == ChatRole.Ai;

    public bool IsOperator => Role == ChatRole.Operator;

    /// <summary>Nama dan jam; pesan teks yang juga diucapkan diberi tanda.</summary>
    public string Header => Spoken && !IsVoice ? $"{Name} · {Time} · diucapkan" : $"{Name} · {Time}";

    public string VoiceCaption => DurationMs > 0 ? "Pesan suara · " + ChatLog.Seconds(DurationMs) : "Pesan suara";

    public string Automation => $"{Name}: {Text}";
}

/// <summary>
/// Apa yang pernah dikatakan pengguna, AI, maupun operator dalam sesi training ini —
/// dibangun dari event <c>chat</c>/<c>speech</c> yang menyertai frame media.
///
/// Pesan dari peserta bisa muncul dua kali (teks + transkrip suara yang menempel), dan
/// klip suara yang audionya belum sampai harus tetap bisa didengarkan begitu audionya
/// muncul.
/// </summary>
public sealed class ChatLog
{
    /// <summary>Batas ringwindow: percakapan sesi ini bukan tempat mencari riwayat jauh.</summary>
    public const int Max = 300;

    private readonly Func<long, string> _clock;
    /// <summary>
    /// Items stay in arrival order and are capped at Max by Add.
    /// </summary>
    private readonly List<ChatItem> _items = [];
    /// <summary>
    /// This set is never trimmed, so a Seq whose bubble has already left the window is still
    /// treated as a duplicate.
    /// </summary>
    private readonly HashSet<long> _seenSeq = [];

    public ChatLog(Func<long, string>? clock = null)
    {
        // The default clock turns Unix milliseconds into local "HH:mm"; a zero or negative
        // timestamp gives an empty time.
        _clock = clock ?? (ms => ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm") : "");
    }

    public IReadOnlyList<ChatItem> Items => _items;

    /// <summary>
    /// Menerima satu event, mengembalikan apa yang berubah pada <see cref="Items"/>.
    /// Event yang bukan pesan-percakapan disembunyikan: layar ini hanya peduli pada
    /// <c>chat</c>/<c>speech</c>.
    /// </summary>
    public (ChatChange Change, int Index) Apply(TrainingEventInfo e)
    {
        // Only "chat" events are checked against Seq; a repeated "speech" event updates its bubble
        // by id instead.
        if (e.Kind != "chat" && e.Kind != "speech")
            return (ChatChange.None, -1);

        // Pesan yang sama bisa sampai dua kali (siaran ulang, reconnect): rekam Seq.
        if (e.Kind == "chat" && e.Seq > 0 && !_seenSeq.Add(e.Seq))
            return (ChatChange.None, -1);

        return e.Kind == "chat" ? ApplyChat(e) : ApplySpeech(e);
    }

    /// <summary>
    /// Menempelkan audio sebuah klip suara ke gelembungnya — klipnya biasanya datang
    /// setelah event-nya. Bila event transkripsi tak pernah sampai, gelembungnya dibuat
    /// dari klip itu sendiri agar tetap bisa diputar.
    /// </summary>
    public (ChatChange Change, int Index) AttachAudio(TrainingAudioClip clip)
    {
        var key = "speech:" + clip.Id;
        var index = _items.FindIndex(x => x.Key == key);
        // No speech event has arrived for this clip, so the bubble starts as "recorded",
        // timestamped with the current time instead of an event time.
        if (index < 0)
            return Add(new ChatItem(key, ChatRole.Trainee, "Peserta", VoiceText("recorded", null, null), _clock(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), Spoken: false, IsVoice: true, "recorded", clip.DurationMs, HasAudio: true, AudioId: clip.Id));

        // The clip fills in audio on an existing bubble but never overrides a duration the speech
        // event already gave.
        _items[index] = _items[index] with { HasAudio = true, AudioId = clip.Id, DurationMs = _items[index].DurationMs > 0 ? _items[index].DurationMs : clip.DurationMs };
        return (ChatChange.Updated, index);
    }

    private (ChatChange Change, int Index) ApplyChat(TrainingEventInfo e)
    {
        var data = e.Data;
        var text = TrainingWire.Str(data, "text") ?? "";
        // An empty or missing text adds no bubble.
        if (text.Length == 0)
            return (ChatChange.None, -1);

        var from = TrainingWire.Str(data, "from");
        var spoken = TrainingWire.Bool(data, "spoken") ?? false;
        // An unknown or missing "from" is shown as AI, not as trainee.
        var role = from switch { "trainee" => ChatRole.Trainee, "operator" => ChatRole.Operator, _ => ChatRole.Ai };

        // Satu ucapan dari satu pengguna biasanya sampai sebagai dua hal yang sama:
        // siaran `chat` ini dan event `speech` transkripsinya yang menempel ke
        // gelembung yang telah dibuat. Yang menempel saja yang dipakai.
        if (role == ChatRole.Trainee && spoken && _items.Any(x => x.IsVoice && x.VoiceStatus == "transcribed" && x.Text == text))
            return (ChatChange.None, -1);

        // Events without a Seq get a random key, so two such events never collide and are never
        // deduplicated against each other.
        var item = new ChatItem(
            Key: "chat:" + (e.Seq > 0 ? e.Seq : Guid.NewGuid().GetHashCode()).ToString(),
            Role: role,
            Name: RoleLabel(from, TrainingWire.Str(data, "name")),
            Text: text,
            Time: _clock(e.Ts),
            Spoken: spoken);
        return Add(item);
    }

    private (ChatChange Change, int Index) ApplySpeech(TrainingEventInfo e)
    {
        var data = e.Data;
        var id = TrainingWire.Str(data, "id");
        if (string.IsNullOrEmpty(id))
            return (ChatChange.None, -1);

        var status = TrainingWire.Str(data, "status") ?? "recorded";
        // Negative or missing durations become 0 and anything above int.MaxValue is capped there,
        // so the cast to int cannot overflow.
        var duration = (int)Math.Clamp(TrainingWire.Long(data, "durationMs") ?? 0, 0, int.MaxValue);
        var text = VoiceText(status, TrainingWire.Str(data, "text"), TrainingWire.Str(data, "error"));
        var key = "speech:" + id;

        // Speech bubbles are keyed by clip id, which is the same key AttachAudio uses to find
        // them.
        var index = _items.FindIndex(x => x.Key == key);
        if (index < 0)
            return Add(new ChatItem(key, ChatRole.Trainee, "Peserta", text, _clock(e.Ts), Spoken: false, IsVoice: true, VoiceStatus: status, DurationMs: duration));

        // Status hanya maju: setelah transcribed, gelembungnya tak boleh mundur.
        if (_items[index].VoiceStatus == "transcribed" && status != "transcribed")
            return (ChatChange.None, -1);

        // A later event without a duration keeps the length already known instead of wiping it to
        // 0.
        _items[index] = _items[index] with { Text = text, VoiceStatus = status, DurationMs = duration > 0 ? duration : _items[index].DurationMs };
        return (ChatChange.Updated, index);
    }

    private (ChatChange Change, int Index) Add(ChatItem item)
    {
        _items.Add(item);
        if (_items.Count > Max)
        {
            // Yang dibuang di depan dulu, baru indeks yang melapor: pemanggil
            // memindahkan pilihannya dengan angka ini.
            _items.RemoveAt(0);
            // After the oldest item is dropped the count is back at Max, so the new item sits at
            // Max - 1 and every earlier index has shifted down by one.
            return (ChatChange.Added, _items.Count - 1);
        }

        return (ChatChange.Added, _items.Count - 1);
    }

    /// <summary>Teks gelembung sebuah klip suara berdasarkan statusnya sekarang.</summary>
    public static string VoiceText(string status, string? text, string? error) => status switch
    {
        "transcribed" when !string.IsNullOrWhiteSpace(text) => text!,
        "failed" => "Pesan suara — tidak bisa ditranskripsi" + (string.IsNullOrWhiteSpace(error) ? "" : " (" + TrainingFeed.Clip(error, 80) + ")"),
        _ => "Pesan suara — menunggu transkrip…",
    };

    /// <summary>
    /// Label peran di gelembung: peserta selalu "Peserta"; operator dan AI memakai nama
    /// dari layanan bila ada, selain itu "Staf" atau "Asisten AI".
    /// </summary>
    public static string RoleLabel(string? from, string? name) => from switch
    {
        "trainee" => "Peserta",
        "operator" when !string.IsNullOrWhiteSpace(name) => name!,
        "operator" => "Staf",
        _ => string.IsNullOrWhiteSpace(name) ? "Asisten AI" : name!,
    };

    /// <summary>Durasi klip untuk dibaca manusia: "8 dtk", "1 mnt 05 dtk".</summary>
    public static string Seconds(long ms)
    {
        // Rounds to the nearest second: 1499 ms gives 1 and 1500 ms gives 2, so 65400 ms prints as
        // "1 mnt 05 dtk".
        var total = Math.Max(0, (ms + 500) / 1000);
        return total >= 60 ? $"{total / 60} mnt {total % 60:00} dtk" : $"{total} dtk";
    }
}

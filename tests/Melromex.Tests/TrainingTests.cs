using System.Net;
using System.Text;
using System.Text.Json;
using Melromex.Controller;
using Melromex.Controller.Training;
using Melromex.Shared;
using Melromex.Shared.Lan;

namespace Melromex.Tests;

public class TrainingTests
{
    /// <summary>
    /// Every test event carries timestamp 0. Only kind, seq and data matter to these checks.
    /// </summary>
    static TrainingEventInfo Event(string kind, long seq, object data) =>
        new(kind, seq, 0, JsonSerializer.SerializeToElement(data));

    [Fact]
    public async Task ClientMatchesRepliesTimesOutAndDeliversEventsAndAudio()
    {
        var (salt, verifier) = SrpAuth.CreateVerifier("pw");
        // The host side answers the handshake from an SRP verifier made for the password "pw" the
        // client then uses.
        var (port, hostSide) = LanConnectionTests.Listen((s, ct) => LanHandshake.ServerAsync(s, salt, verifier, ct));
        using var link = (await LanConnection.ConnectAsync(IPAddress.Loopback, port, "pw", LanConnectionTests.Timeout))!;
        using var host = (await hostSide)!;
        // Without the receive loop, no reply, event or audio would reach the client.
        _ = link.ReceiveLoopAsync();
        using var client = new TrainingClient(link);
        var events = new List<TrainingEventInfo>();
        var audio = new TaskCompletionSource<TrainingAudioClip>();
        client.Event += events.Add;
        client.Audio += c => audio.TrySetResult(c);

        Task Send(object message) => host.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), false, default);
        var hello = client.RequestAsync("hello", new { });
        using var request = JsonDocument.Parse((await host.ReceiveAsync(default))!.Value.Payload);
        Assert.Equal(("training.request", "hello"), (request.RootElement.GetProperty("type").GetString(), request.RootElement.GetProperty("op").GetString()));
        var id = request.RootElement.GetProperty("id").GetString();
        // A reply for another request id must leave the pending hello open.
        await Send(new { type = "training.reply", id = "someone-else", ok = false });
        await Send(new { type = "training.event", kind = "chat", seq = 1, ts = 5, data = new { text = "halo", from = "trainee" } });
        // The event and the audio arrive while the request is still pending and are delivered
        // anyway.
        await Send(new TrainingAudio("clip-1", "wav", 1200, "id-ID", Convert.ToBase64String([1, 2, 3])));
        await Send(new { type = "training.reply", id, ok = true, data = new { active = false } });

        var reply = await hello;
        Assert.True(reply.Ok);
        Assert.False(TrainingWire.Bool(reply.Data, "active"));
        Assert.Equal(("chat", 1L, "halo"), (events.Single().Kind, events.Single().Seq, TrainingWire.Str(events.Single().Data, "text")));
        var clip = await audio.Task.WaitAsync(LanConnectionTests.Timeout);
        Assert.Equal(("clip-1", 1200), (clip.Id, clip.DurationMs));
        Assert.Equal(new byte[] { 1, 2, 3 }, clip.Bytes);

        // The host never answers this request. After 200 ms the result comes back marked TimedOut
        // with Ok false, without throwing.
        var late = await client.RequestAsync("events", new { since = 0 }, TimeSpan.FromMilliseconds(200));
        Assert.True(late.TimedOut);
        Assert.False(late.Ok);
    }

    [Fact]
    public void ChatLogMergesRepeatsTranscriptsAndAudioAndKeepsTheCap()
    {
        var log = new ChatLog(_ => "10:00");
        Assert.Equal(ChatChange.Added, log.Apply(Event("chat", 1, new { text = "Selamat pagi", from = "operator", name = "Rina" })).Change);
        // Seq 1 repeated is dropped, even with different fields.
        Assert.Equal(ChatChange.None, log.Apply(Event("chat", 1, new { text = "Selamat pagi", from = "operator" })).Change);
        // Narration events never make a chat bubble.
        Assert.Equal(ChatChange.None, log.Apply(Event("narration", 2, new { text = "x" })).Change);

        // Audio first: the bubble is made from the clip, then the transcript fills it in.
        var clip = new TrainingAudioClip("v1", [1], 3000);
        // Audio arrives first and creates the bubble. The later speech event with the same id
        // updates that bubble in place.
        var (added, at) = log.AttachAudio(clip);
        Assert.Equal(ChatChange.Added, added);
        Assert.Equal((ChatChange.Updated, at), log.Apply(Event("speech", 3, new { id = "v1", status = "transcribed", text = "Bagaimana cara retur?" })));
        Assert.Equal(("Bagaimana cara retur?", true, 3000), (log.Items[at].Text, log.Items[at].HasAudio, log.Items[at].DurationMs));
        // The spoken chat beside that transcript adds nothing.
        Assert.Equal(ChatChange.None, log.Apply(Event("chat", 4, new { text = "Bagaimana cara retur?", from = "trainee", spoken = true })).Change);
        // Transcript first, audio after.
        var (_, at2) = log.Apply(Event("speech", 5, new { id = "v2", status = "recorded", durationMs = 800 }));
        // The duration of 800 from the speech event is kept; the clip's 999 does not replace it.
        Assert.Equal((ChatChange.Updated, at2), log.AttachAudio(new TrainingAudioClip("v2", [2], 999)));
        Assert.Equal((true, 800), (log.Items[at2].HasAudio, log.Items[at2].DurationMs));
        // A later "recorded" for v1, which already has text and audio, changes nothing.
        Assert.Equal(ChatChange.None, log.Apply(Event("speech", 6, new { id = "v1", status = "recorded" })).Change);

        // Max more messages push out every earlier one. The count stays at Max and the newest is
        // last.
        for (int i = 0; i < ChatLog.Max; i++) log.Apply(Event("chat", 100 + i, new { text = $"m{i}" }));
        Assert.Equal(ChatLog.Max, log.Items.Count);
        Assert.Equal($"m{ChatLog.Max - 1}", log.Items[^1].Text);
    }

    [Fact]
    public void SessionMovesThroughItsPhases()
    {
        var old = new TrainingSession();
        Assert.Equal(TrainingPhase.Checking, old.Phase);
        // A host that never answers hello is treated as not supporting training.
        old.ApplyHello(TrainingReply.Timeout("op-1"));
        Assert.Equal((TrainingPhase.Unsupported, false, false), (old.Phase, old.Connected, old.CanStart));

        var s = new TrainingSession();
        s.ApplyHello(new TrainingReply("op-2", true, null, JsonSerializer.SerializeToElement(new { active = false, screen = new { width = 1920, height = 1080 } }), false));
        Assert.Equal((TrainingPhase.Idle, true, 1920, 1080), (s.Phase, s.CanStart, s.ScreenWidth, s.ScreenHeight));
        s.Apply(Event("started", 1, new { title = "Kasir baru", mode = "your_turn" }));
        Assert.Equal((TrainingPhase.Active, "your_turn"), (s.Phase, s.Mode));
        Assert.Equal((Melromex.Ui.Wpf.StatusKind.Live, "Berjalan · Kasir baru"), s.Status);
        s.Apply(Event("mode", 2, new { mode = "demo" }));
        Assert.Equal("demo", s.Mode);
        s.Apply(Event("stopped", 3, new { }));
        Assert.True(s.CanStart);
        // A start acknowledged locally makes the session active without a host event.
        s.ApplyStarted(null, "Sesi 2");
        Assert.True(s.IsActive);
        s.ApplyDisconnected();
        // After a disconnect, a late "started" does not bring the session back.
        s.Apply(Event("started", 4, new { title = "x" }));
        Assert.Equal((TrainingPhase.Disconnected, false), (s.Phase, s.Connected));

        // The drag runs backwards, so its corners are swapped: 0.1×1920=192, 0.1×1080=108,
        // 0.5×1920=960, 0.5×1080=540.
        Assert.Equal(new HostRect(192, 108, 960, 540), TrainingGeometry.DragToHostRect(new(0.6, 0.6), new(0.1, 0.1), 1920, 1080, 8));
        // The drag is 0.002×1920 = 3.84 px wide, under the minimum of 8, so no rect is made.
        Assert.Null(TrainingGeometry.DragToHostRect(new(0.1, 0.1), new(0.102, 0.5), 1920, 1080, 8));
        Assert.Null(TrainingGeometry.DragToHostRect(new(0.1, 0.1), new(0.5, 0.5), 0, 0, 8));
    }

    [Fact]
    public void FeedKeepsEachHostEventOnceAndNamesRefusals()
    {
        var feed = new TrainingFeed(_ => "10:00:00");
        Assert.Equal("10:00:00  started: Kasir baru", feed.Accept(Event("started", 1, new { title = "Kasir baru" }))!.Display);
        // A repeated seq is dropped, and chat events never reach the feed.
        Assert.Null(feed.Accept(Event("started", 1, new { title = "Kasir baru" })));
        Assert.Null(feed.Accept(Event("chat", 2, new { text = "hi" })));
        var refusal = Event("input-refused", 3, new { reason = "your_turn" });
        Assert.True(TrainingFeed.IsRawInputRefusal(refusal));
        Assert.Equal("input-refused: your_turn", feed.Accept(refusal)!.Text);
        Assert.Contains("giliran peserta", TrainingFeed.RefusalNotice(TrainingWire.Str(refusal.Data, "reason")));
        // Only the "started" line and the refusal line were kept.
        Assert.Equal(2, feed.Lines.Count);
        // The limit counts the ellipsis: three letters plus "…" make 4.
        Assert.Equal("abc…", TrainingFeed.Clip("abcdef", 4));
    }
}

public class SessionRequestRowsTests
{
    /// <summary>
    /// The note is padded with spaces to show that Meta trims it. Claimed requests name Budi as the
    /// holder.
    /// </summary>
    static SessionRequestInfo Request(long id, string status = "open", long? deviceId = null, string? hostId = null,
        int age = 0, string kind = "help") =>
        new(id, kind, status, "  printer macet  ", "", deviceId, hostId, null, true, "Toko Maju", status == "claimed" ? "Budi" : null, age);

    [Fact]
    public void RowsSkipClosedRequestsAndDescribeTheRest()
    {
        var rows = SessionRequestRows.ToRows([
            Request(1, age: 30, deviceId: 7), Request(2, "closed"), Request(3, "claimed", hostId: "987654321", age: 5, kind: "training"), Request(4, age: 5)]);
        // Request 2 is closed and left out.
        Assert.Equal(new long[] { 4, 3, 1 }, rows.Select(r => r.Id));
        var claimed = rows[1];
        Assert.Equal((true, true, "Host 987 654 321"), (claimed.Training, claimed.Claimed, claimed.Title));
        // Host ids are grouped by threes and the trimmed note is quoted.
        Assert.Equal("Pelatihan  ·  Toko Maju  ·  Host ID 987 654 321  ·  5 mnt lalu  ·  diambil Budi  ·  “printer macet”", claimed.Meta);
        Assert.Contains("online", rows[2].Meta);
    }

    [Fact]
    public void PlanPicksTheRouteForEachClaim()
    {
        // A device id takes precedence over a host id.
        Assert.Equal(ConnectRoute.Device, SessionRequestRows.Plan(new(Request(1, deviceId: 7, hostId: "1"), "tok", null)).Route);
        // Dashes are stripped from the host id.
        var classic = SessionRequestRows.Plan(new(Request(2, hostId: "987-654-321"), "tok", null));
        Assert.Equal((ConnectRoute.Classic, "987654321", "tok"), (classic.Route, classic.HostId, classic.JoinToken));
        // Without a join token the route is impossible, but the host id is still reported.
        var noToken = SessionRequestRows.Plan(new(Request(3, hostId: "987654321"), null, null));
        Assert.Equal((ConnectRoute.Impossible, "987654321"), (noToken.Route, noToken.HostId));
        Assert.Equal("Permintaan ini tidak menyebut komputer mana pun.", SessionRequestRows.Plan(new(Request(4), "tok", null)).Error);
        var held = SessionRequestRows.Plan(new(null, null, "already claimed", "Rina"));
        Assert.Equal((ConnectRoute.Impossible, "Sudah diambil Rina."), (held.Route, held.Error));
        Assert.Equal("Komputer itu sedang tidak tersambung ke relay.", SessionRequestRows.ConnectError("no-such-host"));
    }
}

/*
 * Runs a training session on a remote host from a panel next to the viewer. Buttons send requests
 * through TrainingClient and then repaint from TrainingSession. Host events and voice clips are
 * queued onto the UI dispatcher, applied to the session, feed and chat log, and copied into the
 * observable collections that the two lists bind to. On load the panel says hello; if a session is
 * already active, it replays stored events before its first full repaint. Every request passes
 * through RunAsync, whose in-flight count keeps Start and End disabled until the host answers.
 * Closing the window or the viewer unhooks the drag handler and disposes the client.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Melromex.Controller.Training;
using Melromex.Shared;
using Melromex.Ui.Wpf;

namespace Melromex.Controller;

/// <summary>
/// Panel pelatihan di samping viewer. Satu layar menampilkan status sesi, overlay langkah dan
/// sorotan, ucapan, obrolan, dan jejak peristiwa dari host.
/// </summary>
public partial class TrainingWindow : Window
{
    private const string DefaultTitle = "Pelatihan kasir";

    /// <summary>Voice clips the panel keeps for the chat's play buttons.</summary>
    private const int MaxClips = 20;

    private readonly TrainingClient _client;
    private readonly TrainingSession _session = new();
    private readonly TrainingFeed _feed = new();
    private readonly ChatLog _chat = new();
    /// <summary>
    /// Mirrors _chat.Items in the same order. Mirror trims it from the front whenever the log holds
    /// fewer items.
    /// </summary>
    private readonly ObservableCollection<ChatItem> _chatView = new();
    /// <summary>
    /// Mirrors _feed.Lines the same way. OnEvent trims it from the front after each add.
    /// </summary>
    private readonly ObservableCollection<FeedLine> _feedView = new();

    /// <summary>Audio per id, bounded — chat keeps the id, not megabytes.</summary>
    private readonly Dictionary<string, byte[]> _clips = new();
    /// <summary>
    /// Holds ids in first-arrival order for oldest-first eviction. An id sent again keeps its
    /// original place in the queue.
    /// </summary>
    private readonly Queue<string> _clipOrder = new();

    private readonly Func<string> _operatorName;
    /// <summary>The viewer whose drags become highlights; null once it is gone.</summary>
    private ViewerWindow? _viewer;

    private SoundPlayer? _player;
    /// <summary>
    /// Hides a non-sticky notice seven seconds after it was shown. The tick handler stops the
    /// timer, so each notice fires it once.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(7) };
    /// <summary>True while the header is applying the host's state, so the wiring doesn't answer it.</summary>
    private bool _painting;
    /// <summary>Requests in flight — the buttons wait for the host instead of racing it.</summary>
    private int _inFlight;

    public TrainingWindow(IControllerLink link, ViewerWindow viewer, string? hostLabel,
        Func<string> operatorName)
    {
        InitializeComponent();
        _viewer = viewer;
        _operatorName = operatorName;
        // Without a host label the title has no trailing part. For example, a null label gives
        // "Melromex — Pelatihan".
        Title = string.IsNullOrWhiteSpace(hostLabel) ? "Melromex — Pelatihan" : $"Melromex — Pelatihan — {hostLabel}";
        Heading.Text = string.IsNullOrWhiteSpace(hostLabel) ? "Pelatihan" : $"Pelatihan · {hostLabel}";
        TitleBar.Follow(this);

        ChatList.ItemsSource = _chatView;
        FeedList.ItemsSource = _feedView;

        _client = new TrainingClient(link);
        // BeginInvoke queues the handlers onto the dispatcher, so session, collections and
        // controls are only touched from the UI thread.
        _client.Event += e => Dispatcher.BeginInvoke(new Action(() => OnEvent(e)));
        _client.Audio += c => Dispatcher.BeginInvoke(new Action(() => OnAudio(c)));
        viewer.HighlightDragged += OnHighlightDragged;

        _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); Notice.Visibility = Visibility.Collapsed; };

        // Hello is sent only once the window has loaded, so the controls it repaints already
        // exist.
        Loaded += async (_, _) => await HelloAsync();
        Closed += (_, _) => Teardown();

        // Paints immediately so the controls reflect the fresh session until the host answers.
        Paint();
    }

    /// <summary>Ask what is going on at the host right now and catch up on the event store.</summary>
    private async Task HelloAsync()
    {
        // A timed-out reply is still passed to ApplyHello. The log line then reports the timeout
        // instead of the phase.
        var hello = await _client.RequestAsync("hello", new { }, TimeSpan.FromSeconds(6));
        _session.ApplyHello(hello);
        ControllerLog.Append("training-hello",
            hello.TimedOut ? "no answer (host older than 1.2.0)" : $"ok={hello.Ok} phase={_session.Phase}");

        if (_session.Phase == TrainingPhase.Active)
        {
            // Replays from the start of the store, capped at 200 events, using the client's
            // default timeout. render: false skips a repaint per event; the single Paint below
            // covers them all.
            var events = await _client.RequestAsync("events", new { since = 0, limit = 200 });
            if (events.Ok)
            {
                foreach (var e in TrainingWire.EventsFrom(events.Data))
                    OnEvent(e, render: false);
            }
        }
        Paint();
    }

    /// <summary>The viewer is gone and the link with it. ViewerWindow calls this.</summary>
    public void OnViewerClosed()
    {
        // Clearing _viewer here means a later Teardown skips the viewer.
        if (_viewer is { } v)
        {
            v.HighlightDragged -= OnHighlightDragged;
            _viewer = null;
        }
        // Marks the session disconnected, so RunAsync sends nothing from now on. The window stays
        // open for reading.
        _session.ApplyDisconnected();
        _client.Dispose();
        Title = Title + " (terputus)";
        Paint();
    }

    private void Teardown()
    {
        _noticeTimer.Stop();
        if (_viewer is { } v)
        {
            // Turns highlight mode off in the viewer before letting go of it. Per the highlight
            // notice, this lets clicks reach the client computer again.
            v.HighlightMode = false;
            v.HighlightDragged -= OnHighlightDragged;
            _viewer = null;
        }
        _client.Dispose();
        // Stopping or disposing a player that has nothing left to play may throw; that is ignored.
        try { _player?.Stop(); _player?.Dispose(); } catch { /* nothing playing */ }
        _player = null;
        _clips.Clear();
        _clipOrder.Clear();
    }

    // ── Host events ──────────────────────────────────────────────────────

    private void OnEvent(TrainingEventInfo e) => OnEvent(e, render: true);

    private void OnEvent(TrainingEventInfo e, bool render)
    {
        _session.Apply(e);

        // Accept returns null for events the feed doesn't show. The trim keeps the view the same
        // size as the feed's own history.
        var line = _feed.Accept(e);
        if (line is not null)
        {
            _feedView.Add(line);
            while (_feedView.Count > _feed.Lines.Count) _feedView.RemoveAt(0);
            FeedList.ScrollIntoView(line);
        }
        Mirror(_chat.Apply(e));

        // A refusal notice is informational and fades. A stopped event is an error notice that
        // stays until the next notice replaces it.
        if (TrainingFeed.IsRawInputRefusal(e))
            ShowNotice(TrainingFeed.RefusalNotice(TrainingWire.Str(e.Data, "reason")), error: false);
        else if (e.Kind == "stopped")
            ShowNotice("Peserta menekan Akhiri sesi. Sesi dan sambungan diakhiri oleh peserta — jangan menyambung ulang tanpa diminta.", error: true, sticky: true);

        if (render) Paint();
    }

    /// <summary>The host's voice arrived — keep it for a transcript line's play button.</summary>
    private void OnAudio(TrainingAudioClip clip)
    {
        // Only a new id is queued, so a repeated id refreshes its bytes without a second queue
        // entry. With 20 ids kept, a 21st evicts the first.
        if (!_clips.ContainsKey(clip.Id)) _clipOrder.Enqueue(clip.Id);
        _clips[clip.Id] = clip.Bytes;
        while (_clipOrder.Count > MaxClips)
        {
            if (_clipOrder.TryDequeue(out var gone)) _clips.Remove(gone);
        }
        // Links the clip to its chat line so the play button can find it by id.
        Mirror(_chat.AttachAudio(clip));
    }

    /// <summary>Keeps the ObservableCollection in the ChatLog's order.</summary>
    private void Mirror((ChatChange Change, int Index) change)
    {
        switch (change.Change)
        {
            case ChatChange.Added:
                _chatView.Add(_chat.Items[change.Index]);
                while (_chatView.Count > _chat.Items.Count) _chatView.RemoveAt(0);
                ChatList.ScrollIntoView(_chatView[^1]);
                break;
            // Updates outside the view's range are ignored, as is any other change kind. The
            // empty-state check below still runs.
            case ChatChange.Updated when change.Index >= 0 && change.Index < _chatView.Count:
                _chatView[change.Index] = _chat.Items[change.Index];
                break;
        }
        ChatEmpty.Visibility = _chatView.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Painting ─────────────────────────────────────────────────────────

    private void Paint()
    {
        // While set, the mode and highlight handlers ignore the changes Paint makes itself. The
        // finally clears it even if painting throws.
        _painting = true;
        try
        {
            var (kind, text) = _session.Status;
            Pill.Set(kind, text);

            bool active = _session.IsActive;
            bool busy = _inFlight > 0;
            // Start and End also wait for in-flight requests. The title box only needs CanStart.
            StartButton.IsEnabled = _session.CanStart && !busy;
            SessionTitle.IsEnabled = _session.CanStart;
            EndButton.IsEnabled = active && !busy;

            foreach (var control in new UIElement[]
                     { ModeSwitch, StepIndex, StepTotal, StepTitle, StepDetail, StepButton,
                       HighlightToggle, HighlightLabel, ClearButton, SayText, SayButton,
                       ChatInput, ChatSend })
                control.IsEnabled = active;
            // When a session can start, the mode switch is enabled even though nothing is active,
            // so the mode can be chosen up front.
            if (_session.CanStart)
                ModeSwitch.IsEnabled = true;

            // Any mode other than "your_turn" shows as the first option.
            ModeSwitch.SelectedIndex = _session.Mode == "your_turn" ? 1 : 0;
            // Drops the toggle when the session ends, so highlight mode can't outlive it.
            if (!active && HighlightToggle.IsChecked == true) HighlightToggle.IsChecked = false;
            if (_viewer is { } v) v.HighlightMode = active && HighlightToggle.IsChecked == true;

            ChatEmpty.Visibility = _chatView.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _painting = false; }
    }

    private void ShowNotice(string text, bool error, bool sticky = false)
    {
        Notice.Text = text;
        // A resource reference keeps the brush following the theme's resource rather than a fixed
        // colour.
        Notice.SetResourceReference(TextBlock.ForegroundProperty, error ? "ErrorDotBrush" : "SubtleBrush");
        Notice.Visibility = Visibility.Visible;
        // Stopping first restarts the countdown, so each new notice gets the full seven seconds.
        _noticeTimer.Stop();
        if (!sticky) _noticeTimer.Start();
    }

    /// <summary>
    /// Sends one request to the host while the buttons wait, and shows a failure as a notice.
    /// Returns the host's answer; null when the panel isn't connected (nothing to send on).
    /// </summary>
    private async Task<TrainingReply?> RunAsync(string what, string op, object? args,
        TimeSpan? timeout = null)
    {
        // When not connected, nothing is sent and no notice is shown. Callers treat null as
        // "nothing happened".
        if (!_session.Connected) return null;
        // Counting before Paint disables Start and End during the wait. The finally undoes it even
        // when the request throws.
        _inFlight++;
        Paint();
        try
        {
            var reply = await _client.RequestAsync(op, args, timeout);
            // Failures are shown here, but the reply is still returned so callers can react to Ok
            // themselves.
            if (!reply.Ok)
                ShowNotice(reply.TimedOut ? $"{what}: host tidak menjawab." : $"{what}: {reply.Error}", error: true);
            return reply;
        }
        finally { _inFlight--; Paint(); }
    }

    /// <summary>
    /// A null delegate, null name or empty name all fall back to "Staf".
    /// </summary>
    private string StaffName => _operatorName?.Invoke() is { Length: > 0 } name ? name : "Staf";

    // ── Controls ─────────────────────────────────────────────────────────

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        var title = SessionTitle.Text.Trim();
        // An empty or whitespace-only title falls back to DefaultTitle.
        if (title.Length == 0) title = DefaultTitle;
        var mode = ModeSwitch.SelectedIndex == 1 ? "your_turn" : "demo";

        var reply = await RunAsync("Gagal memulai", "start",
            new { title, folder = _operatorName() is { Length: > 0 } name ? name : "Pelatih", mode, lang = "id-ID" },
            TimeSpan.FromSeconds(15));
        // The session records the locally trimmed title along with the host's reply data. The
        // Paint after it shows the new state.
        if (reply is { Ok: true })
            _session.ApplyStarted(reply.Data, title);
        Paint();
    }

    private async void End_Click(object sender, RoutedEventArgs e)
    {
        var reason = $"Diakhiri oleh {StaffName} dari aplikasi operator";
        var reply = await RunAsync("Gagal mengakhiri", "end", new { reason });
        if (reply is { Ok: true })
            _session.ApplyEnded();
        Paint();
    }

    private async void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This skips changes made by Paint, changes while no session is active, and a cleared
        // selection (index -1).
        if (_painting || !_session.IsActive || ModeSwitch.SelectedIndex < 0) return;
        var mode = ModeSwitch.SelectedIndex == 1 ? "your_turn" : "demo";
        // Repainting to the session's own mode sends no request.
        if (mode == _session.Mode) return;

        var reply = await RunAsync("Gagal mengganti mode", "mode", new { mode });
        // On failure the session keeps its old mode, and the Paint below snaps the switch back to
        // it.
        if (reply is { Ok: true }) _session.ApplyMode(mode);
        Paint();
    }

    private async void Step_Click(object sender, RoutedEventArgs e)
    {
        var title = StepTitle.Text.Trim();
        if (title.Length == 0)
        {
            ShowNotice("Isi judul langkah dulu.", error: true);
            StepTitle.Focus();
            return;
        }
        // Number and total are optional. Text that is not a number, or a value of zero or less, is
        // sent as null; "3" sends 3 and "0" sends null.
        int? index = int.TryParse(StepIndex.Text.Trim(), out var i) && i > 0 ? i : null;
        int? total = int.TryParse(StepTotal.Text.Trim(), out var tt) && tt > 0 ? tt : null;
        var detail = StepDetail.Text.Trim();

        var reply = await RunAsync("Gagal menampilkan langkah", "overlay",
            new { op = "step", index, total, title, detail = detail.Length == 0 ? null : detail });
        if (reply is { Ok: true })
            ShowNotice($"Langkah {index}{(total is null ? "" : $" dari {total}")} tampil di komputer klien.", error: false);
    }

    private void Highlight_Changed(object sender, RoutedEventArgs e)
    {
        if (_painting) return;
        bool on = HighlightToggle.IsChecked == true;
        if (_viewer is { } v)
        {
            // The toggle may stay checked without an active session; the viewer only highlights
            // while a session is active.
            v.HighlightMode = on && _session.IsActive;
            if (on) ShowNotice("Seret di layar viewer untuk menyorot. Selama Sorot menyala, klik tidak diteruskan ke komputer klien.", error: false);
        }
    }

    private async void OnHighlightDragged(NormalizedPoint a, NormalizedPoint b)
    {
        if (!_session.IsActive) return;
        // Returns null in the two cases the notice below tells apart: an unknown host screen size,
        // or a drag too small to use.
        var rect = TrainingGeometry.DragToHostRect(a, b, _session.ScreenWidth, _session.ScreenHeight, 8);
        if (rect is null)
        {
            ShowNotice(_session.ScreenWidth <= 0
                ? "Ukuran layar host belum diketahui."
                : "Seret lebih lebar untuk menyorot.", error: false);
            return;
        }
        var label = HighlightLabel.Text.Trim();
        var r = rect.Value;
        // The rectangle is in host pixels, as the confirmation notice reports.
        var reply = await RunAsync("Gagal menyorot", "overlay", new
        {
            op = "highlight", x = r.X, y = r.Y, width = r.Width, height = r.Height,
            title = label.Length == 0 ? null : label
        });
        if (reply is { Ok: true })
            ShowNotice($"Disorot: {r.Width}×{r.Height} px di ({r.X}, {r.Y}).", error: false);
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        var reply = await RunAsync("Gagal menghapus sorotan", "clear", new { });
        if (reply is { Ok: true }) ShowNotice("Sorotan dihapus dari layar klien.", error: false);
    }

    /// <summary>Kalimat dibacakan keras di komputer klien; status di bawah tombol memberi tahu hasilnya.</summary>
    private async void Say_Click(object sender, RoutedEventArgs e)
    {
        var text = SayText.Text.Trim();
        if (text.Length == 0)
        {
            SayText.Focus();
            return;
        }
        SayStatus.Visibility = Visibility.Visible;
        SayStatus.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        SayStatus.Text = "Mengucapkan…";

        var reply = await RunAsync("Gagal mengucapkan", "say",
            new { text, mute = true }, TimeSpan.FromSeconds(100));
        // Null means not connected, so no status is left showing.
        if (reply is null)
        {
            SayStatus.Visibility = Visibility.Collapsed;
            return;
        }
        // A failure stays in the status line under the button. RunAsync has already raised a
        // notice as well.
        if (!reply.Ok)
        {
            SayStatus.SetResourceReference(TextBlock.ForegroundProperty, "ErrorDotBrush");
            SayStatus.Text = reply.TimedOut ? "Host tidak menjawab." : $"Gagal: {reply.Error}";
            return;
        }
        // The text is cleared only after a successful reply, so a failed sentence can be sent
        // again.
        SayText.Text = "";
        SayStatus.Text = TrainingWire.Bool(reply.Data, "muted") == true
            ? "Tidak terdengar — suara dibisukan peserta (teksnya tetap masuk obrolan)."
            : "Diucapkan di komputer klien.";
    }

    private async void ChatSend_Click(object sender, RoutedEventArgs e) => await SendChatAsync();

    private async void ChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled keeps the text box from processing the key itself.
        e.Handled = true;
        await SendChatAsync();
    }

    private async Task SendChatAsync()
    {
        var text = ChatInput.Text.Trim();
        if (text.Length == 0) return;
        var reply = await RunAsync("Pesan tidak terkirim", "chat",
            new { text, author = "operator", folder = StaffName });
        if (reply is { Ok: true })
        {
            ChatInput.Text = "";
            ChatInput.Focus();
        }
    }

    /// <summary>Plays the voice clip kept for a chat line.</summary>
    private void PlayVoice_Click(object sender, RoutedEventArgs e)
    {
        // Only a play button whose DataContext is a chat item with an audio id does anything.
        if (sender is not FrameworkElement { DataContext: ChatItem { AudioId: { } id } }) return;
        // The clip may have been evicted by the 20-clip bound, or cleared on teardown.
        if (!_clips.TryGetValue(id, out var wav))
        {
            ShowNotice("Rekaman ini sudah tidak tersimpan di panel.", error: false);
            return;
        }
        // Stream straight from memory.
        try
        {
            // Stops and releases the previous player, so only one clip plays at a time.
            _player?.Stop();
            _player?.Dispose();
            // Plays from the kept bytes without writing a file. Play returns while the sound
            // continues.
            _player = new SoundPlayer(new MemoryStream(wav));
            _player.Play();
        }
        catch (Exception ex) { ShowNotice($"Tidak bisa memutar rekaman: {ex.Message}", error: true); }
    }
}

/*
 * Draws one remote screen and sends the operator's mouse and keys back over an IControllerLink.
 * Link events are moved onto the dispatcher. Binary messages become either a whole JPEG picture or
 * tiles painted into one WriteableBitmap, with one frame request after a gap. Mouse points are
 * mapped to normalized host coordinates through that picture's size, so no input goes out before
 * the first frame. In highlight mode, drags raise HighlightDragged instead of sending input, and
 * the training window is created on demand and told when the viewer closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Melromex.Shared;
using Melromex.Ui.Wpf;

namespace Melromex.Controller;

/// <summary>
/// One remote screen: frames from the link drawn into one picture, the mouse and keys sent back,
/// and the training panel beside it.
/// </summary>
public partial class ViewerWindow : Window
{
    private readonly IControllerLink _link;
    private readonly string _label;
    private readonly Func<string?> _operatorName;
    private readonly TileSequence _tiles = new();
    /// <summary>The picture tile frames are drawn into; replaced by every whole frame.</summary>
    private WriteableBitmap? _picture;
    /// <summary>A resync was asked for and no full frame has come since.</summary>
    private bool _resyncAsked;
    /// <summary>
    /// The open training window, or null; one per viewer.
    /// </summary>
    private TrainingWindow? _training;
    /// <summary>
    /// Surface point where a highlight drag began; set only while the drag is in progress.
    /// </summary>
    private Point? _dragStart;

    /// <summary>While on, drags become highlights and no mouse input is sent.</summary>
    public bool HighlightMode { get; set; }

    /// <summary>A drag in highlight mode, from one point of the picture to another.</summary>
    public event Action<NormalizedPoint, NormalizedPoint>? HighlightDragged;

    public ViewerWindow(IControllerLink link, string label, Func<string?> operatorName)
    {
        InitializeComponent();
        _link = link;
        _label = label;
        _operatorName = operatorName;
        Title = $"{label} — Melromex";
        TitleBar.Follow(this);

        // The link raises these from its receive loop, off the UI thread, so every handler goes
        // through the dispatcher before touching controls.
        link.OnBinary += data => Dispatcher.BeginInvoke(() => ShowFrame(data));
        link.OnReconnecting += () => Dispatcher.BeginInvoke(() => Say("Connection interrupted — reconnecting…"));
        link.OnText += text =>
        {
            // Matches the "connected" that the connection raises after a successful redial, which
            // clears the reconnecting notice.
            if (text.Contains("\"connected\"", StringComparison.Ordinal)) Dispatcher.BeginInvoke(() => Say(""));
        };
        link.OnSessionLost += () => Dispatcher.BeginInvoke(() => Say("The session has ended. Close this window."));
        // A fresh whole frame, since frames sent before this window listened are gone.
        Loaded += (_, _) => { Send(new FrameRequest()); Surface.Focus(); };
        Closed += (_, _) => _training?.OnViewerClosed();
    }

    private void Say(string text) => Notice.Text = text;

    /// <summary>
    /// Async void, so send failures are logged here rather than escaping onto the dispatcher.
    /// </summary>
    private async void Send(object message)
    {
        try { await _link.SendJsonAsync(message); }
        catch (Exception e) { ControllerLog.Append("viewer-send", e.Message); }
    }

    // ── frames ──

    private void ShowFrame(byte[] data)
    {
        var tiles = TileFrame.Parse(data);
        if (tiles is null)
        {
            // A plain JPEG is the whole picture.
            if (Decode(data) is not { } whole) return;
            _picture = new WriteableBitmap(whole);
            Screen.Source = _picture;
            return;
        }
        // Accept reports whether this sequence number left a gap since the last frame.
        bool holes = _tiles.Accept(tiles.Seq, tiles.Full);
        // A changed screen size replaces the picture; the tiles of this frame then paint onto a
        // blank bitmap.
        if (_picture is null || _picture.PixelWidth != tiles.Width || _picture.PixelHeight != tiles.Height)
        {
            _picture = new WriteableBitmap(tiles.Width, tiles.Height, 96, 96, PixelFormats.Bgra32, null);
            Screen.Source = _picture;
        }
        foreach (var r in tiles.Rects)
        {
            if (Decode(r.Jpeg.ToArray()) is not { } rect) continue;
            // Each tile is cropped to the smaller of its decoded and declared sizes; a 64×70
            // decode declared as 64×64 writes 64×64. The stride stays the decoded width times four
            // Bgra32 bytes.
            int w = Math.Min(rect.PixelWidth, r.Width), h = Math.Min(rect.PixelHeight, r.Height);
            var pixels = new byte[rect.PixelWidth * 4 * rect.PixelHeight];
            rect.CopyPixels(pixels, rect.PixelWidth * 4, 0);
            _picture.WritePixels(new Int32Rect(r.X, r.Y, w, h), pixels, rect.PixelWidth * 4, 0);
        }
        // A full frame repaints everything, so it clears the pending resync and a later gap may
        // ask again.
        if (tiles.Full) _resyncAsked = false;
        // A skipped frame leaves holes in the picture until a full one arrives: ask once.
        else if (holes && !_resyncAsked)
        {
            _resyncAsked = true;
            Send(new FrameRequest());
        }
    }

    private static BitmapSource? Decode(byte[] jpeg)
    {
        try
        {
            // OnLoad reads the stream during Create; converting to Bgra32 matches the picture's
            // pixel format for WritePixels.
            var frame = BitmapFrame.Create(new MemoryStream(jpeg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            return new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        }
        catch { return null; }
    }

    // ── mouse ──

    private NormalizedPoint? ToScreen(Point p) => _picture is null ? null
        : Viewport.ClickToNormalized((int)p.X, (int)p.Y, (int)Surface.ActualWidth, (int)Surface.ActualHeight,
            _picture.PixelWidth, _picture.PixelHeight);

    /// <summary>False, with a notice, while the host says it cannot take input.</summary>
    private bool InputAllowed()
    {
        // Null means the host has not said, and that still allows input; only an explicit false
        // blocks it.
        if (_link.LastInputAvailable != false) return true;
        Say("The host is not accepting input right now; nothing was sent.");
        return false;
    }

    private static string ButtonName(MouseButton b) => b switch
    {
        MouseButton.Right => "right",
        MouseButton.Middle => "middle",
        _ => "left",
    };

    private void Surface_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Surface.Focus();
        var at = e.GetPosition(Surface);
        if (HighlightMode)
        {
            _dragStart = at;
            Surface.CaptureMouse();
            return;
        }
        // Nothing is sent until a picture exists, since ToScreen needs its size.
        if (ToScreen(at) is { } p && InputAllowed()) Send(new InputMessage("down", p.X, p.Y, ButtonName(e.ChangedButton)));
    }

    private void Surface_MouseMove(object sender, MouseEventArgs e)
    {
        var at = e.GetPosition(Surface);
        if (_dragStart is { } start)
        {
            Canvas.SetLeft(DragBox, Math.Min(start.X, at.X));
            Canvas.SetTop(DragBox, Math.Min(start.Y, at.Y));
            DragBox.Width = Math.Abs(at.X - start.X);
            DragBox.Height = Math.Abs(at.Y - start.Y);
            DragBox.Visibility = Visibility.Visible;
            return;
        }
        // Moves go out only while the left or right button is held; plain hovering sends nothing.
        if (HighlightMode || e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed) return;
        // Checks availability without InputAllowed's notice, so each move of a blocked drag does
        // not rewrite the notice.
        if (ToScreen(at) is { } p && _link.LastInputAvailable != false)
            Send(new InputMessage("move", p.X, p.Y, e.RightButton == MouseButtonState.Pressed ? "right" : "left"));
    }

    private void Surface_MouseUp(object sender, MouseButtonEventArgs e)
    {
        var at = e.GetPosition(Surface);
        if (_dragStart is { } start)
        {
            _dragStart = null;
            Surface.ReleaseMouseCapture();
            DragBox.Visibility = Visibility.Collapsed;
            // Both ends are mapped only if a picture exists; otherwise the drag is dropped
            // silently.
            if (ToScreen(start) is { } a && ToScreen(at) is { } b) HighlightDragged?.Invoke(a, b);
            return;
        }
        if (HighlightMode) return;
        if (ToScreen(at) is { } p && InputAllowed()) Send(new InputMessage("up", p.X, p.Y, ButtonName(e.ChangedButton)));
    }

    // ── keys ──

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!Surface.IsKeyboardFocusWithin) return;
        // With Alt held, WPF reports Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier pressed alone sends nothing; it travels only in the modifiers list of a later
        // key.
        if (KeyWire.IsModifierKey(key)) return;
        var modifiers = KeyWire.ModifiersToWire(Keyboard.Modifiers);
        // Named keys, and combinations with a modifier other than Shift, go by name; plain
        // characters come through TextInput as text.
        bool byName = KeyWire.IsNamedNonChar(key) || modifiers.Any(m => m != "shift");
        // Ctrl+C goes by name, while Shift+A goes through TextInput as "A". Marking the key
        // handled only when sent by name leaves plain characters to produce TextInput.
        if (!byName || KeyWire.ToWire(key) is not { } wire) return;
        e.Handled = true;
        if (InputAllowed()) Send(new KeyInput("key", "", wire, modifiers));
    }

    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Control characters are not sent as text.
        if (!Surface.IsKeyboardFocusWithin || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        e.Handled = true;
        if (InputAllowed()) Send(new KeyInput("text", e.Text, "", []));
    }

    // ── training ──

    private void Training_Click(object sender, RoutedEventArgs e)
    {
        if (_training is null)
        {
            // The null-forgiving call passes the operator's name on as it is, null included.
            _training = new TrainingWindow(_link, this, _label, () => _operatorName()!) { Owner = this };
            _training.Closed += (_, _) => _training = null;
        }
        _training.Show();
        _training.Activate();
    }
}

/*
 * Main operator window: builds OperatorState from settings, host book and session store, and swaps
 * tab views into TabHost as the nav buttons change. Go is the single route for changing tab, and
 * Refresh reruns it to rebuild views that depend on sign-in. Session resume and host refreshes run
 * fire-and-forget through QuietlyAsync, which logs failures. The topbar's session chips are
 * redrawn from OpenSessions on each Changed event, and all sessions close when the window closes,
 * the state's session ends or the operator signs out.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Melromex.Ui.Wpf;

namespace Melromex.Controller;

public partial class MainWindow : Window
{
    public OperatorState State { get; }
    public OpenSessions Sessions { get; } = new();

    public static string VersionText =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "dev";

    public Tab Current { get; private set; } = Tab.HostId;
    /// <summary>
    /// One instance reused across visits, while the Devices and Profile views are rebuilt on each
    /// Go.
    /// </summary>
    private readonly Cards.HostIdView _hostId;
    /// <summary>
    /// Set while Go changes IsChecked so Nav_Checked does not call Go again.
    /// </summary>
    private bool _navigating;

    public MainWindow(ControllerSettings settings, HostBook? hosts = null, SessionStore? session = null)
    {
        InitializeComponent();
        State = new OperatorState(
            settings,
            hosts ?? HostBookFile.Open(),
            session ?? (hosts == null ? SessionFile.Open() : SessionStore.InMemory()));
        State.Start();
        Subtitle.Text = $"Operator  ·  v{VersionText}";
        // Clamped to the work area less 24 but never below MinHeight: work area 700, MinHeight
        // 600, Height 900 gives min(900, max(600, 676)) = 676.
        Height = Math.Min(Height, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 24));
        TitleBar.Follow(this);
        PaintThemeToggle();
        Theme.Changed += PaintThemeToggle;
        // Unsubscribed on close so theme changes no longer repaint a closed window.
        Closed += (_, _) => Theme.Changed -= PaintThemeToggle;
        Sessions.Changed += PaintSessions;
        // Read each time it is called, so it follows later sign-in and sign-out.
        Sessions.OperatorName = () => State.SignedIn ? State.DisplayName : null;
        Closed += (_, _) => Sessions.CloseAll();
        _hostId = new Cards.HostIdView(this);
        Go(Tab.HostId);
        // SessionEnded may fire off the UI thread, hence OnUi.
        State.SessionEnded += () => OnUi(() => { Sessions.CloseAll(); Refresh(); });
        Loaded += async (_, _) => await QuietlyAsync("session-resume", State.ResumeAsync);
        // Re-checked on focus, not just at startup, so hosts that came online since show up.
        Activated += async (_, _) => await QuietlyAsync("host-refresh", State.RefreshHostsAsync);
    }

    /// <summary>Background refreshes call back off the UI thread.</summary>
    private void OnUi(Action act)
    {
        if (Dispatcher.CheckAccess()) act();
        else Dispatcher.BeginInvoke(act);
    }

    /// <summary>
    /// A fire-and-forget from an event handler can outlive the window it was started on.
    /// Its fault is logged here instead of going unobserved.
    /// </summary>
    private static async Task QuietlyAsync(string what, Func<Task> work)
    {
        try { await work(); }
        catch (Exception e) { ControllerLog.Append(what, e.Message); }
    }

    public void Go(Tab tab)
    {
        Current = tab;
        _navigating = true;
        try
        {
            NavHostId.IsChecked = tab == Tab.HostId;
            NavDevices.IsChecked = tab == Tab.Devices;
            NavProfile.IsChecked = tab == Tab.Profile;
        }
        finally { _navigating = false; }

        // A signed-out operator gets a sign-in card in place of Devices or Profile.
        TabHost.Content = tab switch
        {
            Tab.Devices => State.SignedIn ? new Cards.DevicesView(this) : new Cards.SignInView(this,
                "Devices", "Sign in with your Melromex Console staff account to see your devices."),
            Tab.Profile => State.SignedIn ? new Cards.ProfileView(this) : new Cards.SignInView(this,
                "Profile", "Sign in with your Melromex Console staff account."),
            _ => _hostId,
        };
        // Runs on every HostId visit, including each Refresh while that tab is shown.
        if (tab == Tab.HostId)
            _ = QuietlyAsync("host-refresh", State.RefreshHostsAsync);
    }

    /// <summary>Re-paints the current tab after state changes.</summary>
    public void Refresh() => Go(Current);

    /// <summary>Signs out and re-paints the current tab.</summary>
    public void SignOut()
    {
        // Sessions are closed before the sign-out starts.
        Sessions.CloseAll();
        _ = QuietlyAsync("sign-out", State.SignOutAsync);
        Refresh();
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (_navigating) return;
        // Any sender other than NavDevices or NavProfile maps to HostId.
        Go(sender == NavDevices ? Tab.Devices :
           sender == NavProfile ? Tab.Profile : Tab.HostId);
    }

    /// <summary>One mini button per live session in the topbar.</summary>
    private void PaintSessions()
    {
        // Rebuilt from scratch on every change.
        SessionChips.Children.Clear();
        var items = Sessions.Items;
        SessionsBar.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Three sessions read "3 sessions open (max 8)"; a single one omits the cap.
        SessionsCaption.Text = items.Count == 1 ? "1 session open" : $"{items.Count} sessions open (max {OpenSessions.Max})";
        foreach (var s in items)
        {
            var b = new Button
            {
                Content = s.Label, Margin = new Thickness(0, 0, 0, 0),
                ToolTip = "Show " + s.Label,
            };
            b.SetResourceReference(StyleProperty, "GhostButton");
            AutomationProperties.SetAutomationId(b, $"Session:{s.Key}");
            AutomationProperties.SetName(b, "Session " + s.Label);
            // Focus restores a minimized viewer before showing and activating it.
            b.Click += (_, _) => OpenSessions.Focus(s);

            // Each session chip has its own end button.
            var x = new Button
            {
                Width = 40, Height = 40, Margin = new Thickness(2, 0, 10, 8),
                ToolTip = "End session with " + s.Label,
            };
            x.SetResourceReference(StyleProperty, "GhostIconButton");
            MelromexUi.SetGlyph(x, "\uE711");
            AutomationProperties.SetAutomationId(x, $"EndSession:{s.Key}");
            AutomationProperties.SetName(x, "End session " + s.Label);
            // Through the viewer's normal close path, so the session is released as usual.
            x.Click += (_, _) => s.Viewer.Close();

            var pair = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Replaces the margin set in the initializer.
            b.Margin = new Thickness(0, 0, 0, 8);
            pair.Children.Add(b);
            pair.Children.Add(x);
            SessionChips.Children.Add(pair);
        }
    }

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Flips the theme and saves it before applying it.
        State.Settings.Theme = Theme.IsDark ? "light" : "dark";
        State.Settings.Save();
        Theme.Apply(State.Settings.Theme);
    }

    /// <summary>Glyph and tooltip follow the current theme.</summary>
    private void PaintThemeToggle()
    {
        MelromexUi.SetGlyph(ThemeToggle, Theme.IsDark ? "\uE706" : "\uE708");
        ThemeToggle.ToolTip = Theme.IsDark ? "Switch to light theme" : "Switch to dark theme";
    }

}

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Melromex.Controller.Training;
using Melromex.Shared;
using Melromex.Shared.Lan;

namespace Melromex.Controller.Cards {
    /// <summary>
    /// The Host ID tab, open to signed-out users too: a host id dials the relay, a LAN address
    /// dials the host directly; below, the saved and the recent hosts.
    /// </summary>
    public partial class HostIdView : UserControl {
        readonly MainWindow _shell;
        /// <summary>
        /// Reads the password from whichever box CardKit.WireReveal wired up.
        /// </summary>
        readonly Func<string> _password;

        OperatorState State => _shell.State;

        public HostIdView(MainWindow shell) {
            InitializeComponent();
            _shell = shell;
            _password = CardKit.WireReveal(Password, PasswordShown, Eye);
            foreach (var field in new UIElement[] { HostField, Password, PasswordShown, SaveName }) {
                // Enter in any of these fields acts like Connect.
                CardKit.OnEnter(field, Connect);
            }
            // One instance lives as long as the main window, so it listens for as long.
            State.HostsChanged += () => {
                if (Dispatcher.CheckAccess()) PaintHosts();
                else Dispatcher.BeginInvoke(PaintHosts);
            };
            PaintHosts();
        }

        /// <summary>
        /// Built anew on each read; these are disabled while a connection is dialled.
        /// </summary>
        UIElement[] Fields => new UIElement[] { HostField, Password, PasswordShown, Eye, SaveName, Connect };

        void Say(string message, bool error = false) =>
            CardKit.Status(Status, message, error ? "ErrorDotBrush" : "SubtleBrush");

        void PaintHosts() {
            SavedList.Children.Clear();
            foreach (var entry in State.Hosts.Saved) SavedList.Children.Add(Row(entry, saved: true));
            SavedEmpty.Visibility = SavedList.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RecentList.Children.Clear();
            foreach (var entry in State.Hosts.Recent) RecentList.Children.Add(Row(entry, saved: false));
            RecentEmpty.Visibility = RecentList.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        UIElement Row(HostEntry entry, bool saved) {
            var connect = new Button {
                Content = saved ? $"{entry.Title}  ·  {entry.DisplayId}" : entry.DisplayId,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                ToolTip = "Connect to " + entry.Title,
            };
            connect.SetResourceReference(StyleProperty, "GhostButton");
            connect.Click += async (_, _) => {
                // A saved password that opens here connects at once; otherwise the id is filled in.
                if (OperatorState.SavedPassword(entry) is { Length: > 0 } password) {
                    await ConnectAsync(entry.HostId, password, null, entry.Title);
                    return;
                }
                HostField.Text = entry.DisplayId;
                Password.Focus();
            };
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            if (saved) {
                var forget = new Button { Content = "Forget", Margin = new Thickness(8, 0, 0, 0), ToolTip = "Forget " + entry.Title };
                forget.SetResourceReference(StyleProperty, "GhostButton");
                // The list repaints through HostsChanged; only a refusal is shown here.
                forget.Click += async (_, _) => {
                    var refusal = await State.ForgetHostAsync(entry);
                    if (refusal is not null) Say(refusal, error: true);
                };
                DockPanel.SetDock(forget, Dock.Right);
                row.Children.Add(forget);
            }
            row.Children.Add(connect);
            return row;
        }

        async void Connect_Click(object sender, RoutedEventArgs e) {
            var name = SaveName.Text.Trim();
            await ConnectAsync(HostField.Text.Trim(), _password(), name.Length == 0 ? null : name, null);
        }

        async Task ConnectAsync(string target, string password, string? saveAs, string? label) {
            if (target.Length == 0 || password.Length == 0) {
                Say("Enter a host ID or a LAN address, and its password.", error: true);
                return;
            }
            // A target that parses as a LAN address is never treated as a host id.
            bool lan = LanEndpoint.TryParseTarget(target, out var address);
            var key = lan ? address!.ToString() : HostBook.Digits(target);
            if (key.Length == 0) {
                Say("That is neither a host ID nor a LAN address.", error: true);
                return;
            }
            if (_shell.Sessions.TryFocus(key)) return;
            if (_shell.Sessions.IsFull) {
                Say($"At most {OpenSessions.Max} sessions can be open at once. Close one first.", error: true);
                return;
            }

            // The finally re-enables the fields on every exit, early returns included.
            CardKit.SetEnabled(false, Fields);
            Say("Connecting…");
            try {
                if (lan) {
                    // Null covers both a silent address and a wrong password after five seconds.
                    var direct = await LanConnection.ConnectAsync(address!, LanEndpoint.DefaultPort, password, TimeSpan.FromSeconds(5));
                    if (direct is null) {
                        Say("No answer from that address, or the password is wrong.", error: true);
                        return;
                    }
                    // The session is opened before its receive loop starts, so no message arrives
                    // before a viewer is there.
                    _shell.Sessions.Open(key, label ?? key, direct);
                    _ = direct.ReceiveLoopAsync();
                } else {
                    var dial = await ControllerConnection.ConnectAsync(State.Settings.RelayUrl, new ConnectMessage(key, password));
                    if (dial.Link is null) {
                        Say(SessionRequestRows.ConnectError(dial.Refusal ?? ""), error: true);
                        return;
                    }
                    OpenRelay(_shell, key, label ?? SessionRequestRows.SpacedId(key), dial.Link);
                }
                // Only after a successful connect are the password and save name cleared; the host
                // field keeps its text.
                Say("");
                Password.Password = "";
                PasswordShown.Text = "";
                SaveName.Text = "";
                // Only a host id is a host the book keeps; a LAN address is not one.
                if (!lan) await State.HostConnectedAsync(key, password, saveAs);
            } finally {
                CardKit.SetEnabled(true, Fields);
            }
        }

        /// <summary>
        /// Opens a relay session: the LAN path wraps it, the viewer listens, and only then do the
        /// relay's messages start to flow and the LAN path is asked for.
        /// </summary>
        internal static void OpenRelay(MainWindow shell, string key, string label, ControllerConnection relay) {
            // This order lets the viewer listen before the relay's messages flow, and the LAN path
            // is asked for last.
            var link = new LanPathLink(relay);
            shell.Sessions.Open(key, label, link);
            _ = relay.ReceiveLoopAsync();
            link.Start();
        }
    }
}

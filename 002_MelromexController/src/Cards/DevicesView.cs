using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Melromex.Controller.Training;
using Melromex.Shared;
using Melromex.Ui.Wpf;

namespace Melromex.Controller.Cards {
    /// <summary>
    /// The signed-in operator's devices — search, filter, sort, pages, connect — and below them
    /// the session-request inbox.
    /// </summary>
    public partial class DevicesView : UserControl {
        /// <summary>
        /// The shell owns the operator state; this view only reads it and writes it back through
        /// the shell.
        /// </summary>
        readonly MainWindow _shell;
        /// <summary>True while the controls are being set from the state, so their events stay quiet.</summary>
        bool _painting;

        OperatorState State => _shell.State;

        public DevicesView(MainWindow shell) {
            InitializeComponent();
            _shell = shell;
            // Setting the text and the selection raises TextChanged and SelectionChanged, so the
            // flag keeps those handlers from writing the same values back.
            _painting = true;
            SearchBox.Text = State.Search;
            FilterBox.SelectedIndex = State.Filter;
            _painting = false;
            PaintSort();
            PaintDevices();
            // Loaded and Unloaded can each fire more than once, so subscribing here and
            // unsubscribing in Unloaded keeps one handler per time the view is shown; each showing
            // also reloads.
            Loaded += async (_, _) => {
                State.StatusChanged += OnStatusChanged;
                PaintStatus();
                await LoadAsync();
            };
            Unloaded += (_, _) => State.StatusChanged -= OnStatusChanged;
        }

        /// <summary>
        /// StatusChanged may be raised off the UI thread, so painting is sent to the dispatcher
        /// when needed.
        /// </summary>
        void OnStatusChanged() {
            if (Dispatcher.CheckAccess()) PaintStatus();
            else Dispatcher.BeginInvoke(PaintStatus);
        }

        void PaintStatus() => StatusLine.Set(State.Status.Kind, State.Status.Text);

        async Task LoadAsync() {
            var api = State.Api;
            if (api is null) return;
            State.SetStatus(StatusKind.Busy, "Loading devices…");
            try {
                var devices = await api.ListDevicesAsync();
                // A sign-out or sign-in during the await swaps the API object, so a list from the
                // old session is dropped unpainted.
                if (!ReferenceEquals(api, State.Api)) return;
                State.Devices = devices;
                State.SetStatus(StatusKind.Live, devices.Count == 1 ? "1 device" : $"{devices.Count} devices");
            } catch (Exception e) {
                State.SetStatus(StatusKind.Error, "Could not load the devices: " + e.Message);
                // A list refused because the session ended sends the shell back to sign-in.
                if (await State.ConfirmSessionAsync() == SessionCheck.Ended) {
                    _shell.Refresh();
                    return;
                }
            }
            // Also reached after a failure that did not end the session: the previous list is
            // painted again, then the inbox loads.
            PaintDevices();
            await LoadRequestsAsync();
        }

        void PaintDevices() {
            DeviceList.Children.Clear();
            foreach (var device in State.CurrentPage()) DeviceList.Children.Add(DeviceRow(device));
            Empty.Visibility = DeviceList.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Page is zero-based and shown one-based: Page 0 of 3 shows "Page 1 of 3". With no
            // pages, Next stays off because Page 0 is not below -1.
            PageText.Text = $"Page {State.Page + 1} of {State.PageCount}";
            Prev.IsEnabled = State.Page > 0;
            Next.IsEnabled = State.Page < State.PageCount - 1;
        }

        UIElement DeviceRow(DeviceEntry d) {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = d.Name, FontWeight = FontWeights.SemiBold });
            var seen = d.Online ? "Online" : "Offline · last seen " + OperatorState.LastSeen(d.LastSeenAt);
            // Empty parts are dropped so no separator dangles: an offline device with no client
            // name shows only the last-seen text and the OS.
            var meta = new TextBlock { Text = string.Join("  ·  ", new[] { seen, d.ClientName, d.Os }.Where(p => !string.IsNullOrEmpty(p))), TextWrapping = TextWrapping.Wrap };
            meta.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            text.Children.Add(meta);
            if (d.Personal) {
                // A customer's own machine must never look like one of the office's.
                var owner = new TextBlock { Text = $"Personal device of {d.OwnerName}", TextWrapping = TextWrapping.Wrap };
                owner.SetResourceReference(TextBlock.ForegroundProperty, "ErrorDotBrush");
                text.Children.Add(owner);
            }
            // Offline devices cannot be connected to.
            var connect = new Button { Content = "Connect", IsEnabled = d.Online, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The device name is in the spoken name so rows differ for screen readers.
            AutomationProperties.SetName(connect, "Connect to " + d.Name);
            connect.Click += async (_, _) => await ConnectDeviceAsync(d.Id, d.Name);
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            // Docked children must come before the text, which as the last child fills what is
            // left.
            DockPanel.SetDock(connect, Dock.Right);
            row.Children.Add(connect);
            row.Children.Add(text);
            return row;
        }

        /// <summary>
        /// The "device:" prefix keeps device sessions apart from host-id sessions, and a second
        /// connect to the same device focuses the open one.
        /// </summary>
        async Task ConnectDeviceAsync(long deviceId, string label) {
            var key = "device:" + deviceId;
            if (_shell.Sessions.TryFocus(key)) return;
            // Checked before asking the server, so no grant is requested that could not be opened.
            if (_shell.Sessions.IsFull) {
                State.SetStatus(StatusKind.Error, $"At most {OpenSessions.Max} sessions can be open at once.");
                return;
            }
            var api = State.Api;
            if (api is null) return;
            State.SetStatus(StatusKind.Busy, $"Connecting to {label}…");
            SessionGrant? grant;
            try { grant = await api.RequestSessionAsync(deviceId); }
            catch (Exception e) { State.SetStatus(StatusKind.Error, "Could not ask for a session: " + e.Message); return; }
            if (grant is null) {
                State.SetStatus(StatusKind.Error, $"{label} cannot take a session now.");
                return;
            }
            // A relay named in the grant wins; an empty one falls back to the configured relay.
            var relay = string.IsNullOrEmpty(grant.RelayUrl) ? State.Settings.RelayUrl : grant.RelayUrl;
            var dial = await ControllerConnection.ConnectAsync(relay, ControllerConnection.GrantConnect(grant));
            if (dial.Link is null) {
                State.SetStatus(StatusKind.Error, SessionRequestRows.ConnectError(dial.Refusal ?? ""));
                return;
            }
            HostIdView.OpenRelay(_shell, key, label, dial.Link);
            State.SetStatus(StatusKind.Live, $"Connected to {label}");
        }

        // ── the session-request inbox ──

        void SayRequest(string message, bool error = false) =>
            CardKit.Status(RequestStatus, message, error ? "ErrorDotBrush" : "SubtleBrush");

        async Task LoadRequestsAsync() {
            var api = State.Api;
            if (api is null) return;
            try {
                // The inbox is cleared only after the fetch succeeds; on failure the old rows
                // stay.
                var rows = SessionRequestRows.ToRows(await api.ListSessionRequestsAsync());
                RequestList.Children.Clear();
                foreach (var row in rows) RequestList.Children.Add(RequestRow(row));
                RequestsEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            } catch (Exception e) {
                SayRequest("Gagal memuat permintaan: " + e.Message, error: true);
            }
        }

        UIElement RequestRow(SessionRequestRow r) {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = r.Title, FontWeight = FontWeights.SemiBold });
            var meta = new TextBlock { Text = r.Meta, TextWrapping = TextWrapping.Wrap };
            meta.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            text.Children.Add(meta);
            var claim = new Button { Content = "Ambil", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            claim.Click += async (_, _) => await ClaimAsync(r);
            var close = new Button { Content = "Tutup", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            close.Click += async (_, _) => await CloseAsync(r);
            AutomationProperties.SetName(text, r.Automation);
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            // Close is added first, so it sits rightmost with Claim to its left.
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(claim, Dock.Right);
            row.Children.Add(close);
            row.Children.Add(claim);
            row.Children.Add(text);
            return row;
        }

        async Task ClaimAsync(SessionRequestRow r) {
            var api = State.Api;
            if (api is null) return;
            SayRequest("Mengambil permintaan…");
            var plan = SessionRequestRows.Plan(await api.ClaimSessionRequestAsync(r.Id));
            switch (plan.Route) {
                case ConnectRoute.Device:
                    // The device route reports in the main status line, so the inbox line is
                    // cleared.
                    SayRequest("");
                    await ConnectDeviceAsync(plan.DeviceId!.Value, plan.Label ?? r.Title);
                    break;
                case ConnectRoute.Classic:
                    // A classic claim is keyed by host id, the same key the Host ID tab uses, so
                    // an open session is focused instead.
                    var key = plan.HostId!;
                    if (_shell.Sessions.TryFocus(key)) break;
                    if (_shell.Sessions.IsFull) {
                        SayRequest($"Paling banyak {OpenSessions.Max} sesi terbuka sekaligus.", error: true);
                        break;
                    }
                    var dial = await ControllerConnection.ConnectAsync(State.Settings.RelayUrl, new JoinTokenConnect(key, plan.JoinToken!));
                    if (dial.Link is null) {
                        SayRequest(SessionRequestRows.ConnectError(dial.Refusal ?? ""), error: true);
                        break;
                    }
                    SayRequest("");
                    HostIdView.OpenRelay(_shell, key, plan.Label ?? r.Title, dial.Link);
                    break;
                default:
                    SayRequest(plan.Error ?? "", error: true);
                    break;
            }
            // Reloaded after every route so a claimed request leaves the list.
            await LoadRequestsAsync();
        }

        async Task CloseAsync(SessionRequestRow r) {
            var api = State.Api;
            if (api is null) return;
            var refusal = await api.CloseSessionRequestAsync(r.Id);
            // A null refusal means the request was closed.
            SayRequest(refusal is null ? $"{r.Title} ditutup." : "Gagal menutup: " + refusal, error: refusal is not null);
            await LoadRequestsAsync();
        }

        // ── the list's controls ──

        void Search_Changed(object sender, TextChangedEventArgs e) {
            if (_painting) return;
            State.Search = SearchBox.Text.Trim();
            PaintDevices();
        }

        void Filter_Changed(object sender, SelectionChangedEventArgs e) {
            // SelectedIndex is -1 while the selection is cleared, which is no filter value.
            if (_painting || FilterBox.SelectedIndex < 0) return;
            State.Filter = FilterBox.SelectedIndex;
            PaintDevices();
        }

        void Sort_Click(object sender, RoutedEventArgs e) {
            // Cycles Recent → Name → Client → Recent; any other value restarts at Recent.
            State.Sort = State.Sort switch { SortMode.Recent => SortMode.Name, SortMode.Name => SortMode.Client, _ => SortMode.Recent };
            PaintSort();
            PaintDevices();
        }

        void PaintSort() => SortButton.Content = "Sort: " + OperatorState.SortLabel(State.Sort);

        /// <summary>
        /// PaintDevices disables these at the ends, which keeps Page in range.
        /// </summary>
        void Prev_Click(object sender, RoutedEventArgs e) { State.Page--; PaintDevices(); }

        void Next_Click(object sender, RoutedEventArgs e) { State.Page++; PaintDevices(); }

        async void Reload_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        async void ReloadRequests_Click(object sender, RoutedEventArgs e) => await LoadRequestsAsync();
    }
}

using System.Net.Http;

using Melromex.Shared;
using Melromex.Ui.Wpf;

namespace Melromex.Controller;

/// <summary>
/// The operator's session stripped of the screens that walk it — the part the
/// automated suite drives without a window. Calls the real API against a server.
/// </summary>
public sealed class OperatorState
{
    /// <summary>Devices per page of the list — the cap, so a page never grows.</summary>
    public const int PageSize = 8;

    /// <summary>Shown at sign-in when the server ended the session.</summary>
    public const string SessionEndedNote = "Your session ended. Sign in again.";

    /// <summary>How often the saved-host book is pulled while the app runs — the bound
    /// on picking up a device another operator enrolled.</summary>
    public const long PullEveryMs = 30_000;

    /// <summary>
    /// Neither store may be null: the defaults keep the session in memory only, so a state built
    /// without a real store never writes to disk.
    /// </summary>
    public OperatorState(ControllerSettings settings, HostBook? hosts = null, SessionStore? session = null)
    {
        Settings = settings;
        Hosts = hosts ?? HostBook.InMemory();
        Session = session ?? SessionStore.InMemory();
    }

    /// <summary>The settings this session dials, so the next sign-in prefills from them.</summary>
    public ControllerSettings Settings { get; }

    /// <summary>Builds the API client for <c>ControllerSettings.ApiBase</c>;
    /// swapped out under a fake server.</summary>
    public Func<string, SupportApiClient> ApiFactory { get; set; } =
        baseUrl => new SupportApiClient(baseUrl);

    /// <summary>The current time in Unix milliseconds; swapped out under test.</summary>
    public Func<long> Clock { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Null means signed out; every async step captures this first and compares it by reference
    /// after its await, so an answer from a session that ended or was replaced meanwhile changes
    /// nothing.
    /// </summary>
    public SupportApiClient? Api { get; set; }

    /// <summary>Whether a session is open.</summary>
    public bool SignedIn => Api is not null;

    /// <summary>Who is signed in.</summary>
    public StaffLogin? Staff { get; set; }

    /// <summary>The email the operator signed in with.</summary>
    public string Email { get; private set; } = "";

    /// <summary>The name shown for the operator — the account's name, else the email.</summary>
    public string DisplayName =>
        Staff?.Name is { Length: > 0 } name ? name : Email.Length > 0 ? Email : Settings.Email;

    /// <summary>The signed-in operator's picture — the stored bytes, so settings can
    /// preload it and the main window reuse it without a second download.</summary>
    public byte[]? Avatar { get; private set; }

    /// <summary>The one-line note left by the last sign-in — shown on the sign-in screen.</summary>
    public string? SignInNote { get; set; }

    public List<DeviceEntry> Devices { get; set; } = new();

    /// <summary>The store the open session is kept in — read at start so the operator is
    /// not made to type their email and password on every launch.</summary>
    public SessionStore Session { get; }

    /// <summary>The key the saved-host passwords are sealed under on the account — set at
    /// sign-in, or taken from the store for a resumed session.</summary>
    private byte[]? _accountKey;

    /// <summary>
    /// One slot: only one server round-trip on the saved-host book runs at a time, so a save, a
    /// forget and a sync never interleave.
    /// </summary>
    private readonly SemaphoreSlim _bookGate = new(1, 1);
    /// <summary>
    /// Null until the first pull of a session; sign-in and sign-out reset it so the next refresh
    /// pulls at once.
    /// </summary>
    private long? _lastPull;

    /// <summary>Reads the open session and stages it for <see cref="ResumeAsync"/> —
    /// the server is not asked here. A stored session without a usable key is cleared.
    /// Returns whether there is anything to resume.</summary>
    public bool Start()
    {
        var stored = Session.Read();
        var key = stored?.KeyBytes();
        // A stored session that cannot open the account's sealed passwords is useless, so it goes
        // and the synced hosts go with it.
        if (stored is null || key is null)
        {
            Session.Clear();
            Hosts.DropSynced();
            return false;
        }
        var api = ApiFactory(Settings.ApiBase);
        api.Token = stored.Token;
        _accountKey = key;
        Api = api;
        Staff = new StaffLogin(stored.Token, stored.Name, stored.Role, stored.AvatarUrl);
        Email = stored.Email;
        // Fetched by the resume, not stored, so it starts empty.
        Avatar = null;
        return true;
    }

    /// <summary>Confirms the staged session with the server and pulls the account;
    /// clears it when the server will not have it.</summary>
    public async Task ResumeAsync()
    {
        if (Api is null) return;
        if (await ConfirmSessionAsync() == SessionCheck.Ended) return;
        // The picture and the saved-host book are loaded right away, not at the first pull.
        await LoadAccountAsync();
    }

    /// <summary>Fetches the operator's picture, then pulls the saved-host book.</summary>
    public async Task LoadAccountAsync()
    {
        var api = Api;
        if (api is null) return;
        var avatar = Staff?.AvatarUrl is { } url
            ? await api.AvatarAsync(url, CancellationToken.None)
            : null;
        // The session changed while the picture downloaded; storing it would show the last
        // operator's picture.
        if (!ReferenceEquals(api, Api)) return;
        Avatar = avatar;
        AccountChanged?.Invoke();
        await SyncHostsAsync();
    }

    /// <summary>Reads the session at <c>/operators/me</c> and acts on the answer —
    /// <see cref="SessionCheck.Ended"/> clears it, <see cref="SessionCheck.Confirmed"/>
    /// freshens the name and picture from the role on the row, unreachable changes
    /// nothing. Absent when no session is open.</summary>
    public async Task<SessionCheck?> ConfirmSessionAsync()
    {
        var api = Api;
        if (api is null) return null;
        var status = await api.MeAsync(CancellationToken.None);
        // A stale answer is reported but not acted on, so it cannot sign out or overwrite a newer
        // session.
        if (!ReferenceEquals(api, Api)) return status.Check;
        if (status.Check == SessionCheck.Ended)
        {
            SignOut();
            SignInNote = SessionEndedNote;
            SessionEnded?.Invoke();
        }
        else if (status.Check == SessionCheck.Confirmed && status.Staff is { } fresh)
        {
            // The server's role and name are the ones shown and the ones a
            // resumed session starts with on the next launch, so what the row
            // says is what is stored.
            Staff = fresh with { Token = api.Token ?? "" };
            Persist();
            AccountChanged?.Invoke();
        }
        return status.Check;
    }

    /// <summary>Writes the open session to the store; does nothing when there is none
    /// to keep — the one place a session is ever saved.</summary>
    private void Persist()
    {
        var token = Api?.Token;
        var key = _accountKey;
        // An empty token, a missing key or no account means there is nothing resumable to keep.
        if (token is null || token.Length == 0 || key is null || Staff is not { } staff) return;
        Session.Write(new StoredSession
        {
            Token = token,
            Email = Email,
            Name = staff.Name,
            Role = staff.Role,
            AvatarUrl = staff.AvatarUrl,
            Key = Convert.ToBase64String(key),
        });
    }

    /// <summary>The one-line account note under the main window.</summary>
    public (StatusKind Kind, string Text) Status { get; set; } = (StatusKind.None, "");

    /// <summary>Sets the account note and tells the shell.</summary>
    public void SetStatus(StatusKind kind, string text)
    {
        Status = (kind, text);
        StatusChanged?.Invoke();
    }

    /// <summary>What the device list is narrowed to — 1 online only, 2 offline only.</summary>
    public int Filter { get; set; }

    /// <summary>The text the device list is matched against.</summary>
    public string Search { get; set; } = "";

    /// <summary>Which order the list runs in.</summary>
    public SortMode Sort { get; set; } = SortMode.Recent;

    /// <summary>The page on show.</summary>
    public int Page { get; set; }

    /// <summary>Which device drives the host panel.</summary>
    public long? SelectedId { get; set; }

    public event Action? StatusChanged;
    public event Action? AccountChanged;
    /// <summary>The server ended the session — the shell steps back to sign-in, else
    /// every control stays greyed.</summary>
    public event Action? SessionEnded;

    /// <summary>
    /// Signs in. Returns the reason text on failure, null on success.
    /// </summary>
    public async Task<string?> SignInAsync(string email, string password)
    {
        var api = ApiFactory(Settings.ApiBase);
        StaffLogin? login;
        try
        {
            // AllowAnyRole: a non-operator session is valid on the server now, so the
            // operator's own sign-in asks past that flag.
            login = await api.LoginAsync(email, password, CancellationToken.None, allowAnyRole: true);
        }
        catch (Exception ex) { return "Sign-in failed: " + ex.Message; }
        if (login is null) return "Sign-in failed: wrong email or password.";
        // Derived once per interactive sign-in — never per call — and off the UI thread.
        // Not the email alone — the password in the derivation too, so the server
        // cannot derive it on its own.
        _accountKey = await Task.Run(() => AccountCipher.DeriveKey(email, password));
        Api = api;
        Staff = login;
        Email = email;
        Avatar = null;
        // A new session pulls on its first refresh regardless of the last one.
        _lastPull = null;
        Persist();
        AccountChanged?.Invoke();
        return null;
    }

    public void SignOut()
    {
        Api = null; Staff = null; _accountKey = null; _lastPull = null; Email = ""; Avatar = null;
        // A fresh list rather than clearing in place, so a caller still holding the old one keeps
        // what it had.
        Devices = new List<DeviceEntry>();
        SelectedId = null; Page = 0; Search = "";
        Status = (StatusKind.None, "");
        // Local only: the session has to be cleared here on every path that ends
        // one locally, or the next launch repeats the same dead end.
        Session.Clear();
        // And the account's synced hosts — the saved book is per account, so a
        // signed-out shell may not keep offering them. The file itself is not
        // deleted; only the synced records of this account drop, so a re-login
        // never doubles them.
        Hosts.DropSynced();
        AccountChanged?.Invoke();
        HostsChanged?.Invoke();
    }

    /// <summary>Drops the session and tells the server to end it too — the operator home
    /// reaches both, sign-out being an action.</summary>
    public async Task SignOutAsync()
    {
        // Captured before SignOut nulls it, so the server is still told to end the session.
        var api = Api;
        SignOut();
        if (api is not null) await api.LogoutAsync(CancellationToken.None);
    }

    // ─────────────────────────── saved hosts ───────────────────────────

    /// <summary>The book the operator enters device ids from — the same book Shared
    /// reads on the host, so an id entered here is one a host can answer.</summary>
    public HostBook Hosts { get; }

    /// <summary>That book changed — the shell points the auto-complete at it again.</summary>
    public event Action? HostsChanged;

    /// <summary>Pulls the saved-host book when the last pull is older than
    /// <see cref="PullEveryMs"/>.</summary>
    public async Task RefreshHostsAsync()
    {
        if (Api is null) return;
        // With PullEveryMs at 30 000, a pull at 100 000 skips every refresh until 130 000.
        if (_lastPull is { } last && Clock() - last < PullEveryMs) return;
        await SyncHostsAsync();
    }

    /// <summary>
    /// Pulls the saved-host book down and pushes this install's own entries up.
    ///
    /// The request holds <c>_bookGate</c>, so a save or a forget never runs in the
    /// middle of it. The pull's own timestamp is what decides when the next one is
    /// due, so an empty book never re-pulls at once. <c>false</c> on no answer —
    /// the session is then confirmed with the server.
    /// </summary>
    public async Task<bool> SyncHostsAsync()
    {
        var api = Api;
        var key = _accountKey;
        if (api is null || key is null) return false;
        // Stamped before the request, so a failed or empty pull still waits the full interval.
        _lastPull = Clock();
        await _bookGate.WaitAsync();
        List<SavedHost>? remote;
        try
        {
            remote = await api.SavedHostsAsync(CancellationToken.None);
            // Checked while the gate is held: a book for a session that ended must not reach the
            // local store.
            if (!ReferenceEquals(api, Api)) return false;
            if (remote is not null)
            {
                var now = Clock();
                foreach (var saved in remote)
                {
                    // A password wrapped under another key cannot be opened here;
                    // the local secret is kept and the entry is still filled in.
                    var password = saved.Secret is null ? null : AccountCipher.Open(key, saved.Secret);
                    // Re-sealed with the machine key for local storage; the account-key form is
                    // never kept here.
                    var sealed_ = password is not null ? SecretBox.Seal(password)
                        : Hosts.Find(saved.HostId)?.Secret;
                    Hosts.Save(saved.HostId, saved.Name, sealed_, now, synced: true);
                }
                // The remote decides only the entries it already knows — one this
                // install enrolled but has not reached the server yet is left alone.
                var known = remote.Select(h => HostBook.Digits(h.HostId)).ToHashSet();
                // Synced entries the server no longer lists are dropped; unsynced local ones are
                // outside the set and stay.
                Hosts.ReplaceSynced(known);
                // Push what the local book holds that the server does not — once.
                foreach (var local in Hosts.Saved.Where(e => !e.Synced && !known.Contains(e.HostId)))
                {
                    var pushed = await PushHostAsync(api, local, key);
                    if (!ReferenceEquals(api, Api)) return false;
                    // Only a confirmed push flips the flag; a failed one stays unsynced and is
                    // retried on the next pass.
                    if (pushed) Hosts.MarkSynced(local.HostId);
                }
            }
        }
        finally { _bookGate.Release(); }
        // Checked after the gate is released, since ConfirmSessionAsync may sign out.
        if (remote is null)
        {
            // The server could not be asked — which is what a session the server
            // ended looks like.
            await ConfirmSessionAsync();
            return false;
        }
        HostsChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// An entry whose local seal does not open is pushed with no secret rather than skipped.
    /// </summary>
    private static Task<bool> PushHostAsync(SupportApiClient api, HostEntry entry, byte[] key)
    {
        var password = SavedPassword(entry);
        var sealed_ = password is null ? null : AccountCipher.Seal(key, password);
        return api.SaveHostAsync(new SavedHost(entry.HostId, entry.Name, sealed_), CancellationToken.None);
    }

    public static string? SavedPassword(HostEntry entry) =>
        entry.Secret is { } secret ? SecretBox.Open(secret) : null;

    /// <summary>A connection that worked: the use of the id is recorded, and
    /// <c>saveAs</c> — when given — names the entry and keeps its password on this
    /// machine and on the account.</summary>
    public async Task HostConnectedAsync(string hostId, string password, string? saveAs)
    {
        var id = HostBook.Digits(hostId);
        // An id with no digits is not recorded at all.
        if (id.Length == 0) return;
        var now = Clock();
        if (saveAs is not null)
            Hosts.Save(id, saveAs, SecretBox.Seal(password), now, synced: false);
        Hosts.RecordUse(id, now);
        HostsChanged?.Invoke();
        var api = Api;
        var key = _accountKey;
        // Only a named save goes to the account; a plain use stays local.
        if (saveAs is null || api is null || key is null) return;
        // Under the gate: an id entered right after one just forgotten must not be
        // saved ahead of that forget reaching the server, and a sync that replaced
        // the book meanwhile cannot swallow the synced flag.
        await _bookGate.WaitAsync();
        try
        {
            var pushed = await api.SaveHostAsync(
                new SavedHost(id, saveAs.Trim(), AccountCipher.Seal(key, password)), CancellationToken.None);
            if (!ReferenceEquals(api, Api)) return;
            if (pushed) { Hosts.MarkSynced(id); HostsChanged?.Invoke(); }
        }
        finally { _bookGate.Release(); }
        // Then one full pass, so a push that failed here is tried again.
        await SyncHostsAsync();
    }

    /// <summary>
    /// Forgets one saved entry — from the account first, so a server that refuses
    /// the delete never leaves the entry restoring itself here at the next pull.
    /// Returns the status text to show — non-null only on that refusal.
    /// </summary>
    public async Task<string?> ForgetHostAsync(HostEntry entry)
    {
        var api = Api;
        // An entry still local (never reached the server) has nothing there to delete.
        if (!entry.Synced || api is null || _accountKey is null)
        {
            Hosts.Forget(entry.HostId);
            HostsChanged?.Invoke();
            return null;
        }
        await _bookGate.WaitAsync();
        bool gone;
        try
        {
            gone = await api.DeleteHostAsync(entry.HostId, CancellationToken.None);
            if (!ReferenceEquals(api, Api)) return null;
            // Local removal waits on the server's yes; a refusal leaves the entry in both places.
            if (gone) Hosts.Forget(entry.HostId);
        }
        finally { _bookGate.Release(); }
        if (!gone)
        {
            // The server ended the session — the sign-out already said so.
            if (await ConfirmSessionAsync() == SessionCheck.Ended) return null;
            return "Could not remove " + entry.Title +
                " — the server did not confirm it. It is still on your account; try again.";
        }
        HostsChanged?.Invoke();
        // Refresh the book one pass regardless, so an entry that raced this delete
        // and survived on the server is still pushed.
        _ = await SyncHostsAsync();
        return null;
    }

    // ─────────────────────────── account changes ───────────────────────────

    /// <summary>Sets the picture. Trades the decoded bytes for the file the server
    /// stores, so there is exactly one size in the system; false changes nothing.</summary>
    public async Task<bool> SetAvatarAsync(byte[] image)
    {
        var api = Api;
        if (api is null) return false;
        var avatarUrl = await api.SetAvatarAsync(image, CancellationToken.None);
        // A failed upload, or one answered after the session changed, leaves the picture as it
        // was.
        if (avatarUrl is null || !ReferenceEquals(api, Api)) return false;
        if (Staff is not null) Staff = Staff with { AvatarUrl = avatarUrl };
        // Shown as stored — a host decodes the same JPEG the server holds.
        var fetched = await api.AvatarAsync(avatarUrl, CancellationToken.None);
        // The session changed while the stored copy downloaded; it is not shown for the next one.
        if (!ReferenceEquals(api, Api)) return false;
        // Falls back to the picked bytes when the download of the stored copy fails.
        Avatar = fetched ?? image;
        AccountChanged?.Invoke();
        return true;
    }

    /// <summary>Clears the picture for everyone — every host reverts to initials on
    /// its next read. False changes nothing.</summary>
    public async Task<bool> RemoveAvatarAsync()
    {
        var api = Api;
        if (api is null || !await api.RemoveAvatarAsync(CancellationToken.None) ||
            !ReferenceEquals(api, Api))
        {
            return false;
        }
        if (Staff is not null) Staff = Staff with { AvatarUrl = null };
        Avatar = null;
        AccountChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Changes the password, then signs in again with the new one and pushes every
    /// synced saved entry once more under a key of the NEW password, so they stay
    /// openable on the account.
    ///
    /// The result carries enough to word it: <c>Changed</c> says the server took the
    /// new password — a failure there changed nothing and the session stands.
    /// <c>SignedIn</c> says whether the session still stands afterwards.
    /// </summary>
    public async Task<PasswordChange> ChangePasswordAsync(string current, string next)
    {
        var api = Api;
        if (api is null) return new(false, false, "Sign in first.");
        string? refusal;
        try { refusal = await api.ChangePasswordAsync(current, next, CancellationToken.None); }
        catch (Exception ex) { refusal = "could not reach the server (" + ex.Message + ")"; }
        // The server refused or was unreachable; the session is left standing.
        if (refusal is not null) return new(false, true, "Not changed: " + refusal);
        var email = Email;
        StaffLogin? login = null;
        // The same client is reused, so the new login replaces its token.
        try { login = await api.LoginAsync(email, next, CancellationToken.None, allowAnyRole: true); }
        catch { }
        if (login is null)
        {
            // The password IS changed, but the new sign-in did not come back — the
            // saved connect passwords cannot be re-pushed under the new key now, so
            // say so and send the operator back to sign in with the new one.
            SignOut();
            SignInNote = "Password changed. Sign in again with the new one.";
            return new(true, false, SignInNote);
        }
        // The old key no longer matches the password, so the account's sealed entries are
        // re-pushed under this one.
        var key = await Task.Run(() => AccountCipher.DeriveKey(email, next));
        // Signed out, or another signed in, while the re-login or the key ran: that session is
        // gone, so the new login is ended on the server and nothing is set or pushed under it.
        if (!ReferenceEquals(api, Api))
        {
            await api.LogoutAsync(CancellationToken.None);
            return new(true, false, "Password changed. Sign in again with the new one.");
        }
        _accountKey = key;
        Staff = login;
        Persist();
        // Push results are not checked: an entry that fails keeps its old seal on the server until
        // it is saved again.
        foreach (var entry in Hosts.Saved.Where(e => e.Synced)) await PushHostAsync(api, entry, key);
        AccountChanged?.Invoke();
        return new(true, true, "Password changed.");
    }

    // ─────────────────────────── device list ───────────────────────────

    public IEnumerable<DeviceEntry> VisibleDevices()
    {
        IEnumerable<DeviceEntry> list = Devices;
        // Narrowed by connectivity first, then the live match prunes within it.
        if (Filter == 1) list = list.Where(d => d.Online);
        if (Filter == 2) list = list.Where(d => !d.Online);
        if (Search.Length > 0)
        {
            var search = Search;
            list = list.Where(d =>
                d.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (d.ClientName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (d.Os?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        return Sort switch
        {
            SortMode.Recent => list.OrderByDescending(d => d.Online).ThenByDescending(d => d.LastSeenAt ?? 0).ThenBy(d => d.Name),
            SortMode.Client => list.OrderBy(d => d.ClientName ?? "").ThenBy(d => d.Name),
            _ => list.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Ceiling division, at least 1: 0 devices gives 1 page, 8 gives 1, 9 gives 2.
    /// </summary>
    public int PageCount => Math.Max(1, (VisibleDevices().Count() + PageSize - 1) / PageSize);

    public List<DeviceEntry> CurrentPage()
    {
        // Pulled back into range here, since a narrower filter or search can leave Page past the
        // end.
        Page = Math.Clamp(Page, 0, PageCount - 1);
        return VisibleDevices().Skip(Page * PageSize).Take(PageSize).ToList();
    }

    public static string SortLabel(SortMode s) => s switch
    {
        SortMode.Recent => "Recent",
        SortMode.Client => "Client",
        _ => "Name",
    };

    public static string LastSeen(long? epochMs)
    {
        if (epochMs is not { } ms) return "never seen";
        // Uses the wall clock, not Clock, so this label does not follow a swapped test clock.
        var span = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(ms);
        // Under 90 s is "just now"; 90 s to an hour reads in whole minutes, so the first is "1 min
        // ago".
        if (span.TotalSeconds < 90) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        // Up to 48 h reads in hours, so a day-old device shows "24 h ago" rather than "1 d ago".
        if (span.TotalHours < 48) return $"{(int)span.TotalHours} h ago";
        return $"{(int)span.TotalDays} d ago";
    }
}

/// <summary>Settings → Account → Change password.</summary>
public sealed record PasswordChange(bool Changed, bool SignedIn, string Message);

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Melromex.Shared;

/// <summary>
/// The staff console's view of the server's <c>/api/</c>. One account does two jobs here:
/// it logs a person in as STAFF (<see cref="LoginAsync"/> — their own device list, their
/// own profile) and it enrols devices under them/handback watch over THEIR sessions.
///
/// That second job is the whole reason this client exists separately from
/// <see cref="SupportSession"/>: a support session is an anonymous helper ID over a
/// relay, while everything here is account-authenticated. Two different doors, one
/// password.
///
/// Holds its own <see cref="HttpClient"/>. None of <c>/api</c> is cookie-authenticated —
/// the staff token travels in the body/Authorization header, the device HMAC covers a
/// canonical string rather than the request — so there is nothing here that needs a
/// relationship with the relay transport, and sharing one would only couple two lifetimes
/// that are otherwise unrelated.
/// </summary>
public sealed class SupportApiClient
{
    private readonly HttpClient _http;
    private readonly string _base;

    public SupportApiClient(string baseUrl, HttpClient? http = null)
    {
        _base = baseUrl.TrimEnd('/');
        // This class never disposes _http, whether it was passed in or created here.
        _http = http ?? new HttpClient();
    }

    /// <summary>Set by <see cref="LoginAsync"/>; every other staff call sends it.</summary>
    public string? Token { get; set; }

    // ── staff login + device list ─────────────────────────────────────────────────

    /// <param name="remember">Ask for a long-lived token instead of the 12-hour default. It is
    /// only honoured for password logins — an API key is what <i>starts</i> the unattended
    /// case, so making that key the thing that keeps it alive defeats it; see
    /// <c>IsLongLivedToken</c> in the server.</param>
    /// <param name="allowAnyRole">Ask the server to take an account of any role, not only an
    /// operator's; sent the same way as <paramref name="remember"/>.</param>
    public async Task<StaffLogin?> LoginAsync(string email, string password,
        CancellationToken ct = default, bool remember = false, bool allowAnyRole = false)
    {
        // remember and allowAnyRole are sent only when true, so an ordinary login body holds just
        // email and password.
        var body = new Dictionary<string, object> { ["email"] = email, ["password"] = password };
        if (remember) body["remember"] = true;
        if (allowAnyRole) body["allowAnyRole"] = true;
        // Login goes out without Authed, so no earlier bearer token rides along.
        using var resp = await _http.PostAsJsonAsync(_base + "/api/auth/login", body, ct);
        if (!resp.IsSuccessStatusCode) return null;

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        // Token is replaced only after a success status, so a refused login keeps the previous
        // token. A missing "token" or "staff" property throws KeyNotFoundException out of this
        // method.
        Token = root.GetProperty("token").GetString()!;
        var s = root.GetProperty("staff");
        return new StaffLogin(Token,
            s.GetProperty("name").GetString() ?? "",
            s.GetProperty("role").GetString() ?? "",
            s.TryGetProperty("avatarUrl", out var a) && a.ValueKind == JsonValueKind.String
                ? a.GetString() : null);
    }

    /// <summary>
    /// Resume an earlier sign-in — the account's (and a key's own) lifetime is 12 hours, and
    /// minting one at every start means a new token every 12 hours forever.
    /// <see cref="SessionCheck"/> says <i>why</i> there's nothing back rather than a bool:
    /// being returned 401 just now means it is time to sign in; not reaching anyone is neither
    /// true nor false, and deleting the recorded login on a network blip is a bad exchange.
    /// </summary>
    public async Task<SessionStatus> MeAsync(CancellationToken ct = default)
    {
        try
        {
            // With Token null this request carries no Authorization header at all.
            using var resp = await _http.SendAsync(Authed(HttpMethod.Get, "/api/auth/me"), ct);
            // 401 is tested before the general failure check because only it may end the recorded
            // login. A 403 or 5xx falls through to Unreachable.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return new(SessionCheck.Ended);
            if (!resp.IsSuccessStatusCode) return new(SessionCheck.Unreachable);  // 502 etc

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            JsonElement me = doc.RootElement;
            // /me's `name` is `display_name ?? email`; the avatar (null when none set) rides the same object
            return new(SessionCheck.Confirmed,
                       new StaffLogin(Token ?? "", Str("name") ?? "", Str("role") ?? "", Str("avatarUrl")),
                       Str("email"));
            string? Str(string name) => me.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        }
        catch { return new(SessionCheck.Unreachable); }   // HttpRequestException, or the body failing to parse
    }

    /// <summary>Best-effort sign-out. The server drops the token and closes that account's
    /// control WebSockets, so everything it could still <i>do to</i> a machine stops the
    /// moment this goes — which is the point, not a courtesy.</summary>
    public async Task<bool> LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            var req = Authed(HttpMethod.Post, "/api/auth/logout");
            // Sends an empty JSON object "{}" rather than no body.
            req.Content = JsonContent.Create(new { });
            using var resp = await _http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Enrolled devices: name, online, client. A failed request throws.
    /// <c>device.personal</c> / <c>device.owner</c> are surfaced for the staff console so a
    /// place a customer laptop is using to get help reads differently from the office
    /// machines — without them <see cref="DeviceEntry.OwnerName"/> is always null and
    /// the console has nothing to act on.</summary>
    public async Task<List<DeviceEntry>> ListDevicesAsync(CancellationToken ct = default)
    {
        using var resp = await _http.SendAsync(Authed(HttpMethod.Get, "/api/devices"), ct);
        // Throws HttpRequestException on any non-success status; the caller must catch it.
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));

        var list = new List<DeviceEntry>();
        // EnumerateArray throws if the root is not an array. Unlike ListSessionRequestsAsync, a
        // non-array answer here is an exception, not an empty list.
        foreach (var d in doc.RootElement.EnumerateArray())
        {
            // The client object is optional, but when present it must carry both name and
            // subscription_status. A missing property throws and loses the whole list.
            var client = d.TryGetProperty("client", out var c) && c.ValueKind == JsonValueKind.Object ? c : (JsonElement?)null;
            list.Add(new DeviceEntry(
                d.GetProperty("id").GetInt64(),
                d.GetProperty("name").GetString() ?? "",
                d.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True,
                client?.GetProperty("name").GetString(),
                client?.GetProperty("subscription_status").GetString(),
                d.TryGetProperty("os", out var os) && os.ValueKind == JsonValueKind.String ? os.GetString() : null,
                d.TryGetProperty("last_seen_at", out var ls) && ls.ValueKind == JsonValueKind.Number ? ls.GetInt64() : (long?)null,
                PersonalOwner(d)));
        }
        return list;
    }

    /// <summary>Whose box it is, as the server names it — never the username behind it.
    /// Non-null means a PERSONAL device (a customer laptop, lent to us): named so a session
    /// can never look like we reached over and took the staff member's own laptop, which is
    /// exactly what a customer would assume.</summary>
    private static string? PersonalOwner(JsonElement d) =>
        d.TryGetProperty("personal", out var p) && p.ValueKind == JsonValueKind.True
        // Degrade rather than drop the flag if the subject row is missing: "personal, owner
        // unknown" is still a banner, and "banner vanished" is the mistake this feature exists
        // to prevent — a customer assuming we reached over and took the staff member's laptop.
        ? (d.TryGetProperty("owner", out var o) && o.ValueKind == JsonValueKind.Object
           && o.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
              ? n.GetString()
              : "?")
        : null;

    /// <summary>Change the CALLING account's own password — requires the current one, which
    /// is the whole defence against a signed-in laptop being walked to. Returns null on
    /// success, else a message fit for a status line: the server's own <c>error</c> when it
    /// sent one (<c>"Current password is incorrect"</c>), otherwise the status code. Does not
    /// sign anything out — every session already open stays open, which is the right answer
    /// for an agent who mistyped a new password nobody has typed twice yet.</summary>
    public async Task<string?> ChangePasswordAsync(string currentPassword, string newPassword,
        CancellationToken ct = default)
    {
        var req = Authed(HttpMethod.Post, "/api/auth/change-password");
        req.Content = JsonContent.Create(new { currentPassword, newPassword });
        using var resp = await _http.SendAsync(req, ct);
        // Only the response parse below is guarded. A transport failure or cancellation propagates
        // out of this method.
        if (resp.IsSuccessStatusCode) return null;
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString();
        }
        catch { /* body was not JSON — fall through to the status code */ }
        // For example, a 500 with an HTML body yields "HTTP 500".
        return $"HTTP {(int)resp.StatusCode}";
    }

    /// <summary>The calling account's own avatar, or null. One endpoint serves image and
    /// initials alike (200 + WebP, or 204), so there is nothing to branch on here — the
    /// console's <c>ImageSource.Avatar</c> helper draws the initials itself off a null stream,
    /// which keeps the rendering in one place instead of at every call site.</summary>
    /// <param name="path">Relative (the staff one sends a per-account cache buster) or
    /// absolute; both forms go through the same endpoint server-side.</param>
    public async Task<byte[]?> AvatarAsync(string path, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.SendAsync(Authed(HttpMethod.Get, path), ct);
            // A 204 is a success status, so it comes back as an empty array rather than null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(ct) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Replaces the calling account's avatar. <paramref name="image"/> is a finished
    /// 256x256 WebP produced by the caller — resizing is a client concern here, the server
    /// verifies the container type and nothing else (the sizing cap is the shared
    /// <c>S_AVATAR_CANONICAL_BYTES</c>). Returns the new url for the caching client, null on
    /// any failure — the caller's old picture stays, which only differs from the truth in that
    /// the change didn't save.
    /// </summary>
    public async Task<string?> SetAvatarAsync(byte[] image, CancellationToken ct = default)
    {
        try
        {
            var req = Authed(HttpMethod.Post, "/api/auth/me/avatar");
            // Base64 grows the image by 4/3: a 30,000-byte WebP goes up as 40,000 characters.
            req.Content = JsonContent.Create(new { image = Convert.ToBase64String(image) });
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            return doc.RootElement.TryGetProperty("avatarUrl", out var u) && u.ValueKind == JsonValueKind.String
                ? u.GetString() : null;
        }
        catch { return null; }   // malformed base64 in the echo, etc — caller keeps the old photo
    }

    /// <summary>Removes the picture; the account reverts to initials. True on success.</summary>
    public async Task<bool> RemoveAvatarAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.SendAsync(Authed(HttpMethod.Delete, "/api/auth/me/avatar"), ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// The calling account's saved hosts — what changes between PCs now, since the browse
    /// connection (a process) isn't the thing that persists. <c>null</c> = the call failed,
    /// which is <i>not</i> the same as "no hosts", so the console keeps what it had rather
    /// than wiping the list on a blip.
    /// </summary>
    public async Task<List<SavedHost>?> SavedHostsAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.SendAsync(Authed(HttpMethod.Get, "/api/auth/me/hosts"), ct);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var list = new List<SavedHost>();
            foreach (var h in doc.RootElement.EnumerateArray())
            {
                // Entries without a string hostId are skipped rather than failing the list. A
                // missing name becomes "" and a missing secret becomes null.
                if (!h.TryGetProperty("hostId", out var id) || id.ValueKind != JsonValueKind.String) continue;
                list.Add(new SavedHost(
                    id.GetString()!,
                    h.TryGetProperty("name",   out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "",
                    h.TryGetProperty("secret", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null));
            }
            return list;
        }
        catch { return null; }
    }

    /// <summary>
    /// Set a host's name and code. <paramref name="host"/>.Secret may be null — and then
    /// <b>null is stored</b>, i.e. the code column is cleared. That is deliberate: a write
    /// gated on a non-empty code would silently <i>keep</i> whatever was there, and re-adding
    /// a device under the same id without retyping the code would leave the stored secret wrong.
    /// Returns false on any failure — the caller tells the user instead of doing it silently.
    /// </summary>
    public async Task<bool> SaveHostAsync(SavedHost host, CancellationToken ct = default)
    {
        try
        {
            // Escaping keeps the id as one path segment: "a/b" is sent as "a%2Fb".
            var req = Authed(HttpMethod.Patch, "/api/auth/me/hosts/" + Uri.EscapeDataString(host.HostId));
            // A null Secret is serialized as JSON null, which is what clears the stored code.
            req.Content = JsonContent.Create(new { name = host.Name, secret = host.Secret });
            using var resp = await _http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Forget a host.</summary>
    public async Task<bool> DeleteHostAsync(string hostId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.SendAsync(
                Authed(HttpMethod.Delete, "/api/auth/me/hosts/" + Uri.EscapeDataString(hostId)), ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Open a support session to a device: JSON {sessionId, sessionToken} or null.</summary>
    public async Task<SessionGrant?> RequestSessionAsync(long deviceId, CancellationToken ct = default)
    {
        var req = Authed(HttpMethod.Post, "/api/sessions/request");
        req.Content = JsonContent.Create(new { deviceId });
        using var resp = await _http.SendAsync(req, ct);
        // Any refusal gives null. Network errors and a body lacking sessionId, sessionToken or
        // deviceId throw.
        if (!resp.IsSuccessStatusCode) return null;

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        return new SessionGrant(
            root.GetProperty("sessionId").GetInt64(),
            root.GetProperty("sessionToken").GetString() ?? "",
            root.GetProperty("deviceId").GetInt64(),
            root.TryGetProperty("relayUrl", out var r) ? r.GetString() : null);
    }

    /// <summary>Recent customer sessions, newest first; <paramref name="status"/> is the
    /// server's own filter (<c>"active"</c> = open AND still being worked). A failed request
    /// throws; an answer that is not an array gives an empty list.</summary>
    public async Task<List<SessionRequestInfo>> ListSessionRequestsAsync(
        string status = "active", CancellationToken ct = default)
    {
        using var resp = await _http.SendAsync(
            Authed(HttpMethod.Get, "/api/session-requests?status=" + Uri.EscapeDataString(status)), ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var list = new List<SessionRequestInfo>();
        // A non-array answer gives an empty list, indistinguishable from no requests.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            var info = SessionRequestInfo.FromJson(item);
            if (info is not null) list.Add(info);
        }
        return list;
    }

    /// <summary>
    /// Claim a waiting session. <paramref name="force"/> is for taking over an answer claimed
    /// since the list was last drawn — the console only asks when a dialog has just told a
    /// human about it.
    ///
    /// A failure carries the server's own sentence (or the status code) rather than a bare
    /// null, so the console can say why nothing opened.
    /// </summary>
    public async Task<SessionRequestClaim> ClaimSessionRequestAsync(long id, bool force = false,
        CancellationToken ct = default)
    {
        try
        {
            var req = Authed(HttpMethod.Post, $"/api/session-requests/{id}/claim");
            // The cast to object is needed because the two anonymous types share no other type for
            // the conditional. Without force the body is just "{}".
            req.Content = JsonContent.Create(force ? (object)new { force = true } : new { });
            using var resp = await _http.SendAsync(req, ct);
            // The body is read before the status check so a refusal can still be mined for its
            // error and claimant. An empty or whitespace body is parsed as "{}" so that a bare
            // status still reports "HTTP nnn" instead of throwing on empty input.
            string body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;

            if (!resp.IsSuccessStatusCode)
            {
                // The body may be any JSON value, so each lookup first checks that it is an
                // object.
                string? error = root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() : null;
                // Who holds the answer is worth naming back — it lets the console say
                // who is already helping this customer and offer to take it from them,
                // rather than a bare refusal.
                string? by = root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("claimed_by", out var b) && b.ValueKind == JsonValueKind.Object
                    && b.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String
                    ? nm.GetString() : null;
                // The status code stands in only when the server gave no error string, e.g. "HTTP
                // 409".
                return new SessionRequestClaim(null, null, error ?? $"HTTP {(int)resp.StatusCode}", by);
            }

            // The SAS is a SECRET. Present only at create and claim, once; an empty one counts
            // as none.
            string? sas = root.TryGetProperty("join_token", out var j) && j.ValueKind == JsonValueKind.String
                && j.GetString() is { Length: > 0 } token
                ? token
                : null;
            var info = SessionRequestInfo.FromJson(root);
            // A success without a parsable request is reported as a failure, so a caller never
            // gets a SAS without its request.
            return info is null
                ? new SessionRequestClaim(null, null, "the server's answer had no request in it", null)
                : new SessionRequestClaim(info, sas, null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new SessionRequestClaim(null, null, ex.Message, null);
        }
    }

    /// <summary>
    /// Close a ticket whose work is done. Returns null on success, else a message fit for a
    /// status line — the server's own wording when it sent one (a 403 here means the ticket
    /// is another agent's).
    /// </summary>
    public async Task<string?> CloseSessionRequestAsync(long id, string? note = null,
        CancellationToken ct = default)
    {
        try
        {
            var req = Authed(HttpMethod.Post, $"/api/session-requests/{id}/close");
            // A null note is still sent, as {"note":null}.
            req.Content = JsonContent.Create(new { note });
            using var resp = await _http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode) return null;
            try
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    return e.GetString();
            }
            catch { /* body was not JSON — fall through to the status code */ }
            return $"HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return ex.Message; }
    }

    // ── device enrolment, by whoever is sitting at it ─────────────────────────────

    /// <summary>
    /// Enrol THIS machine at whatever site the enrol token belongs to. Anonymous: there is no
    /// account login here — the clicker often has no Melromex credentials at all, and a token
    /// is only minted under an account that already has the right to enrol at that site.
    /// Returns the identity the file needs, or null when the server refuses the token.
    /// </summary>
    public async Task<EnrollResult?> EnrollAsync(string enrollToken, string name, string os = "win",
        CancellationToken ct = default)
    {
        // No Authorization header is sent even when Token is set; enrolment rests on the token in
        // the body alone.
        using var resp = await _http.PostAsJsonAsync(_base + "/api/devices/enroll",
            new { enrollToken, name, os }, ct);
        if (!resp.IsSuccessStatusCode) return null;

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        return new EnrollResult(
            root.GetProperty("deviceId").GetInt64(),
            root.GetProperty("deviceSecret").GetString() ?? "",
            root.GetProperty("clientId").GetInt64());
    }

    // ── internals ─────────────────────────────────────────────────────────────────

    private HttpRequestMessage Authed(HttpMethod method, string path)
    {
        // A path goes under the base; an absolute url (an avatar's may be one) goes as it is.
        var req = new HttpRequestMessage(method, path.StartsWith('/') ? _base + path : path);
        // With Token null the request goes out unauthenticated rather than failing here.
        if (Token is not null) req.Headers.Add("Authorization", "Bearer " + Token);
        return req;
    }
}

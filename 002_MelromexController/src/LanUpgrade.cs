/*
 * Wraps a relay connection and, when the relay carries a LAN hint, asks it for a ticket, dials the
 * ticket's addresses and moves sends and incoming traffic onto the direct connection if one
 * answers. Relay events pass through OnRelayText and OnRelayBinary, which hold back what the LAN
 * path now carries. A successful dial sets _lan under _gate, and Lost clears it, signals
 * OnPathChanged(false) and asks for frames again over the relay. Refusals and failed dials go
 * through ScheduleRetry, which walks RetryAfter and restarts on each "connected" message.
 * LanUpgrade.TryAsync races one connect per usable address within a 1.5 s budget and keeps the
 * first that succeeds.
 */
using System.Net;
using System.Text.Json;
using Melromex.Shared.Lan;

namespace Melromex.Controller;

/// <summary>
/// Relay link that moves to a direct LAN path when a ticket dial succeeds; dials go through LanUpgrade.
/// </summary>
public sealed class LanPathLink : IControllerLink, IDisposable
{
    private readonly ControllerConnection _relay;
    /// <summary>
    /// Takes the hint, ticket id, secret and token; a null result and a thrown exception are both
    /// treated by TryTicketAsync as no direct route.
    /// </summary>
    private readonly Func<(int Port, IReadOnlyList<string> Addrs), string, string,
        CancellationToken, Task<LanConnection?>> _dial;
    /// <summary>
    /// Cancelled in Dispose, which stops pending dials, retry waits, the frame-request delay and
    /// the LAN receive loop.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Guards _lan, _attempts and _disposed; events are raised outside the lock.
    /// </summary>
    private readonly object _gate = new();
    private LanConnection? _lan;
    /// <summary>
    /// Index into RetryAfter; once it reaches RetryAfter.Length no more retries are scheduled until
    /// a "connected" message resets it to 0.
    /// </summary>
    private int _attempts;
    private bool _disposed;

    /// <summary>
    /// Failure n waits RetryAfter[n-1]: the first waits 30 s, the fifth 10 min, and a sixth
    /// schedules nothing.
    /// </summary>
    public static readonly TimeSpan[] RetryAfter =
    [
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10),
    ];

    public LanPathLink(ControllerConnection relay,
        Func<(int Port, IReadOnlyList<string> Addrs), string, string, CancellationToken,
            Task<LanConnection?>>? dial = null)
    {
        _relay = relay;
        _dial = dial ?? DialAsync;
        _relay.OnText += OnRelayText;
        _relay.OnBinary += OnRelayBinary;
        // Session loss and reconnecting come from the relay and are forwarded whichever path is
        // active.
        _relay.OnSessionLost += () => OnSessionLost?.Invoke();
        _relay.OnReconnecting += () => OnReconnecting?.Invoke();
    }

    public event Action<string>? OnText;
    public event Action<byte[]>? OnBinary;
    public event Action? OnSessionLost;
    public event Action? OnReconnecting;
    public event Action<bool>? OnPathChanged; // true = LAN, false = relay

    public bool OnLan { get { lock (_gate) return _lan != null; } }

    public bool? LastInputAvailable
    {
        get
        {
            lock (_gate) return _lan != null ? _lan.LastInputAvailable : _relay.LastInputAvailable;
        }
    }

    public void Start()
    {
        // With no hint yet, the ticket request waits until a "connected" message arrives with one.
        if (_relay.LanHint != null) RequestTicketAsync();
    }

    public Task SendJsonAsync(object message)
    {
        LanConnection? lan;
        // Snapshot under the lock, then send outside it so a slow send never holds _gate.
        lock (_gate) lan = _lan;
        return lan != null ? SendOverLanAsync(lan, message) : _relay.SendJsonAsync(message);
    }

    // Input must not die with a path that went stale without an error (sleep/wake).
    private async Task SendOverLanAsync(LanConnection lan, object message)
    {
        // Lost does nothing if this connection is no longer current; if the relay send also
        // throws, that exception reaches the caller.
        try { await lan.SendJsonAsync(message); }
        catch { Lost(lan); await _relay.SendJsonAsync(message); }
    }

    /// <summary>
    /// Binary from the relay is dropped while on the LAN so frames are not delivered twice.
    /// </summary>
    private void OnRelayBinary(byte[] data) { if (!OnLan) OnBinary?.Invoke(data); }

    private void OnRelayText(string json)
    {
        // The substring matches both "lan-ticket" and "lan-ticket-refused" before any parse; other
        // types return false and fall through.
        if (json.Contains("\"lan-ticket", StringComparison.Ordinal)
            && HandleTicketMessage(json)) return;

        // A new relay session gets the full retry schedule again, and the message itself still
        // reaches OnText below unless the LAN path is active.
        if (json.Contains("\"connected\"", StringComparison.Ordinal) && IsType(json, "connected"))
        {
            lock (_gate) _attempts = 0;
            if (_relay.LanHint != null && !OnLan) RequestTicketAsync();
        }

        // While on the LAN path, only peer-left comes through from the relay.
        if (OnLan && !json.Contains("peer-left", StringComparison.Ordinal)) return;
        OnText?.Invoke(json);
    }

    /// <summary>
    /// Malformed JSON yields false rather than throwing.
    /// </summary>
    private static bool IsType(string json, string type)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("type", out var t) && t.GetString() == type;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Returns true when the message is consumed: a refusal, a ticket, or a ticket-shaped message
    /// missing fields, which is swallowed instead of passed on.
    /// </summary>
    private bool HandleTicketMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            string? type = r.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (type == "lan-ticket-refused")
            {
                ControllerLog.Append("lan-path", "ticket refused, staying on the relay");
                ScheduleRetry();
                return true;
            }
            if (type != "lan-ticket") return false;

            string id = r.GetProperty("ticketId").GetString() ?? "";
            string secret = r.GetProperty("secret").GetString() ?? "";
            var lan = r.GetProperty("lan");
            int port = lan.GetProperty("port").GetInt32();
            // At most 8 addresses are kept; null entries become "", which TryAsync drops because
            // it does not parse.
            var addrs = lan.GetProperty("addrs").EnumerateArray()
                .Select(a => a.GetString() ?? "").Take(8).ToList();
            // Not awaited, so the relay's event handler returns at once.
            _ = TryTicketAsync((port, addrs), id, secret);
            return true;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return true;
        }
    }

    private async Task RequestTicketAsync()
    {
        try { await _relay.SendJsonAsync(new { type = "lan-ticket-request" }); }
        catch { }
    }

    private async Task TryTicketAsync(
        (int Port, IReadOnlyList<string> Addrs) hint, string id, string secret)
    {
        LanConnection? lan = null;
        try { lan = await _dial(hint, id, secret, _life.Token); }
        catch { }
        if (lan == null)
        {
            ControllerLog.Append("lan-path", "no direct route, staying on the relay");
            ScheduleRetry();
            return;
        }

        lock (_gate)
        {
            // A connection that finishes after Dispose or after another ticket already won is
            // closed, so only one LAN connection is ever held.
            if (_disposed || _lan != null) { lan.Dispose(); return; }
            _lan = lan;
        }

        // Handlers check IsCurrent so events from a replaced or lost connection are dropped.
        lan.OnText += json => { if (IsCurrent(lan)) OnText?.Invoke(json); };
        lan.OnBinary += data => { if (IsCurrent(lan)) OnBinary?.Invoke(data); };
        lan.OnSessionLost += () => Lost(lan);
        ControllerLog.Append("lan-path", "direct");
        OnPathChanged?.Invoke(true);
        // Not awaited; TryTicketAsync finishes as soon as the path is live.
        lan.ReceiveLoopAsync(_life.Token);
    }

    private bool IsCurrent(LanConnection lan) { lock (_gate) return ReferenceEquals(_lan, lan); }

    /// <summary>
    /// A send failure and a session-lost event may both call this; the reference check makes only
    /// the first act, and after Dispose it raises nothing and schedules no retry.
    /// </summary>
    private void Lost(LanConnection lan)
    {
        bool disposed;
        lock (_gate)
        {
            if (!ReferenceEquals(_lan, lan)) return;
            _lan = null;
            disposed = _disposed;
        }
        try { lan.Dispose(); } catch { }
        if (disposed) return;
        ControllerLog.Append("lan-path", "direct path lost, back on the relay");
        OnPathChanged?.Invoke(false);
        BackOnRelayAsync();
        ScheduleRetry();
    }

    // Ask for frames again after the handoff settles, or the agent sits on its last frame.
    private async Task BackOnRelayAsync()
    {
        try
        {
            await _relay.SendJsonAsync(new { type = "lan-lost" });
            await _relay.SendJsonAsync(new { type = "frame-request" });
            // Cancelled by Dispose; the exception is caught and the second frame request is
            // skipped.
            await Task.Delay(TimeSpan.FromMilliseconds(500), _life.Token);
            await _relay.SendJsonAsync(new { type = "frame-request" });
        }
        catch { }
    }

    /// <summary>
    /// Schedules nothing when disposed, already on the LAN, or out of retry steps.
    /// </summary>
    private void ScheduleRetry()
    {
        TimeSpan wait;
        lock (_gate)
        {
            if (_disposed || _lan != null || _attempts >= RetryAfter.Length) return;
            wait = RetryAfter[_attempts++];
        }
        _ = RetryLaterAsync(wait);
    }

    private async Task RetryLaterAsync(TimeSpan wait)
    {
        try { await Task.Delay(wait, _life.Token); }
        catch (OperationCanceledException) { return; }
        // State is rechecked after the wait, since a path may have come up or the hint gone away
        // meanwhile.
        if (!OnLan && _relay.LanHint != null) await RequestTicketAsync();
    }

    /// <summary>
    /// Fits the ticket dial to TryAsync's connect shape: the secret travels as the password
    /// argument and the ticket id is captured in the lambda.
    /// </summary>
    private static async Task<LanConnection?> DialAsync(
        (int Port, IReadOnlyList<string> Addrs) hint, string id, string secret, CancellationToken ct)
        => await LanUpgrade.TryAsync(hint, secret,
            (a, p, s, t, c) => LanConnection.ConnectWithTicketAsync(a, p, id, s, t, c), ct);

    /// <summary>
    /// Idempotent; cancelling _life first stops pending work before the connections go. The relay
    /// is disposed here too, so this link owns it.
    /// </summary>
    public void Dispose()
    {
        LanConnection? lan;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            lan = _lan;
            _lan = null;
        }
        _life.Cancel();
        try { lan?.Dispose(); } catch { }
        _relay.Dispose();
        _life.Dispose();
    }
}

/// <summary>Racing LAN dial within a fixed budget; never gates the session.</summary>
public static class LanUpgrade
{
    /// <summary>
    /// Used both as the per-attempt connect timeout and as the whole race's deadline.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(1500);

    public static async Task<LanConnection?> TryAsync(
        (int Port, IReadOnlyList<string> Addrs)? hint, string password,
        Func<IPAddress, int, string, TimeSpan, CancellationToken, Task<LanConnection>>? connect = null,
        CancellationToken ct = default)
    {
        if (hint == null) return null;
        var (port, addrs) = hint.Value;
        // Unparseable and non-advertisable addresses are dropped and duplicates merged; two equal
        // parseable addresses plus one unparseable string give at most one attempt.
        var ips = addrs.Select(a => IPAddress.TryParse(a, out var ip) ? ip : null)
            .Where(ip => ip != null && LanEndpoint.IsAdvertisable(ip!))
            .Distinct().ToList();
        if (ips.Count == 0) return null;

        connect ??= (a, p, pw, t, c) => LanConnection.ConnectAsync(a, p, pw, t, c);
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        race.CancelAfter(Budget);
        // All attempts start at once and share the race token.
        var attempts = ips.Select(ip => connect(ip!, port, password, Budget, race.Token)).ToList();
        LanConnection? winner = null;
        // Every attempt is awaited even after a winner, so later successes are disposed rather
        // than left open.
        while (attempts.Count > 0)
        {
            var done = await Task.WhenAny(attempts);
            attempts.Remove(done);
            LanConnection? r = null;
            // Failed or cancelled attempts count as no result.
            try { r = await done; } catch { }
            // The first success cancels the others; any success after it is disposed.
            if (r != null) { if (winner == null) { winner = r; race.Cancel(); } else r.Dispose(); r = null; }
        }
        return winner;
    }
}

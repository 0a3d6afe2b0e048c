using System.Windows;

namespace Melromex.Controller;

/// <summary>One live session: its label for the switcher and how to close it fully.</summary>
public sealed class OpenSession
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required ViewerWindow Viewer { get; init; }
    internal Action Release { get; init; } = () => { };
}

/// <summary>
/// Every open viewer, capped at <see cref="Max"/>.
/// </summary>
public sealed class OpenSessions
{
    public const int Max = 8;
    private readonly List<OpenSession> _items = new();

    public IReadOnlyList<OpenSession> Items => _items;
    /// <summary>
    /// Only reports the cap. Open does not enforce it, so callers must check IsFull.
    /// </summary>
    public bool IsFull => _items.Count >= Max;

    /// <summary>Focuses the session by this key if one is already open.</summary>
    public bool TryFocus(string key)
    {
        var existing = _items.FirstOrDefault(i => i.Key == key);
        if (existing == null) return false;
        Focus(existing);
        return true;
    }

    public static void Focus(OpenSession s)
    {
        var w = s.Viewer;
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Show();
        w.Activate();
    }

    /// <param name="alsoRelease">Extra disposables released together with the session.</param>
    public OpenSession Open(string key, string label, IControllerLink link,
        params IDisposable[] alsoRelease)
    {
        var w = new ViewerWindow(link, label, () => OperatorName());
        var session = new OpenSession
        {
            Key = key, Label = label, Viewer = w,
            Release = () =>
            {
                // Each disposal is isolated, so one failing disposable cannot keep the others
                // alive.
                try { link.Dispose(); } catch { }
                foreach (var d in alsoRelease) { try { d.Dispose(); } catch { } }
            },
        };
        _items.Add(session);
        w.Closed += (_, _) =>
        {
            // The link is released before removal, so the logged count and the Changed listeners
            // see the final state.
            session.Release();
            _items.Remove(session);
            ControllerLog.Append("session-closed", $"{label} ({_items.Count} still open)");
            Changed?.Invoke();
        };
        ControllerLog.Append("session-opened", $"{label} ({_items.Count} open)");
        w.Show();
        w.Activate();
        Changed?.Invoke();
        return session;
    }

    public void CloseAll()
    {
        // Iterates over a copy because each Close removes its item from _items through the Closed
        // handler.
        foreach (var i in _items.ToList())
            try { i.Viewer.Close(); } catch { }
    }

    public event Action? Changed;

    /// <summary>Threaded from session state so every viewer names the same operator.</summary>
    public Func<string?> OperatorName { get; set; } = () => null;
}

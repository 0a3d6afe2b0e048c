using System.IO;
using System.Text.Json;

namespace Melromex.Controller;

/// <summary>An open sign-in as it is kept between launches.</summary>
public sealed record StoredSession
{
    public string Token { get; init; } = "";
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    public string? AvatarUrl { get; init; }
    /// <summary>The account key, base64.</summary>
    public string? Key { get; init; }

    /// <summary>The account key, or null when it is missing or not valid base64.</summary>
    public byte[]? KeyBytes()
    {
        if (string.IsNullOrEmpty(Key)) return null;
        try { return Convert.FromBase64String(Key); }
        catch (FormatException) { return null; }
    }
}

/// <summary>
/// Where the open session is kept. Like <see cref="HostBook"/>, the load and the store are
/// delegates: memory for tests, a file for the program (<see cref="SessionFile"/>).
/// </summary>
public sealed class SessionStore
{
    readonly Func<string?> _load;
    readonly Action<string?> _store;

    public SessionStore(Func<string?> load, Action<string?> store)
    {
        _load = load;
        _store = store;
    }

    public static SessionStore InMemory()
    {
        string? held = null;
        return new SessionStore(() => held, v => held = v);
    }

    /// <summary>The kept session, or null when there is none or it does not read.</summary>
    public StoredSession? Read()
    {
        try { return _load() is { Length: > 0 } raw ? JsonSerializer.Deserialize<StoredSession>(raw) : null; }
        catch { return null; }
    }

    public void Write(StoredSession session) => _store(JsonSerializer.Serialize(session));

    public void Clear() => _store(null);
}

/// <summary>
/// The session on disk, in <see cref="AppDataDir"/>. It holds a token and the account key, so
/// it is sealed to this Windows user with <see cref="SecretBox"/> like the saved passwords.
/// </summary>
public static class SessionFile
{
    public static string Path => System.IO.Path.Combine(AppDataDir.Path, "session.dat");

    public static SessionStore Open() => new(
        () => { try { return File.Exists(Path) ? SecretBox.Open(File.ReadAllText(Path)) : null; } catch { return null; } },
        json =>
        {
            try
            {
                if (json is null) { File.Delete(Path); return; }
                Directory.CreateDirectory(AppDataDir.Path);
                File.WriteAllText(Path, SecretBox.Seal(json));
            }
            catch (Exception e) { ControllerLog.Append("session-store", e.Message); }
        });
}

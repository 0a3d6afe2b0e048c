using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melromex.Shared;

namespace Melromex.Controller;

/// <summary>
/// One book of hosts the controller can reach, split in two halves that should not be
/// confused. <b>Recent</b> is just where we have been: a host id plus when it was last used.
/// <b>Saved</b> is a host the person deliberately named: an id, a chosen name, and that
/// host's password, so it can be picked from Saved without connecting by hand. Both live in
/// one <c>hosts.json</c> because "saved" is really just "recent, marked kept, with a name and
/// a password".
/// </summary>
public sealed record HostEntry
{
    /// <summary>
    /// Always the digits-only form from Digits, so Find and Forget match whatever dashes or spaces
    /// were typed.
    /// </summary>
    public string HostId { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Whether the person kept this host by name, with its password.
    /// </summary>
    public bool Saved { get; init; }
    public string Secret { get; init; } = "";
    public long LastUsed { get; init; }
    /// <summary>
    /// True for a host we did NOT save ourselves but pulled down from the signed-in account
    /// via sync. We still show it under Saved, but we will not re-upload it (it is already
    /// the server's) and we will drop it again if it disappears upstream. Older files that
    /// predate this flag read it as false, so local entries stay local.
    /// </summary>
    public bool Synced { get; init; }

    /// <summary>
    /// Groups the id in threes for display, so "123456789" reads "123 456 789"; a trailing short
    /// group stays short.
    /// </summary>
    [JsonIgnore] public string DisplayId =>
        string.Join(' ', HostId.Chunk(3).Select(c => new string(c)));

    [JsonIgnore] public string Title => string.IsNullOrWhiteSpace(Name) ? DisplayId : Name;
}

/// <summary>
/// The one place the controller remembers hosts, recent and saved alike, so every caller
/// reads the same list with no stale in-memory copy to keep in step.
///
/// <para>The load and the store are delegates, so a test can run against nothing at all and
/// the real one against <c>hosts.json</c> in the app data folder.</para>
///
/// <para>Host ids plus last-used times are plain JSON. The saved passwords ride in the very
/// same file; see <c>AppDataDir</c>.</para>
/// </summary>
public sealed class HostBook
{
    /// <summary>How many recent hosts stay on disk. Saved hosts are kept past this.</summary>
    public const int MaxRecent = 12;

    /// <summary>
    /// Case-insensitive reading lets hand-edited or older files with different key casing still
    /// load.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    readonly Func<string?> _load;
    readonly Action<string> _store;
    List<HostEntry> _entries;

    public HostBook(Func<string?> load, Action<string> store)
    {
        _load = load;
        _store = store;
        _entries = Read();
    }

    /// <summary>Nothing behind it at all, for tests and for a machine with no writable disk.</summary>
    public static HostBook InMemory()
    {
        string? held = null;
        return new HostBook(() => held, v => held = v);
    }

    /// <summary>Hosts the person named, A-Z by what they called them, ignoring case.</summary>
    public IReadOnlyList<HostEntry> Saved =>
        _entries.Where(e => e.Saved).OrderBy(e => e.Title.ToLowerInvariant(),
            StringComparer.Ordinal).ToList();

    /// <summary>Hosts only ever used, newest first.</summary>
    public IReadOnlyList<HostEntry> Recent =>
        _entries.Where(e => !e.Saved).OrderByDescending(e => e.LastUsed).ToList();

    /// <summary>The entry for this host, saved or recent, or null.</summary>
    public HostEntry? Find(string hostId)
    {
        var id = Digits(hostId);
        return _entries.FirstOrDefault(e => e.HostId == id);
    }

    /// <summary>Remember that this host was just used.</summary>
    public void RecordUse(string hostId, long now)
    {
        var id = Digits(hostId);
        if (id.Length == 0) return;
        var existing = Find(id);
        // Keeps the name, password and Saved flag of an existing entry and only moves LastUsed, so
        // using a saved host never demotes it to recent.
        Put((existing ?? new HostEntry { HostId = id }) with { LastUsed = now });
    }

    /// <param name="synced"> marks this entry as mirrored from the signed-in account, so the
    /// reconcile may drop it again and we do not upload our own writes back. A deliberate save
    /// by the person is false: they are saying it should stay.</param>
    public void Save(string hostId, string name, string secret, long now, bool synced = false)
    {
        var id = Digits(hostId);
        if (id.Length == 0) return;
        // Re-saving keeps the original LastUsed rather than resetting it to now; a brand-new save
        // takes now.
        Put(new HostEntry
        {
            HostId = id,
            Name = name.Trim(),
            Saved = true,
            Secret = secret,
            LastUsed = Find(id)?.LastUsed ?? now,
            Synced = synced,
        });
    }

    /// <summary>Mark an already present host as mirrored from the account.</summary>
    public void MarkSynced(string hostId)
    {
        var entry = Find(hostId);
        // Only a by-hand saved entry is flipped; recent entries and ones already synced are left
        // alone and no write happens.
        if (entry is { Saved: true, Synced: false }) Put(entry with { Synced = true });
    }

    /// <summary>Remove every account mirrored host so a sign-out leaves no account memory behind.</summary>
    public void DropSynced()
    {
        if (!_entries.Any(e => e.Synced)) return;
        _entries = _entries.Where(e => !e.Synced).ToList();
        Write();
    }

    /// <summary>Bring the mirrored, saved part of the book to exactly <paramref name="serverIds"/> after a sync.</summary>
    /// <remarks>What reconciles means: a host deleted on another of your devices should disappear
    /// here. Hosts kept by hand are wholly the person's, so they cannot be decided here and are
    /// only ever removed by hand.</remarks>
    public int ReplaceSynced(IEnumerable<string> serverIds)
    {
        // Server ids go through Digits too, so formatting differences never count as a deletion.
        var keep = serverIds.Select(Digits).ToHashSet();
        // Entries not marked Synced always survive, whatever the server list says; an empty server
        // list drops every synced entry.
        var next = _entries.Where(e => !e.Synced || keep.Contains(e.HostId)).ToList();
        var removed = _entries.Count - next.Count;
        if (removed == 0) return 0;
        _entries = next;
        Write();
        return removed;
    }

    /// <summary>Forget a host entirely, whether or not it was saved.</summary>
    public void Forget(string hostId)
    {
        var id = Digits(hostId);
        // Writes even when nothing matched; an empty or digit-free id removes only entries whose
        // id is empty, which Read never keeps.
        _entries = _entries.Where(e => e.HostId != id).ToList();
        Write();
    }

    void Put(HostEntry entry)
    {
        // Removing any entry with the same id first makes Put an upsert, so an id appears at most
        // once.
        var others = _entries.Where(e => e.HostId != entry.HostId).ToList();
        // Recent is capped so the book does not grow without bound from one-off lookups.
        var recent = others.Where(e => !e.Saved);
        if (!entry.Saved) recent = recent.Append(entry);
        var saved = others.Where(e => e.Saved);
        if (entry.Saved) saved = saved.Append(entry);
        // Saved entries are never counted against MaxRecent; with 12 recent already present, a
        // thirteenth use drops the oldest by LastUsed.
        _entries = saved.Concat(recent.OrderByDescending(e => e.LastUsed).Take(MaxRecent))
            .ToList();
        Write();
    }

    /// <summary>
    /// Any load or parse failure yields an empty book instead of throwing from the constructor, so
    /// a corrupt file starts fresh and is overwritten on the next change.
    /// </summary>
    List<HostEntry> Read()
    {
        try
        {
            var raw = _load();
            return string.IsNullOrWhiteSpace(raw)
                ? []
                : JsonSerializer.Deserialize<List<HostEntry>>(raw, Json)?
                    .Where(e => e is not null && !string.IsNullOrEmpty(e.HostId))
                    .Select(e => e with { Name = e.Name ?? "" }).ToList() ?? [];
        }
        catch { return []; }
    }

    void Write() => _store(JsonSerializer.Serialize(_entries, Json));

    /// <summary>Just the digits of a host id, regardless of the dashes or spaces typed.</summary>
    public static string Digits(string hostId) => new(hostId.Where(c => c is >= '0' and <= '9').ToArray());
}

/// <summary>
/// The one place the host book lives on disk, so "saved" really does mean the same list
/// everywhere instead of one list per screen.
/// </summary>
public static class HostBookFile
{
    public static string Path => System.IO.Path.Combine(AppDataDir.Path, "hosts.json");

    public static HostBook Open() => Open(Path);

    public static HostBook Open(string path) => new(
        () => { try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch { return null; } },
        json => { try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Writing to a temporary file and moving it over keeps a crash mid-write from leaving
            // a half-written hosts.json.
            var tmp = path + ".tmp"; File.WriteAllText(tmp, json); File.Move(tmp, path, true); }
            catch { /* the list is still right in memory for this run */ } });
}

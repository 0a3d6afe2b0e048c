using System.Collections.Concurrent;
using System.Text.Json;
using Melromex.Shared;

namespace Melromex.Controller.Training;

/// <summary>
/// Correlates Bantuan-panel requests with the server's replies over the existing
/// controller link.
///
/// <para>Request/response matching uses the request's own id: each `training.*` request
/// carries one, each reply echoes it, and a waiter created before the send (stored under
/// the id) wakes when the matching reply arrives. Events (`training.event`) go to
/// <see cref="Event"/> instead.</para>
/// </summary>
public sealed class TrainingClient : IDisposable
{
    /// <summary>How long <see cref="RequestAsync"/> waits for a reply by default.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly IControllerLink _link;
    private readonly Func<string> _newId;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<TrainingReply>> _pending = new();
    private bool _disposed;

    /// <summary>One `training.event` (narration / session boundary / lpt.finished).</summary>
    public event Action<TrainingEventInfo>? Event;
    /// <summary>One decoded narration clip (<see cref="TrainingAudioClip"/>).</summary>
    public event Action<TrainingAudioClip>? Audio;

    /// <summary>
    /// <paramref name="link"/> provides the controller connection; new ids default to
    /// <c>op-</c>-prefixed GUID slices. Subscribes to the link's <c>OnText</c>;
    /// <see cref="Dispose"/> unsubscribes so a closed panel stops dispatching into dead UI.
    /// </summary>
    public TrainingClient(IControllerLink link, Func<string>? newId = null)
    {
        _link = link;
        _newId = newId ?? (() => "op-" + Guid.NewGuid().ToString("N")[..12]);
        _link.OnText += OnText;
    }

    /// <summary>
    /// Encode <paramref name="args"/> under a fresh id, send it, and await the matching
    /// reply. Resolves with the server's <c>training.reply</c> (<see cref="TrainingReply.Ok"/>
    /// false on a refusal). If the send fails, no reply lands inside <paramref name="timeout"/>
    /// or the client is disposed first, the result is a non-ok <see cref="TrainingReply"/>,
    /// never a thrown exception. The pending waiter is always removed afterwards.
    /// </summary>
    public async Task<TrainingReply> RequestAsync(string op, object? args = null, TimeSpan? timeout = null)
    {
        var id = _newId();
        // Continuations run asynchronously so that completing the waiter inside OnText doesn't
        // resume the caller on the link's receive path.
        var tcs = new TaskCompletionSource<TrainingReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the send, so a reply that arrives before SendJsonAsync
        // returns still finds it.
        _pending[id] = tcs;
        try
        {
            var argsEl = args is null ? (JsonElement?)null : JsonSerializer.SerializeToElement(args, args.GetType(), Protocol.JsonOptions);
            try { await _link.SendJsonAsync(new TrainingRequest(id, op, argsEl)); }
            catch (Exception e) { return new TrainingReply(id, false, $"tidak terkirim: {e.Message}", null, false); }
            // On timeout the waiter stays incomplete; the finally block removes it, and a late
            // reply then falls through to the unmatched case.
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeout ?? DefaultTimeout));
            return winner == tcs.Task ? await tcs.Task : TrainingReply.Timeout(id);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    /// <summary>Demux one controller text frame; unknown or malformed ones are dropped.</summary>
    public void OnText(string json)
    {
        // After Dispose, frames are dropped even if one was already being delivered while the
        // handler was unsubscribed.
        if (_disposed) return;
        switch (TrainingWire.Parse(json))
        {
            // TrySetResult ignores a second reply with the same id and a reply racing Dispose;
            // only the first result wins.
            case TrainingReply reply when _pending.TryGetValue(reply.Id, out var tcs):
                tcs.TrySetResult(reply);
                break;
            case TrainingReply:
                // A reply nobody's waiting for anymore (request timed out) or given an id
                // we never used.
                break;
            case TrainingEventInfo evt:
                Event?.Invoke(evt);
                break;
            case TrainingAudioClip clip:
                Audio?.Invoke(clip);
                break;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _link.OnText -= OnText;
        // Each waiter is completed with a non-ok reply instead of being cancelled, keeping
        // RequestAsync free of thrown exceptions; the empty id marks it as not coming from the
        // server.
        foreach (var tcs in _pending.Values)
            tcs.TrySetResult(new TrainingReply("", false, "panel ditutup", null, false));
    }
}

/// <summary>
/// A transcript line the feed box shows. Equality is structural.
/// </summary>
public sealed record FeedLine(long Seq, string Time, string Kind, string Text)
{
    /// <summary>What the Bantuan tab's feed box renders.</summary>
    public string Display { get => $"{Time}  {Text}"; }
}

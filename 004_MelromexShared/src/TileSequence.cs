namespace Melromex.Shared;

/// <summary>
/// The one rule of partial frames, shared so it cannot drift between the two
/// clients: does this frame — and every frame from now on — leave the picture
/// intact?
///
/// It DOES exactly when it is a full frame, or when no frame has been skipped
/// since the last full one.
/// </summary>
public sealed class TileSequence
{
    private uint _last;
    private bool _any;
    /// <summary>
    /// This starts true because nothing is known to be intact until a full frame arrives.
    /// </summary>
    private bool _holes = true;

    /// <summary>Record one frame. Returns true while a frame has been skipped since the last full one.</summary>
    public bool Accept(uint seq, bool full)
    {
        // _last + 1 wraps in uint, so seq 0 after uint.MaxValue still counts as contiguous. The
        // first frame is never contiguous.
        var contiguous = _any && seq == _last + 1;
        if (full)
            _holes = false; // the whole picture arrived
        else if (!contiguous)
            _holes = true;  // something in between did not

        _last = seq;
        _any = true;
        return _holes;
    }

    /// <summary>
    /// _last is kept, but with _any false the next non-full frame counts as a hole.
    /// </summary>
    public void Reset()
    {
        _any = false;
        _holes = true;
    }
}

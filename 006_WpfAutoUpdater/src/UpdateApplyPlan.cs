namespace WpfAutoUpdater;

public enum UpdateApplyMode
{
    /// <summary>Install folder is writable; apply the update directly in-session.</summary>
    Direct,
    /// <summary>Install folder isn't writable and we're not elevated yet; apply it elevated.</summary>
    Elevated,
    /// <summary>Install folder isn't writable and we either can't prompt or are already
    /// elevated; don't apply in-session.</summary>
    Skip,
}

/// <summary>Pure decision logic for how to apply a downloaded update. Static: no runner/logging/
/// reporter instance involved.</summary>
public static class UpdateApplyPlan
{
    public static UpdateApplyMode Decide(bool installDirWritable, bool alreadyElevated, bool mayPrompt)
    {
        if (installDirWritable) return UpdateApplyMode.Direct;
        // An elevated process cannot relaunch itself non-elevated, so it does not apply the update
        // in-session.
        if (alreadyElevated) return UpdateApplyMode.Skip;          // can't relaunch back non-elevated
        // Without a prompt, elevation cannot be requested, e.g. in headless or scripted runs.
        if (!mayPrompt) return UpdateApplyMode.Skip;                // headless/scripted
        return UpdateApplyMode.Elevated;
    }

    public static bool CanWriteTo(string directory)
    {
        try
        {
            // A random name keeps concurrent probes from colliding with each other or with a real
            // file.
            var probe = Path.Combine(directory, $".rc-write-probe-{Guid.NewGuid():N}");
            // DeleteOnClose removes the probe when disposed; any failure, including a missing
            // directory, counts as not writable.
            using var fs = File.Create(probe, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch { return false; }
    }
}

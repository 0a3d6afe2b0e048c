using System;
using System.IO;

namespace Melromex.Shared.Updating;

/// <summary>
/// Cleanup of the staging directories an update leaves in the temp folder.
/// </summary>
public static class UpdateStaging
{
    /// <summary>
    /// How old a staging directory must be before it is taken. An update is
    /// staged shortly before its updater acts on it, so an hour is far past
    /// any legitimate update in flight.
    /// </summary>
    public static readonly TimeSpan MinAge = TimeSpan.FromHours(1);

    /// <summary>
    /// Only directories whose names start with this are ever considered for deletion.
    /// </summary>
    public const string Prefix = "auto-update-staging-";

    /// <summary>
    /// Delete every staging directory in <paramref name="tempDir"/> older
    /// than <see cref="MinAge"/>, returning how many were taken. Never
    /// throws: cleanup is best-effort, and a staging directory that will not
    /// go now is left for a later call.
    /// </summary>
    public static int CleanStale(string tempDir, DateTime nowUtc)
    {
        var removed = 0;
        try
        {
            // This outer catch covers a missing or unreadable tempDir, in which case 0 is
            // returned.
            foreach (var dir in Directory.EnumerateDirectories(tempDir, Prefix + "*"))
            {
                // A directory that fails, for example because it is in use or access is denied, is
                // skipped, and the rest are still processed.
                try
                {
                    // nowUtc must be UTC, because it is compared with the directory's own UTC
                    // last-write time.
                    if (nowUtc - Directory.GetLastWriteTimeUtc(dir) < MinAge) continue;
                    Directory.Delete(dir, recursive: true);
                    removed++;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return removed;
    }
}

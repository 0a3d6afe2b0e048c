namespace Updater;

/// <summary>
/// Applies a staged update, then relaunches the app. The two side-effecting steps are
/// taken as arguments so the sequencing can be tested without either.
/// </summary>
public static class UpdaterCore
{
    /// <summary>
    /// How long each <see cref="Retry"/> call keeps retrying a locked file. Each call
    /// waits on its own clock, independently.
    /// </summary>
    public static readonly TimeSpan LockWait = TimeSpan.FromSeconds(30);

    public static UpdateOutcome Apply(
        string stagingDir,
        string appDir,
        Action copy,
        Action launch,
        Action<string>? log = null)
    {
        // Stays Applied only if copy() returns without throwing.
        var outcome = UpdateOutcome.Applied;
        try
        {
            copy();

            // Best-effort immediate cleanup of the staging directory.
            try
            {
                // Runs only after a successful copy. On rollback, staging is kept.
                if (Directory.Exists(stagingDir))
                    Directory.Delete(stagingDir, recursive: true);
            }
            catch
            {
                // Best-effort only.
            }
        }
        // A copy whose restore failed too (the AggregateException of CopyWithRollback) is no
        // rollback: it goes up as a fatal error, after the launch below.
        catch (Exception e) when (e is not AggregateException)
        {
            outcome = UpdateOutcome.RolledBack;
            log?.Invoke("[Updater] update failed, rolled back to the installed version: " + e.Message);
        }
        finally
        {
            // The app must come back no matter how the copy above went. A failed update
            // leaves it on the previous version — which is far better than leaving it down.
            launch();
        }

        return outcome;
    }

    /// <summary>
    /// Copies <paramref name="sourceDir"/> over <paramref name="targetDir"/>, retrying
    /// genuine file locks for a bit because the main process can take a moment to fully
    /// release its handles after exiting.
    /// </summary>
    public static void CopyWithRollback(string sourceDir, string targetDir, Action<string>? log = null)
    {
        // Rollback backups live in a temp directory outside the app folder.
        string backupDir = Path.Combine(
            Path.GetTempPath(), $"update-rollback-{Guid.NewGuid():N}");

        // Each entry is { backup file, the path it protects }.
        // Only files that get overwritten are backed up; files that exist only in the
        // target are never touched.
        var backedUp = new List<(string backup, string protectedFile)>();
        // Restores that failed; their backups are kept, and the copy is not reported as rolled back.
        var unrestored = new List<Exception>();
        try
        {
            // The file list is taken once up front; files added to staging during the copy are not
            // picked up.
            var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                string file = files[i];
                string rel = Path.GetRelativePath(sourceDir, file);
                string destFile = Path.Combine(targetDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);

                string name = Path.GetFileName(destFile);

                // The updater's own files may be locked while it runs: try once, skip if locked.
                if (name.StartsWith("Updater.", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Copy(file, destFile, overwrite: true);
                        log?.Invoke("  Copied: " + rel);
                    }
                    catch (IOException)
                    {
                        log?.Invoke("[Updater] Skipped (locked, expected): " + rel);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        log?.Invoke("[Updater] Skipped (access denied, expected): " + rel);
                    }
                    continue;
                }

                // First-time additions get no backup; rollback only restores overwritten files.
                if (File.Exists(destFile))
                {
                    // Relative paths are preserved, so files with the same name in different
                    // subfolders do not collide in the backup.
                    string backupFile = Path.Combine(backupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);
                    Retry(() => File.Copy(destFile, backupFile, overwrite: true));

                    // Added only after the backup copy succeeded, so rollback never restores from
                    // a missing backup.
                    backedUp.Add((backupFile, destFile));
                }

                // If this throws, the file was backed up above and is restored in the catch below.
                Retry(() => File.Copy(file, destFile, overwrite: true));
                log?.Invoke("  Copied: " + rel);
            }
        }
        catch (Exception copyError)
        {
            // Failure recovery: put back every file that was overwritten.
            log?.Invoke($"[Updater] copy failed; restoring {backedUp.Count} file(s)");
            foreach (var (backup, protectedFile) in backedUp)
            {
                // A restore waits out a lock as the copy does; one failure does not stop the
                // remaining restores.
                try { Retry(() => File.Copy(backup, protectedFile, overwrite: true)); }
                catch (Exception e)
                {
                    log?.Invoke($"[Updater] could not restore {protectedFile}; its previous version stays at {backup}");
                    unrestored.Add(e);
                }
            }
            if (unrestored.Count > 0)
                throw new AggregateException(
                    $"copy failed and {unrestored.Count} file(s) could not be restored; their previous versions stay in {backupDir}",
                    unrestored.Prepend(copyError));
            // Rethrowing lets Apply report RolledBack while keeping the original exception
            // message.
            throw; // Still reported upward, but the folder is no longer left mixed.
        }
        finally
        {
            try
            {
                // Runs on success and failure alike, after any restore has finished reading the
                // backups; the backups of files left unrestored are kept.
                if (unrestored.Count == 0 && Directory.Exists(backupDir))
                    Directory.Delete(backupDir, recursive: true);
            }
            catch { }
        }
    }

    // 100 → 200 → 400 → 800 → 1600 → 2000 ms, capped: quick at first, patient later.
    private static void Retry(Action op)
    {
        // Sleeps follow the 100→2000 ms ladder until 30 s pass. The attempt after the deadline
        // rethrows the last lock error.
        var deadline = DateTime.UtcNow + LockWait;
        int pause = 100;
        while (true)
        {
            try
            {
                op();
                return;
            }
            // Only file locks and access denials are retried; anything else fails at once.
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(pause);
                pause = Math.Min(pause * 2, 2000);
            }
        }
    }
}

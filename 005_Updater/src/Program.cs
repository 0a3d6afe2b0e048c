using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Updater;

/// <summary>
/// Entry point of the update helper. Exit codes: 0 applied, 1 fatal error or bad arguments (a
/// failed copy whose restore failed too among them), 2 relaunch failed, 3 aborted before copying
/// because files stayed locked, 4 copy rolled back.
/// </summary>
internal class Program
{
    // Visible feedback channel.
    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    // Best-effort log to the console and app dir
    private static string _logPath = "";

    /// <summary>
    /// Logging must never throw, so an unwritable log file is silently ignored. The line always
    /// reaches the console, even when no log path was found.
    /// </summary>
    private static void Log(string line)
    {
        Console.WriteLine(line);
        try
        {
            // An empty path means ResolveLogPath found no writable folder, so only the console
            // receives the line.
            if (_logPath.Length > 0)
                File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch { }
    }

    // Prefer next to the exe, but it may not be writable, so then fall back to %LOCALAPPDATA%
    private static string ResolveLogPath(string appDir, string productName)
    {
        string[] candidates =
        {
            appDir,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                productName),
        };
        foreach (var dir in candidates)
        {
            try
            {
                Directory.CreateDirectory(dir);
                var p = Path.Combine(dir, "update.log");
                // Appending nothing proves the folder accepts writes without changing any existing
                // log content. A failure moves on to the next candidate.
                File.AppendAllText(p, "");
                return p;
            }
            catch
            {
            }
        }
        // An empty string signals "no file log" to Log and to the error dialog.
        return "";
    }

    private static int Main(string[] args)
    {
        try
        {
            // Args: [0] main process PID (wait until it exits), [1] staging dir (new files), [2] path to the app exe
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Updater.exe <mainPid> <stagingDir> <appExePath>");
                return 1;
            }

            // A non-numeric PID throws here and ends in the fatal handler with exit code 1, before
            // any log file exists.
            int mainPid = int.Parse(args[0]);
            string stagingDir = args[1];
            string appExePath = args[2];
            // Optional fourth argument. It names the fallback log folder and the dialog caption;
            // blank or missing falls back to the default name.
            string productName = args.Length >= 4 && !string.IsNullOrWhiteSpace(args[3])
                ? args[3]
                : "Aplikasi";
            string appDir = Path.GetDirectoryName(appExePath)!;

            _logPath = ResolveLogPath(appDir, productName);
            Log("[Updater] === patch start === staging=" + stagingDir + " app=" + appDir);

            Log($"[Updater] Waiting for process {mainPid} to exit...");
            bool exited = true;
            try
            {
                // GetProcessById throws ArgumentException when the PID no longer exists, which
                // leaves exited as true.
                exited = Process.GetProcessById(mainPid).WaitForExit(TimeSpan.FromSeconds(30));
            }
            catch (ArgumentException)
            {
                Log("[Updater] Main process already exited.");
            }

            // WARNING ONLY — still proceed.
            // The writability check below keeps waiting for the locks to come free.
            if (!exited)
            {
                Log($"[Updater] WARNING: process {mainPid} was STILL RUNNING after 30s.");
            }

            Log($"[Updater] Copying files from {stagingDir} to {appDir}...");

            // Wait for every file we're about to write to actually be writable.
            // Abort if one stays locked too long, rather than leaving a half-old, half-new mix.
            var locked = WaitUntilWritable(stagingDir, appDir, TimeSpan.FromSeconds(60));
            // Any locked file aborts the whole update, so the folder is never partly overwritten.
            if (locked.Count > 0)
            {
                string shown = string.Join(Environment.NewLine,
                    locked.Select(f => "  - " + f));
                Log($"[Updater] ABORTED — {locked.Count} file(s) cannot be written:{Environment.NewLine}{shown}");

                // Nothing has been copied yet, so the app folder still holds the previous version.
                Log("[Updater] Nothing was changed. The app is still on its previous version.");
                // Name whoever is actually holding the folder, when we can find them; looked up
                // before the relaunch, so the app just started is not named among them.
                var holders = DescribeHolders(appDir);
                if (holders.Count > 0)
                    Log("[Updater] Still running from the app folder: " + string.Join(", ", holders));
                else
                    Log("[Updater] No process was found running from the app folder.");

                // The app is relaunched before the dialog, because MessageBox blocks until the
                // user dismisses it.
                TryRelaunch(appExePath, appDir);

                string nl = Environment.NewLine;
                string holderLine = holders.Count > 0
                    ? "Program berikut masih berjalan dari folder aplikasi dan menahan berkasnya:"
                      + nl + string.Join(nl, holders.Select(h => "  - " + h))
                      + nl + nl + "Mohon tutup program itu lalu jalankan pembaruannya lagi."
                    : "Tidak ada program dari folder aplikasi yang terdeteksi masih berjalan, jadi "
                      + "kemungkinan penyebabnya folder aplikasi butuh izin Administrator (misalnya "
                      + "di Program Files), berkasnya read-only, atau ditahan antivirus.";

                // 0x10 is MB_ICONERROR. The call blocks until the user closes the dialog.
                MessageBox(
                    0,
                    "Pembaruan GAGAL dipasang." + nl + nl
                    + $"{locked.Count} berkas tidak bisa ditimpa walaupun sudah ditunggu 60 detik." + nl + nl
                    + holderLine + nl + nl
                    + "Aplikasi TETAP berjalan di versi lama — tidak ada data yang berubah." + nl + nl
                    + "Mohon hubungi tim dukungan dan sebutkan pesan ini. "
                    + "Rinciannya tersimpan di:" + nl
                    + (_logPath.Length > 0 ? _logPath : "(log tidak bisa ditulis)"),
                    productName + " — Pembaruan Gagal",
                    0x10);

                // Distinct from the fatal-error code 1: nothing was applied.
                return 3;
            }

            // Assigned inside the launch callback, which Apply always runs, even when the copy
            // fails.
            bool relaunched = true;
            var outcome = UpdaterCore.Apply(
                stagingDir,
                appDir,
                () => UpdaterCore.CopyWithRollback(stagingDir, appDir, Log),
                () =>
                {
                    Log("[Updater] Launching " + appExePath + "...");
                    relaunched = TryRelaunch(appExePath, appDir);
                },
                Log);

            // A failed relaunch takes precedence over a rollback: exit code 2 is returned even if
            // the copy was also rolled back.
            if (!relaunched)
                return 2;

            // Distinct from success (0) and hard failure (1). The app came back, but the
            // new files never made it into the folder.
            if (outcome == UpdateOutcome.RolledBack)
            {
                Log("[Updater] === patch FAILED, previous version restored and relaunched ===");
                return 4;
            }

            Log("[Updater] === patch done ===");
            return 0;
        }
        catch (Exception e)
        {
            Log($"[Updater] Fatal error: {e}");
            return 1;
        }
    }

    // A failed relaunch is reported back so the caller does not pretend everything is fine
    private static bool TryRelaunch(string appExePath, string appDir)
    {
        try
        {
            // UseShellExecute starts the app as an independent process rather than a child tied to
            // this console.
            Process.Start(new ProcessStartInfo
            {
                FileName = appExePath,
                WorkingDirectory = appDir,
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception e)
        {
            Log("[Updater] Relaunch failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Waits for every target file to become writable, retrying for up to
    /// <paramref name="timeout"/>. Returns the files that are still locked when the deadline
    /// passes — usually empty, in which case the copy can proceed.
    /// </summary>
    private static List<string> WaitUntilWritable(string sourceDir, string targetDir, TimeSpan timeout)
    {
        // The deadline is checked only after a probe, so at least one full probe always runs, even
        // with a zero timeout.
        var deadline = DateTime.UtcNow + timeout;
        int probes = 0;
        while (true)
        {
            var blocked = FindUnwritable(sourceDir, targetDir);
            probes++;
            if (blocked.Count == 0)
            {
                if (probes > 1)
                    Log($"[Updater] Files released after {probes} probes.");
                return blocked;
            }
            if (DateTime.UtcNow >= deadline)
            {
                Log($"[Updater] Gave up after {timeout.TotalSeconds:0}s — {blocked.Count} file(s) still held.");
                return blocked;
            }
            // Logged only on the first failed probe to avoid one line every 500 ms. Sixty seconds
            // gives about 120 probes.
            if (probes == 1)
                Log($"[Updater] {blocked.Count} file(s) still held; waiting up to {timeout.TotalSeconds:0}s...");
            Thread.Sleep(500);
        }
    }

    /// Describes processes whose executable lives in the app folder — what is stopping the swap
    private static List<string> DescribeHolders(string appDir)
    {
        var result = new List<string>();
        try
        {
            // The trailing separator is trimmed here and added back in the comparison below. This
            // way "C:\App" does not match "C:\AppData\x.exe".
            string root = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar);
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    try
                    {
                        string? exe = p.MainModule?.FileName;
                        if (string.IsNullOrEmpty(exe)) continue;
                        if (!Path.GetFullPath(exe).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                        // This updater may itself live in the app folder and must not be named as
                        // a blocker.
                        if (p.Id == Environment.ProcessId) continue;
                        result.Add($"{p.ProcessName} (pid {p.Id})");
                    }
                    catch { }          // 32-bit/system processes aren't readable — skip
                }
                finally
                {
                    // Every Process from GetProcesses holds a handle, so it is disposed even when
                    // skipped.
                    p.Dispose();
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Tests writability by opening each target file the way the copy will, for write and nothing
    /// more. Locked, read-only or write-denied files are all reported up front.
    /// </summary>
    private static List<string> FindUnwritable(string sourceDir, string targetDir)
    {
        var blocked = new List<string>();
        // Only files present in staging are probed; extra files in the target folder are never
        // checked.
        foreach (string src in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(sourceDir, src);
            string name = Path.GetFileName(rel);

            // The updater's own files may be locked while it runs; CopyWithRollback tolerates
            // a failed copy of them. Skip them here.
            if (name.StartsWith("Updater.", StringComparison.OrdinalIgnoreCase)) continue;

            string dest = Path.Combine(targetDir, rel);
            try
            {
                // Opening an existing file for write cannot create or delete anything,
                // so a successful open here means the copy below can succeed
                if (File.Exists(dest))
                {
                    // FileShare.ReadWrite lets the probe succeed while other readers hold the
                    // file. Only conflicting write or exclusive locks fail it.
                    using (new FileStream(dest, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                    {
                    }
                    continue;
                }

                // A new file never existed — check the folder will take one.
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using (new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                }
                // The probe file is removed so the abort path leaves no empty files behind. Any
                // directories created above remain.
                File.Delete(dest);
            }
            catch (Exception e)
            {
                // Each entry keeps the relative path plus the exception type and message for the
                // log and the dialog count.
                blocked.Add($"{rel} — {e.GetType().Name}: {e.Message}");
            }
        }
        return blocked;
    }
}

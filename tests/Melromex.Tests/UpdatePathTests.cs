using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using WpfAutoUpdater;

namespace Melromex.Tests;

/// <summary>The built example and Updater programs, run as programs in folders of their own.</summary>
static class UpdatePrograms
{
    /// <summary>
    /// The build records the example's output folder in assembly metadata. Single throws when that
    /// entry is absent.
    /// </summary>
    static readonly string ExampleDir = typeof(UpdatePrograms).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ExampleDir").Value!;

    /// <summary>A fresh app folder holding the example and Updater.exe beside it.</summary>
    public static string AppFolder()
    {
        var dir = Directory.CreateTempSubdirectory("app-").FullName;
        // Only top-level files are copied, not subfolders.
        foreach (var f in Directory.GetFiles(ExampleDir)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        return dir;
    }

    public static (int Exit, string Out, string Err) Run(string exe, IDictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // These entries override inherited variables; everything else is inherited.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // Stderr drains in the background while stdout is read, so a child that fills one pipe
        // cannot block on it.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    public static void WaitFor(Func<bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < deadline) Thread.Sleep(100);
        Assert.True(done());
    }

    /// <summary>An app whose every start appends a line to <c>ran.txt</c> beside it.</summary>
    public static string ScriptApp(string dir)
    {
        var app = Path.Combine(dir, "app");
        // Uses the script's own path, so ran.txt lands beside the app whatever the working
        // directory.
        File.WriteAllText(app, "#!/bin/sh\necho ran >> \"$(dirname \"$0\")/ran.txt\"\n");
        // 0b111_101_101 is 0755: owner rwx, group and others r-x.
        File.SetUnixFileMode(app, (UnixFileMode)0b111_101_101);
        return app;
    }

    /// <summary>A pid that is certainly gone.</summary>
    public static int DeadPid()
    {
        // `true` exits at once, so after WaitForExit the pid names no running process.
        using var p = Process.Start(new ProcessStartInfo("true"))!;
        p.WaitForExit();
        return p.Id;
    }

    public static string Folder(params (string Name, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("files-").FullName;
        foreach (var (name, text) in files)
        {
            // Creates parent folders for nested names such as "lib/x.dat".
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name))!);
            File.WriteAllText(Path.Combine(dir, name), text);
        }
        return dir;
    }
}

public class ExampleUpdateTests
{
    /// <summary>Signs a package of new files, offers it as 1.1.0 and runs the example against it.</summary>
    static async Task<(int Exit, string Err, string App, string Temp)> RunExample(Action<string>? tamper = null)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = UpdatePrograms.Folder(("notes.txt", "new in 1.1.0"), ("docs/help.txt", "help"));
        SignatureVerifier.Sign(package, key);
        // Tampering happens after signing, so the manifest no longer matches the files.
        tamper?.Invoke(package);
        var packages = Directory.CreateTempSubdirectory("packages-").FullName;
        // The package name carries the offered version, 1.1.0.
        ZipFile.CreateFromDirectory(package, Path.Combine(packages, "WpfAutoUpdater.Example-1.1.0.zip"));

        await using var server = await Servers.StartAsync(packages: packages);
        var app = UpdatePrograms.AppFolder();
        var temp = Directory.CreateTempSubdirectory("tmp-").FullName;
        var env = new Dictionary<string, string>
        {
            ["SSL_CERT_FILE"] = server.CertPath, ["TMPDIR"] = temp, ["XDG_DATA_HOME"] = temp,
        };
        var (exit, _, err) = UpdatePrograms.Run(Path.Combine(app, "WpfAutoUpdater.Example"), env,
            server.HttpsUrl, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        return (exit, err, app, temp);
    }

    [Fact]
    public async Task ExampleDownloadsVerifiesAppliesAndIsRelaunched()
    {
        var (exit, err, app, temp) = await RunExample();
        Assert.True(exit == 0, err);
        var log = Path.Combine(app, "example.log");
        // Two log lines: one from the first run, one from the relaunch after the update.
        UpdatePrograms.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
        Assert.Equal("new in 1.1.0", File.ReadAllText(Path.Combine(app, "notes.txt")));
        Assert.Equal("help", File.ReadAllText(Path.Combine(app, "docs", "help.txt")));
        // The signature manifest is not copied into the app.
        Assert.False(File.Exists(Path.Combine(app, SignatureVerifier.ManifestName)));
        Assert.Empty(Directory.GetDirectories(temp, "auto-update-staging-*"));
        Assert.Contains("=== patch done ===", File.ReadAllText(Path.Combine(app, "update.log")));
    }

    [Fact]
    public async Task TamperedPackageIsRefusedWithNothingApplied()
    {
        var (exit, err, app, _) = await RunExample(p => File.WriteAllText(Path.Combine(p, "notes.txt"), "changed"));
        Assert.Equal(1, exit);
        Assert.Contains("hash mismatch", err);
        Assert.False(File.Exists(Path.Combine(app, "notes.txt")));
        Assert.False(File.Exists(Path.Combine(app, "update.log")));
        // One line only: the app was never relaunched.
        Assert.Single(File.ReadAllLines(Path.Combine(app, "example.log")));
    }
}

public class UpdaterAppliesTests
{
    [Fact]
    public void AppliesTheStagedFilesAndRelaunches()
    {
        var app = UpdatePrograms.AppFolder();
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        var staging = UpdatePrograms.Folder(("a.txt", "new"), ("sub/b.txt", "added"));
        // Arguments: a pid already gone so nothing is waited on, the staging folder, the app to
        // relaunch, and the title used in messages.
        var (exit, output, _) = UpdatePrograms.Run(Path.Combine(app, "Updater.exe"), null,
            UpdatePrograms.DeadPid().ToString(), staging, UpdatePrograms.ScriptApp(app), "Melromex");
        Assert.True(exit == 0, output);
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(app, "sub", "b.txt")));
        // Staging is removed on success; the failing updates below keep it.
        Assert.False(Directory.Exists(staging));
        UpdatePrograms.WaitFor(() => File.Exists(Path.Combine(app, "ran.txt")));
    }
}

public class UpdaterRollbackTests
{
    /// <summary>An app holding a.txt "old" and a staged a.txt "new" whose copy then fails.</summary>
    static (string App, string Staging) FailingUpdate()
    {
        var app = UpdatePrograms.AppFolder();
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        var staging = UpdatePrograms.Folder(("a.txt", "new"));
        // A staged entry that cannot be read: copied after a.txt, it fails the copy.
        Directory.CreateDirectory(Path.Combine(staging, "z"));
        // A dangling link: reading it fails, after a.txt is already copied.
        File.CreateSymbolicLink(Path.Combine(staging, "z", "gone.dll"), "/nonexistent/gone.dll");
        return (app, staging);
    }

    [Fact]
    public void FailedCopyRestoresTheOverwrittenFiles()
    {
        var (app, staging) = FailingUpdate();
        var (exit, output, _) = UpdatePrograms.Run(Path.Combine(app, "Updater.exe"), null,
            UpdatePrograms.DeadPid().ToString(), staging, UpdatePrograms.ScriptApp(app));
        // Exit 4 after a rollback that restored every file.
        Assert.True(exit == 4, output);
        Assert.Contains("Copied: a.txt", output);
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.True(Directory.Exists(staging));
        UpdatePrograms.WaitFor(() => File.Exists(Path.Combine(app, "ran.txt")));
    }

    [Fact]
    public void FileThatStaysLockedKeepsItsBackupAndIsNoRollback()
    {
        var (app, staging) = FailingUpdate();
        var temp = Directory.CreateTempSubdirectory("tmp-").FullName;
        var a = Path.Combine(app, "a.txt");
        // Runs in the background so the test can take hold of a.txt mid-update.
        var run = Task.Run(() => UpdatePrograms.Run(Path.Combine(app, "Updater.exe"),
            new Dictionary<string, string> { ["TMPDIR"] = temp },
            UpdatePrograms.DeadPid().ToString(), staging, UpdatePrograms.ScriptApp(app)));
        // Once a.txt is overwritten, it is held while the copy fails, so its restore cannot write it.
        UpdatePrograms.WaitFor(() => File.ReadAllText(a) == "new");
        int exit;
        string output;
        using (new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            (exit, output, _) = run.Result;
        Assert.True(exit == 1, output);
        Assert.Contains("could not restore " + a, output);
        // The backup in TMPDIR still holds the old text.
        Assert.Equal("old", File.ReadAllText(Directory.GetFiles(temp, "a.txt", SearchOption.AllDirectories).Single()));
        UpdatePrograms.WaitFor(() => File.Exists(Path.Combine(app, "ran.txt")));
    }
}

public class UpdaterAbortTests
{
    [Fact]
    public void LockedTargetAbortsBeforeAnyCopyAndTellsTheUser()
    {
        var app = UpdatePrograms.AppFolder();
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        File.WriteAllText(Path.Combine(app, "b.txt"), "old");
        var staging = UpdatePrograms.Folder(("a.txt", "new"), ("b.txt", "new"));
        int exit;
        string output, err;
        // b.txt is held exclusively. a.txt, untouched as well, shows the lock check runs before
        // any copy.
        using (new FileStream(Path.Combine(app, "b.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            (exit, output, err) = UpdatePrograms.Run(Path.Combine(app, "Updater.exe"), null,
                UpdatePrograms.DeadPid().ToString(), staging, UpdatePrograms.ScriptApp(app), "Melromex");
        Assert.True(exit == 3, output);
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "b.txt")));
        // The user notice appears on stderr, titled from the fourth argument.
        Assert.Contains("[MessageBox] Melromex — Pembaruan Gagal", err);
        Assert.True(Directory.Exists(staging));
        UpdatePrograms.WaitFor(() => File.Exists(Path.Combine(app, "ran.txt")));
    }
}

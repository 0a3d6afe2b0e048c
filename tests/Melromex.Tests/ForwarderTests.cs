using System.Diagnostics;

namespace Melromex.Tests;

/// <summary>The legacy-named shim, run as the built program from a folder of its own.</summary>
public class ForwarderTests
{
    static string CopyForwarder()
    {
        var dir = Directory.CreateTempSubdirectory("forwarder-").FullName;
        // This copies every file named RemoteControl.Controller*, not only the executable, so that
        // the shim can run from a folder without the real controller.
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "RemoteControl.Controller*"))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        return dir;
    }

    static int Run(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(dir, "RemoteControl.Controller")) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public void StartsTheSiblingControllerWithEveryArgumentIntact()
    {
        var dir = CopyForwarder();
        var seen = Path.Combine(dir, "seen.txt");
        var sibling = Path.Combine(dir, "Melromex.Controller");
        // Each argument is written in brackets on its own line, so an argument that was split or
        // lost its quotes shows up as extra or changed lines. SetUnixFileMode makes this test
        // Unix-only.
        File.WriteAllText(sibling, $"#!/bin/sh\nfor a in \"$@\"; do echo \"[$a]\"; done > '{seen}'\n");
        File.SetUnixFileMode(sibling, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(0, Run(dir, "--connect", "123 456 789", "a \"quoted\" word"));

        // The redirect creates the file before the script writes to it, so the test waits for the
        // content itself. Three newline-ended lines split into four parts.
        UpdatePrograms.WaitFor(() => File.Exists(seen) && File.ReadAllText(seen).Split('\n').Length >= 4, 10);
        Assert.Equal(new[] { "[--connect]", "[123 456 789]", "[a \"quoted\" word]" },
            File.ReadAllLines(seen));
    }

    [Fact]
    public void WithoutTheControllerBesideItExitsOne() => Assert.Equal(1, Run(CopyForwarder(), "x"));
}

using System;
using System.Diagnostics;
using System.IO;

internal class Program
{
    private static int Main(string[] args) => Forward(args);

    private static int Forward(string[] args)
    {
        string exePath = Environment.ProcessPath!;
        string root = Path.GetDirectoryName(exePath)!;
        string target = Path.Combine(root,
            Path.GetFileName(exePath).Replace("RemoteControl.", "Melromex.", StringComparison.OrdinalIgnoreCase));
        var p = new ProcessStartInfo { FileName = target, UseShellExecute = false, WorkingDirectory = root };
        // Each argument stays one item, so no manual quoting is needed.
        foreach (string a in args) p.ArgumentList.Add(a);
        // Does not wait for the child; 0 only means it started.
        try { Process.Start(p); } catch { return 1; }
        return 0;
    }
}

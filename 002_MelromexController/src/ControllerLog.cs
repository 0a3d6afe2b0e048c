using System.IO;

namespace Melromex.Controller;

/// <summary>The controller's own log: one timestamped line per event, in <see cref="AppDataDir"/>.</summary>
public static class ControllerLog
{
    private static readonly object Gate = new();

    public static string Path => System.IO.Path.Combine(AppDataDir.Path, "controller.log");

    /// <summary>Appends a line; never throws, since a log that cannot be written is no reason to fail.</summary>
    public static void Append(string what, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppDataDir.Path);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {what}  {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

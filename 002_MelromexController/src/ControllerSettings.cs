using System.IO;
using System.Text.Json;
using Melromex.Shared.Updating;

namespace Melromex.Controller;

/// <summary>The folder the controller keeps its files in: hosts.json, the session, settings and log.</summary>
public static class AppDataDir
{
    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melromex");
}

/// <summary>
/// What the operator chose and where the controller dials: loaded at start from
/// <c>settings.json</c> in <see cref="AppDataDir"/>, the defaults when there is none.
/// </summary>
public sealed class ControllerSettings
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string FilePath => System.IO.Path.Combine(AppDataDir.Path, "settings.json");

    /// <summary>The email of the last sign-in, prefilled on the next.</summary>
    public string Email { get; set; } = "";
    /// <summary>The API's base address (everything under <c>/api</c>).</summary>
    public string ApiBase { get; set; } = "http://127.0.0.1:5080";
    /// <summary>The relay's WebSocket address, dialled with a host id.</summary>
    public string RelayUrl { get; set; } = "ws://127.0.0.1:5080/relay";
    /// <summary>The update server's base address.</summary>
    public string UpdateBase { get; set; } = ProductSigning.ApiBase;
    /// <summary>"light" or "dark".</summary>
    public string Theme { get; set; } = "light";

    /// <summary>The saved settings, or the defaults when the file is missing or unreadable.</summary>
    public static ControllerSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ControllerSettings>(File.ReadAllText(FilePath), Json) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppDataDir.Path);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception e) { ControllerLog.Append("settings-save", e.Message); }
    }
}

using System;
using System.Text.Json;

namespace Melromex.Controller;

/// <summary>
/// Pulls the host's input-availability flag out of a <c>host-status</c> text frame without
/// disturbing anything else the frame carries. When a frame is not host-status, or does not
/// declare the flag at all, this simply reports nothing.
/// </summary>
internal static class HostStatusReader
{
    public static bool TryRead(string json, out bool inputAvailable)
    {
        // Defaults to true so a caller that ignores the return value assumes input is accepted.
        inputAvailable = true;
        // Cheap substring check skips full JSON parsing for the many frames that cannot be
        // host-status.
        if (!json.Contains("host-status", StringComparison.Ordinal)) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "host-status")
                return false;
            if (!root.TryGetProperty("inputAvailable", out var value)) return false;
            // A non-boolean such as the string "false" is treated as not declared rather than
            // guessed at.
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
            inputAvailable = value.GetBoolean();
            return true;
        }
        catch (JsonException) { return false; }
    }
}

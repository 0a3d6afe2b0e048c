using System.Collections.Generic;
using System.Windows.Input;

namespace Melromex.Controller;

/// <summary>
/// Turns WPF key events into the host's wire words.
/// Pure context, no WPF presentation and no sockets, so how a key is named is decided in one
/// place rather than in whichever handler happens to look at it, and a test can pin every
/// mapping without standing up a window.
/// </summary>
public static class KeyWire
{
    /// <summary>True for the Ctrl, Alt, Shift and Windows keys on either side.</summary>
    public static bool IsModifierKey(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
             or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>
    /// Keys the host names instead of relaying a character the keymap cannot type. The
    /// keymap treats a relayed character as something it must type as text, which it does
    /// not know how to do for the navigation and editing cluster, so a plain
    /// <c>char:'\b'</c> (or <c>\r</c>, <c>\t</c>) arrives when the person meant Backspace or
    /// Enter. Naming them keeps the host's own key handling, with the layout unchanged.
    /// </summary>
    public static bool IsNamedNonChar(Key key) => key is
        Key.Back or Key.Enter or Key.Tab or Key.Escape or Key.Delete or Key.Insert
        or Key.Home or Key.End or Key.PageUp or Key.PageDown
        or Key.Left or Key.Right or Key.Up or Key.Down
        or >= Key.F1 and <= Key.F12;

    /// <summary>
    /// Returns null for keys without a wire name, including modifiers, so callers can skip them.
    /// </summary>
    public static string? ToWire(Key key) => key switch
    {
        Key.Enter => "enter", Key.Back => "backspace", Key.Delete => "delete", Key.Insert => "insert",
        Key.Left => "left", Key.Right => "right", Key.Up => "up", Key.Down => "down",
        Key.Home => "home", Key.End => "end", Key.PageUp => "pageup", Key.PageDown => "pagedown",
        Key.Tab => "tab", Key.Escape => "escape",
        Key.Space => "space",
        >= Key.A and <= Key.Z => ((char)('a' + (key - Key.A))).ToString(),
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
        >= Key.F1 and <= Key.F12 => $"f{(int)key - (int)Key.F1 + 1}",
        _ => null,
    };

    /// <summary>
    /// Fixed order ctrl, alt, shift, win regardless of press order, so the same combination always
    /// yields the same array; no modifiers gives an empty array.
    /// </summary>
    public static string[] ModifiersToWire(ModifierKeys m)
    {
        List<string> list = new();
        if (m.HasFlag(ModifierKeys.Control)) list.Add("ctrl");
        if (m.HasFlag(ModifierKeys.Alt)) list.Add("alt");
        if (m.HasFlag(ModifierKeys.Shift)) list.Add("shift");
        if (m.HasFlag(ModifierKeys.Windows)) list.Add("win");
        return list.ToArray();
    }
}

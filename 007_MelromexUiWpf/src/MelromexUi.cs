using System.Windows.Controls;
using System.Windows.Media;

namespace Melromex.Ui.Wpf;

public static class MelromexUi
{
    /// <summary>The icon fonts, newest first; Windows 10 has only the second.</summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>Shows an icon-font glyph as the button's content.</summary>
    public static void SetGlyph(Button button, string glyph) =>
        button.Content = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 16 };
}

using System.Windows;

namespace Melromex.Ui.Wpf;

/// <summary>The application's light or dark look: one theme dictionary, swapped whole.</summary>
public static class Theme
{
    private static ResourceDictionary? _current;

    /// <summary>Raised after a theme is applied.</summary>
    public static event Action? Changed;

    public static bool IsDark { get; private set; }

    /// <summary>Applies "light" or "dark"; anything else counts as light.</summary>
    public static void Apply(string name)
    {
        IsDark = string.Equals(name, "dark", StringComparison.OrdinalIgnoreCase);
        var next = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Melromex.Ui.Wpf;component/src/Themes/{(IsDark ? "Dark" : "Light")}.xaml"),
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_current is not null) merged.Remove(_current);
        merged.Add(next);
        _current = next;
        Changed?.Invoke();
    }
}

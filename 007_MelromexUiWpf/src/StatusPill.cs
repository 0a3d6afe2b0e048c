using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Melromex.Ui.Wpf;

/// <summary>A status line: a dot coloured by its <see cref="StatusKind"/>, then the text.</summary>
public class StatusPill : StackPanel
{
    private readonly Ellipse _dot = new() { Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center };

    public StatusPill()
    {
        Orientation = Orientation.Horizontal;
        Children.Add(_dot);
        Children.Add(_text);
        Set(StatusKind.None, "");
    }

    public void Set(StatusKind kind, string text)
    {
        _text.Text = text;
        _dot.Visibility = kind == StatusKind.None ? Visibility.Collapsed : Visibility.Visible;
        // A resource reference, so the dot follows a theme change.
        _dot.SetResourceReference(Shape.FillProperty, kind switch
        {
            StatusKind.Live => "LiveDotBrush",
            StatusKind.Error => "ErrorDotBrush",
            StatusKind.Busy => "BusyDotBrush",
            _ => "SubtleBrush",
        });
    }
}

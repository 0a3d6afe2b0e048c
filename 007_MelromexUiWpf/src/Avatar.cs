using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Melromex.Ui.Wpf;

/// <summary>The account's picture in a circle, or the initials of its name when there is none.</summary>
public class Avatar : Grid
{
    public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(
        nameof(DisplayName), typeof(string), typeof(Avatar), new PropertyMetadata("", (d, _) => ((Avatar)d).Paint()));

    public static readonly DependencyProperty PictureProperty = DependencyProperty.Register(
        nameof(Picture), typeof(ImageSource), typeof(Avatar), new PropertyMetadata(null, (d, _) => ((Avatar)d).Paint()));

    private readonly Ellipse _circle = new();
    private readonly TextBlock _initials = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
    };

    public Avatar()
    {
        Children.Add(_circle);
        Children.Add(_initials);
        // Font size is 40% of the height with a floor of 8: a height of 40 gives 16, and a height
        // of 15 gives 8 rather than 6.
        SizeChanged += (_, _) => _initials.FontSize = Math.Max(8, ActualHeight * 0.4);
        // WPF does not run property-changed callbacks for default values, so without this call the
        // circle stays unfilled and the initials empty until a property is first set.
        Paint();
    }

    public string DisplayName
    {
        get => (string)GetValue(DisplayNameProperty);
        set => SetValue(DisplayNameProperty, value);
    }

    public ImageSource? Picture
    {
        get => (ImageSource?)GetValue(PictureProperty);
        set => SetValue(PictureProperty, value);
    }

    private void Paint()
    {
        if (Picture is { } picture)
        {
            _circle.Fill = new ImageBrush(picture) { Stretch = Stretch.UniformToFill };
            _initials.Text = "";
            return;
        }
        // A resource reference replaces any ImageBrush set earlier and follows later changes to
        // AccentBrush.
        _circle.SetResourceReference(Shape.FillProperty, "AccentBrush");
        _initials.Text = Initials(DisplayName);
    }

    /// <summary>The first letter of the first and the last word: "Rina Putri" gives "RP".</summary>
    private static string Initials(string? name)
    {
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops the empty words
        // that doubled spaces would leave. A null, empty or all-blank name gives "?".
        var words = (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        var first = char.ToUpper(words[0][0], CultureInfo.CurrentCulture).ToString();
        // A one-word name gives a single letter: "Rina" gives "R".
        return words.Length == 1 ? first : first + char.ToUpper(words[^1][0], CultureInfo.CurrentCulture);
    }
}

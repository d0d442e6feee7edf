using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RalsaTia.Controls;

/// <summary>Ribbon-Schaltfläche: Symbol aus der Segoe-Symbolschrift, daneben die Beschriftung.</summary>
public class IconButton : Button
{
    private readonly IconFace _face = new();
    public IconButton() => Content = _face;
    /// <summary>Code point in the Segoe icon font, e.g. "\uE74E".</summary>
    public string Glyph { get => _face.Glyph; set => _face.Glyph = value; }
    public string Label { get => _face.Label; set => _face.Label = value; }
    /// <summary>Colour bar under the symbol (highlight and font colour); none while null.</summary>
    public Brush? AccentBrush { get => _face.Accent; set => _face.Accent = value; }
}

/// <summary>Umschalter mit Symbol und Beschriftung wie <see cref="IconButton"/>.</summary>
public class IconToggleButton : ToggleButton
{
    private readonly IconFace _face = new();
    public IconToggleButton() => Content = _face;
    public string Glyph { get => _face.Glyph; set => _face.Glyph = value; }
    public string Label { get => _face.Label; set => _face.Label = value; }
}

/// <summary>Symbol, Farbbalken darunter und Beschriftung; leere Teile nehmen keinen Platz ein.</summary>
internal sealed class IconFace : StackPanel
{
    /// <summary>Segoe Fluent Icons (Windows 11) first; Segoe MDL2 Assets holds most glyphs on Windows 10.</summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private readonly TextBlock _glyph = new() { FontFamily = IconFont, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly Border _bar = new() { Height = 3, Margin = new Thickness(0, 1, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _label = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed };

    public IconFace()
    {
        Orientation = Orientation.Horizontal;
        var symbol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        symbol.Children.Add(_glyph);
        symbol.Children.Add(_bar);
        Children.Add(symbol);
        Children.Add(_label);
    }

    public string Glyph
    {
        get => _glyph.Text;
        set { _glyph.Text = value ?? ""; Refresh(); }
    }

    public string Label
    {
        get => _label.Text;
        set { _label.Text = value ?? ""; Refresh(); }
    }

    public Brush? Accent
    {
        get => _bar.Background;
        set { _bar.Background = value; _bar.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible; }
    }

    private void Refresh()
    {
        _glyph.Visibility = _glyph.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _label.Visibility = _label.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The gap stands only between a symbol and a label.
        _label.Margin = new Thickness(_glyph.Text.Length > 0 ? 6 : 0, 0, 0, 0);
    }
}

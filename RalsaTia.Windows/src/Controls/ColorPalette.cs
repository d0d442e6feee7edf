/*
 * Builds a colour picker popup below an anchor element and reports the chosen colour to a
 * callback. Show stacks an optional no-colour button, the ten theme colours, five rows of tints
 * derived from them through Tint, the standard row, the neon row and a hex entry. Every path ends
 * in the local Pick, which closes the popup before calling back. Frame and caption colours come
 * from the resource keys Bg2, LineBright and TextMute, so the application resources must define
 * them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RalsaTia.Controls;

/// <summary>
/// Farbauswahl unter einer Schaltfläche: Designfarben mit Abstufungen, Standardfarben, Neon und
/// ein Feld für einen eigenen Hex-Wert. Der Rückruf erhält die Farbe oder null für „keine Farbe“.
/// </summary>
public static class ColorPalette
{
    /// <summary>Designfarben des Office-Standarddesigns.</summary>
    private static readonly uint[] ThemeBase =
    {
        0xFFFFFF, 0x000000, 0xE7E6E6, 0x44546A, 0x4472C4, 0xED7D31, 0xA5A5A5, 0xFFC000, 0x5B9BD5, 0x70AD47,
    };
    private static readonly uint[] Standard =
    {
        0xC00000, 0xFF0000, 0xFFC000, 0xFFFF00, 0x92D050, 0x00B050, 0x00B0F0, 0x0070C0, 0x002060, 0x7030A0,
    };
    private static readonly uint[] Neon =
    {
        0x00E5FF, 0x7C4DFF, 0xFF2BD6, 0x2BFFA3, 0xFFC24D, 0xFF4D6D, 0x4D9BFF, 0x0A111F, 0x16253F, 0x9AABC7,
    };
    /// <summary>Abstufungen je Designfarbe: 80 %, 60 %, 40 % heller, 25 %, 50 % dunkler.</summary>
    private static readonly double[] Tints = { 0.8, 0.6, 0.4, -0.25, -0.5 };

    /// <summary>
    /// A null noneLabel leaves out the no-colour button, so onPick is then never called with null;
    /// clicking outside closes the popup without any call, because StaysOpen is false.
    /// </summary>
    public static void Show(FrameworkElement anchor, string? noneLabel, Action<Color?> onPick)
    {
        var popup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        // The popup closes before the callback runs.
        void Pick(Color? c)
        {
            popup.IsOpen = false;
            onPick(c);
        }
        var box = new StackPanel();
        if (noneLabel is not null)
        {
            var none = new Button { Content = noneLabel, Margin = new Thickness(0, 0, 0, 6) };
            none.Click += (_, _) => Pick(null);
            box.Children.Add(none);
        }
        box.Children.Add(Caption("DESIGNFARBEN"));
        box.Children.Add(Row(ThemeBase, Pick));
        // Each tint turns the ten theme colours into one more row: 0x4472C4 at 0.8 gives channels
        // 218, 227 and 243, that is 0xDAE3F3.
        foreach (var tint in Tints) box.Children.Add(Row(ThemeBase.Select(c => Tint(c, tint)).ToArray(), Pick));
        box.Children.Add(Caption("STANDARDFARBEN"));
        box.Children.Add(Row(Standard, Pick));
        box.Children.Add(Caption("NEON"));
        box.Children.Add(Row(Neon, Pick));

        // Eigener Wert: genau sechs Hex-Ziffern, mit oder ohne '#'; anderes bleibt ohne Wirkung.
        var hex = new TextBox { Text = "#00E5FF", FontFamily = new FontFamily("Consolas"), ToolTip = "Farbe als Hex-Wert, z. B. #FF8800" };
        var ok = new Button { Content = "OK", MinWidth = 50, Margin = new Thickness(6, 0, 0, 0) };
        void TryHex()
        {
            // The length check matters because the hex parse would also accept short input, so
            // "FFF" would otherwise give 0x000FFF.
            var t = hex.Text.Trim().TrimStart('#');
            if (t.Length == 6 && uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) Pick(ToColor(v));
        }
        ok.Click += (_, _) => TryHex();
        // Marking Enter handled keeps the key from going on to other handlers.
        hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) { TryHex(); e.Handled = true; } };
        var custom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Docking OK on the right before adding the text box lets the text box, as the last child,
        // fill the remaining width.
        DockPanel.SetDock(ok, Dock.Right);
        custom.Children.Add(ok);
        custom.Children.Add(hex);
        box.Children.Add(custom);

        var frame = new Border { Child = box, Padding = new Thickness(10), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        // Resource references follow later changes to these keys rather than copying the current
        // brush.
        frame.SetResourceReference(Border.BackgroundProperty, "Bg2");
        frame.SetResourceReference(Border.BorderBrushProperty, "LineBright");
        popup.Child = frame;
        popup.IsOpen = true;
    }

    private static TextBlock Caption(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 10, Margin = new Thickness(0, 6, 0, 4) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        return t;
    }

    private static StackPanel Row(uint[] colors, Action<Color?> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var rgb in colors)
        {
            var color = ToColor(rgb);
            var swatch = new Border
            {
                Width = 20, Height = 20, Margin = new Thickness(1.5), CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(color), BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
                Cursor = Cursors.Hand, ToolTip = $"#{color.R:X2}{color.G:X2}{color.B:X2}",
            };
            // Each swatch captures its own colour; marking the click handled stops it from
            // reaching elements underneath.
            swatch.MouseLeftButtonUp += (_, e) => { e.Handled = true; pick(color); };
            row.Children.Add(swatch);
        }
        return row;
    }

    /// <summary>
    /// The byte casts keep only the low eight bits of each shift, so 0xFF8800 gives R 255, G 136
    /// and B 0, with alpha 255.
    /// </summary>
    private static Color ToColor(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// A positive tint moves each channel toward white, v + (255 − v)·t, a negative one toward
    /// black, v·(1 + t): 0x44 at 0.8 gives 218, 0xC4 at −0.25 gives 147.
    /// </summary>
    private static uint Tint(uint rgb, double tint)
    {
        // Math.Round rounds exact halves to even by default; for tints between −1 and 1 the result
        // stays within 0 to 255.
        static uint T(uint v, double t) => (uint)Math.Round(t < 0 ? v * (1 + t) : v + (255 - v) * t);
        return T((rgb >> 16) & 255, tint) << 16 | T((rgb >> 8) & 255, tint) << 8 | T(rgb & 255, tint);
    }
}

/*
 * Builds a color picker flyout under a target control and reports the choice through a callback.
 * Show stacks an optional "none" button, a base theme row followed by lighter and darker rows
 * computed by Tint, the standard and neon rows, and a hex entry with an OK button. Each selection
 * path goes through Finish, which hides the flyout and then passes either a color or null to the
 * callback. Row turns packed ARGB values into clickable swatches and drops their alpha byte, so
 * every picked color is opaque. SwatchBrush is separate and gives a fill for a stored color, or a
 * red diagonal stroke when there is none.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace RalsaTia.App.Controls;

/// <summary>
/// Farbauswahl-Popup im Excel-/PowerPoint-Stil: Designfarben mit Abstufungen, Standardfarben,
/// <b>Neon</b> und ein Eingabefeld für einen eigenen Hex-Wert.
/// <para>
/// Der Callback von <see cref="Show"/> liefert die gewählte <see cref="Color"/> bzw. <c>null</c>
/// für „keine Farbe".</para>
/// </summary>
public static class ColorPalette
{
    /// <summary>Designfarben des Office-Standarddesigns wie in Excel.</summary>
    static readonly uint[] ThemeBase =
    {
        0xFFFFFFFF, 0xFF000000, 0xFFE7E6E6, 0xFF44546A, 0xFF4472C4,
        0xFFED7D31, 0xFFA5A5A5, 0xFFFFC000, 0xFF5B9BD5, 0xFF70AD47,
    };
    /// <summary>Gewohnte Zeilenfarben.</summary>
    static readonly uint[] Standard =
    {
        0xFFC00000, 0xFFFF0000, 0xFFFFC000, 0xFFFFFF00, 0xFF92D050,
        0xFF00B050, 0xFF00B0F0, 0xFF0070C0, 0xFF002060, 0xFF7030A0,
    };
    /// <summary>Neon-Zeile.</summary>
    static readonly uint[] Neon =
    {
        0xFF00E5FF, 0xFF7C4DFF, 0xFFFF2BD6, 0xFF2BFFA3, 0xFFFFC24D, 0xFFFF4D6D, 0xFF4D9BFF, 0xFF0A111F, 0xFF16253F, 0xFF9AABC7,
    };
    /// <summary>Helligkeit je Numerierung wie in Excel: 80 %, 60 %, 40 % heller, 25 %, 50 % dunkler.</summary>
    static readonly double[] Tints = { 0.8, 0.6, 0.4, -0.25, -0.5 };

    public static void Show(
        Control target,
        string? noneLabel,
        Action<Color?> onPick,
        bool large = false)
    {
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            ShowMode = FlyoutShowMode.Standard,
        };
        var box = new StackPanel { Margin = new Thickness(2) };
        // Swatches are 28 or 20 units wide; compact tint rows use 80 % of that height, so 22.4 or
        // 16.
        var size = large ? 28.0 : 20.0;

        // The "none" button exists only when a label is passed, and it is the only path that
        // reports null.
        if (noneLabel is not null)
        {
            var none = new Button
            {
                Content = noneLabel,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                MinHeight = large ? 40 : 30,
            };
            none.Classes.Add("ghost");
            none.Click += (_, _) => Finish(flyout, onPick, null);
            box.Children.Add(none);
        }

        box.Children.Add(Caption("DESIGNFARBEN"));
        box.Children.Add(Row(ThemeBase, c => Finish(flyout, onPick, c), size));
        // Each Tints entry derives one full row from ThemeBase, so five shaded rows follow the
        // base row in the order 0.8, 0.6, 0.4, -0.25, -0.5.
        foreach (var tint in Tints)
            box.Children.Add(Row(ThemeBase.Select(c => Tint(c, tint)).ToArray(), c => Finish(flyout, onPick, c), size, true));

        box.Children.Add(Caption("STANDARDFARBEN"));
        box.Children.Add(Row(Standard, c => Finish(flyout, onPick, c), size));
        box.Children.Add(Caption("NEON"));
        box.Children.Add(Row(Neon, c => Finish(flyout, onPick, c), size));

        // eigener Wert: Hex-Eingabefeld, „OK" rechts daneben
        var hex = new TextBox { Text = "#00E5FF", FontFamily = new FontFamily("monospace") };
        var ok = new Button { Content = "OK", MinWidth = 50, Margin = new Thickness(6, 0, 0, 0) };
        ok.Classes.Add("ghost");
        Avalonia.Controls.ToolTip.SetTip(hex, "Farbe als Hex-Wert, z. B. #FF8800");
        ok.Click += (_, _) => TryHex();
        // Enter is marked handled so the key press goes no further once the hex value has been
        // tried.
        hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) { TryHex(); e.Handled = true; } };
        // Only exactly six hex digits are accepted after trimming whitespace and leading '#'. For
        // example, "#FF8800" becomes 0xFF8800, giving R=0xFF, G=0x88 and B=0x00. Three- or
        // eight-digit input is ignored and the flyout stays open.
        void TryHex()
        {
            var t = (hex.Text ?? "").Trim().TrimStart('#');
            if (t.Length == 6 && uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                Finish(flyout, onPick, Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v));
        }
        var hexRow = new DockPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
        };
        // OK is docked right and added before the text box, so the text box, as the last child,
        // fills the remaining width.
        Avalonia.Controls.DockPanel.SetDock(ok, Avalonia.Controls.Dock.Right);
        hexRow.Children.Add(ok);
        hexRow.Children.Add(hex);
        box.Children.Add(hexRow);

        flyout.Content = box;
        flyout.ShowAt(target);
    }

    static void Finish(Flyout flyout, Action<Color?> onPick, Color? color)
    {
        // The flyout is hidden before the callback runs, so the callback sees it already closed.
        flyout.Hide();
        onPick(color);
    }

    /// <summary>Kleine Überschrift vor einer Palettenzeile.</summary>
    static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 10,
        Margin = new Thickness(0, 6, 0, 4),
        Classes = { "mute" },
        LetterSpacing = 1,
    };

    static StackPanel Row(uint[] colors, Action<Color?> pick, double size, bool compact = false)
    {
        // Compact rows get no vertical margin, which keeps the tint rows packed tightly under the
        // base row.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, compact ? 0 : 1) };
        // feine Tönung-Randlinie, heller als der Grund — das Schwarz der Palette hebt sich sonst nicht
        // vom dunklen Flyout ab; gerundeter Rand passt zum Widget-Stil der App
        var normal = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        foreach (var argb in colors)
        {
            // The top byte of argb is discarded here, so any alpha in the arrays has no effect.
            var color = Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            var swatch = new Avalonia.Controls.Border
            {
                Width = size,
                Height = compact ? size * 0.8 : size,
                Margin = new Thickness(1.5),
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(1),
                BorderBrush = normal,
                CornerRadius = new CornerRadius(3),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
    // Neon-Cyan als Rand-Tönung
            Avalonia.Controls.ToolTip.SetTip(swatch, $"#{color.R:X2}{color.G:X2}{color.B:X2}");
            // Hovering swaps in a cyan border, and leaving restores the shared translucent white
            // brush.
            swatch.PointerEntered += (_, _) => swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
            swatch.PointerExited += (_, _) => swatch.BorderBrush = normal;
            // The pick fires on pointer release, and the event is marked handled so it stops here.
            swatch.PointerReleased += (_, e) =>
            {
                pick(color);
                e.Handled = true;
            };
            row.Children.Add(swatch);
        }

        return row;
    }

    static uint Tint(uint argb, double tint)
    {
        // A positive t moves the channel toward 255 by that fraction, and a negative t scales it
        // toward 0. For example, 0x44 (68) with 0.8 gives 68 + 187 × 0.8 = 217.6, rounded to 218.
        // With -0.25 it gives 51.
        static byte Channel(uint v, double t) => (byte)Math.Round(t < 0 ? v * (1 + t) : v + (255 - v) * t);

        // Each channel is shifted back into place, and the alpha is forced to 0xFF.
        return 0xFF000000u | (uint)(Channel((argb >> 16) & 255, tint) << 16) | (uint)(Channel((argb >> 8) & 255, tint) << 8) | Channel(argb & 255, tint);
    }

    /// <summary>Musterfeld einer Farbe; ohne Farbe ein roter Diagonalstrich wie in Excel.</summary>
    public static IBrush SwatchBrush(uint? argb) => argb is { } c
        ? new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c))
        : new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Colors.Transparent, 0.46),
                new GradientStop(Color.FromRgb(0xFF, 0x4D, 0x6D), 0.5),
                new GradientStop(Colors.Transparent, 0.54),
            },
        };
}

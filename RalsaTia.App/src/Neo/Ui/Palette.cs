using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Neo.Ui;

/// <summary>A named set of UI colors plus the presets, the active palette and the blend math; <see cref="Palette.Apply"/> pushes a palette into the application resources.</summary>
public sealed class Palette
{
    /// <summary><c>true</c> when the active palette is the <see cref="Dark"/> preset.</summary>
    public static bool IsDark
        => ReferenceEquals(Current, Dark);

    public required string Name { get; init; }

    public required Color Bg0 { get; init; }
    public required Color Bg1 { get; init; }
    public required Color Bg2 { get; init; }
    public required Color Bg3 { get; init; }
    public required Color Line { get; init; }
    public required Color LineBright { get; init; }

    public required Color Text { get; init; }
    public required Color TextDim { get; init; }
    public required Color TextMute { get; init; }

    public required Color Accent { get; init; }
    public required Color Accent2 { get; init; }
    public required Color Accent3 { get; init; }

    public required Color Success { get; init; }
    public required Color Warning { get; init; }
    public required Color Danger { get; init; }

    /// <summary>When true (Neon), the primary button brush is an accent→accent2 gradient instead of a solid accent.</summary>
    public bool Glow { get; init; }

    /// <summary>The Dark preset — warm near-black with sky-blue/violet/plum accents.</summary>
    public static Palette Dark { get; } = new()
    {
        Name = "Dark",
        Bg0        = Color.Parse("#1B1B1F"),
        Bg1        = Color.Parse("#232327"),
        Bg2        = Color.Parse("#2B2B30"),
        Bg3        = Color.Parse("#38383F"),
        Line       = Color.Parse("#3A3A42"),
        LineBright = Color.Parse("#55555F"),

        Text     = Color.Parse("#E8E8EA"),
        TextDim  = Color.Parse("#B8B8BE"),
        TextMute = Color.Parse("#85858E"),

        Accent  = Color.Parse("#4C9DFF"),
        Accent2 = Color.Parse("#7A86FF"),
        Accent3 = Color.Parse("#E06C9F"),

        Success = Color.Parse("#5CCB8A"),
        Warning = Color.Parse("#E5B95C"),
        Danger  = Color.Parse("#E5646E"),

        Glow    = false,
    };

    /// <summary>
    /// Current starts as this preset until Apply is first called.
    /// </summary>
    public static Palette Neon { get; } = new()
    {
        Name = "Neon",
        Bg0 = Color.Parse("#050912"),
        Bg1 = Color.Parse("#0A111F"),
        Bg2 = Color.Parse("#0F1A2D"),
        Bg3 = Color.Parse("#16253F"),
        Line       = Color.Parse("#1C2B45"),
        LineBright = Color.Parse("#2E4568"),

        Text     = Color.Parse("#E6EDF7"),
        TextDim  = Color.Parse("#9AABC7"),
        TextMute = Color.Parse("#5E7092"),

        Accent  = Color.Parse("#00E5FF"),
        Accent2 = Color.Parse("#7C4DFF"),
        Accent3 = Color.Parse("#FF2BD6"),

        Success = Color.Parse("#2BFFA3"),
        Warning = Color.Parse("#FFC24D"),
        Danger  = Color.Parse("#FF4D6D"),

        Glow = true,
    };

    /// <summary>The active palette. Defaults to the Neon preset; <see cref="Apply"/> replaces it.</summary>
    public static Palette Current { get; private set; } = Neon;

    /// <summary>
    /// Push the palette into Application.Resources. Dictionaries look up by key at
    /// access time, so every dynamic binding to a color follows on its
    /// next read — no view reconstruction needed. Also pins the
    /// Fluent theme variant to dark so native chrome (menus, scrollbars, combo dropdowns)
    /// stays consistent with the palettes.
    /// </summary>
    public static void Apply(Avalonia.Application app, Palette p)
    {
        // Current is set before any resource is written, so IsDark and Current already report the
        // new palette while the dictionary is still being filled. IsDark compares by reference, so
        // only the Dark preset instance itself counts as dark.
        Current = p;
        // Both presets run on the Fluent dark variant, including Neon. The keys below override its
        // colours, and anything left unset falls back to its dark values.
        app.RequestedThemeVariant = ThemeVariant.Dark;
        var r = app.Resources;
        // Each palette colour is stored under two keys: "<Name>Color" holds the raw Color and
        // "<Name>" holds a new SolidColorBrush. Renaming a palette property does not rename its
        // resource keys.
        void C(string key, Color l)
        {
            r[key + "Color"] = l;                               // gradient stops consume color resources
            r[key] = new SolidColorBrush(l);                    // {DynamicResource Key} brush consumers
        }
        C("Bg0", p.Bg0);
        C("Bg1", p.Bg1);
        C("Bg2", p.Bg2);
        C("Bg3", p.Bg3);
        C("Line", p.Line);
        C("LineBright", p.LineBright);
        C("Text", p.Text);
        C("TextDim", p.TextDim);
        C("TextMute", p.TextMute);
        C("Accent", p.Accent);
        C("Accent2", p.Accent2);
        C("Accent3", p.Accent3);
        C("Success", p.Success);
        C("Warning", p.Warning);
        C("Danger", p.Danger);

        // Derived translucent tints — recomputed from the new colors rather than fed per-palette,
        // so they track whatever Accent/Accent3/Danger are now. Alphas 0x33/0x1A/0x33/0x26.
        r["AccentSoft"] = new SolidColorBrush(WithAlpha(p.Accent, 51));      // ~0.20
        r["AccentFaint"] = new SolidColorBrush(WithAlpha(p.Accent, 26));     // ~0.10
        r["Accent3Soft"] = new SolidColorBrush(WithAlpha(p.Accent3, 51));    // ~0.20
        r["DangerSoft"] = new SolidColorBrush(WithAlpha(p.Danger, 38));      // ~0.15
        r["Scrim"] = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0));      // ~0.70, theme-independent black

        // linear gradients need GradientStop collections; not just color/brush singles
        r["AppBackground"] = new LinearGradientBrush
        {
            StartPoint = RelativePoint.TopLeft,
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(p.Bg1, 0), new GradientStop(p.Bg0, 1) },
        };

        // The brush type depends on Glow, LinearGradientBrush or SolidColorBrush, so consumers
        // must bind it as a general brush.
        r["PrimaryButtonBrush"] = p.Glow
            ? new LinearGradientBrush
            {
                StartPoint = RelativePoint.TopLeft,
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(p.Accent, 0), new GradientStop(p.Accent2, 1) },
            }
            : new SolidColorBrush(p.Accent);

        // This three-stop accent gradient is written for both presets, not only when Glow is set.
        r["NeonHorizontal"] = new LinearGradientBrush
        {
            StartPoint = RelativePoint.TopLeft,
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops = { new GradientStop(p.Accent, 0), new GradientStop(p.Accent2, 0.5), new GradientStop(p.Accent3, 1) },
        };

        // foreground that stays readable on the accent: dark ink on bright accents, white on darker ones.
        r["OnAccent"] = new SolidColorBrush(Luminance(p.Accent) > 0.5 ? Color.Parse("#05121A") : Colors.White);

        // Fluent's own accent/background roles, read by the built-in control templates.
        r["SystemAccentColor"] = p.Accent;
        // Each step moves the accent 15% further toward white (Light) or black (Dark). For
        // example, a red channel of 76 becomes 76 + 179·0.15 ≈ 103 for Light1 and 76 − 76·0.15 ≈
        // 65 for Dark1. Alpha stays 255 because both ends are opaque.
        r["SystemAccentColorLight1"] = Mix(p.Accent, Colors.White, 0.15);
        r["SystemAccentColorLight2"] = Mix(p.Accent, Colors.White, 0.30);
        r["SystemAccentColorLight3"] = Mix(p.Accent, Colors.White, 0.45);
        r["SystemAccentColorDark1"] = Mix(p.Accent, Colors.Black, 0.15);
        r["SystemAccentColorDark2"] = Mix(p.Accent, Colors.Black, 0.30);
        r["SystemAccentColorDark3"] = Mix(p.Accent, Colors.Black, 0.45);
        // This key takes a Color, not a brush, unlike the Brush-suffixed keys below it.
        r["SystemRegionColor"] = p.Bg1;
        r["SystemControlBackgroundAltHighBrush"] = new SolidColorBrush(p.Bg1);
        r["SystemControlBackgroundChromeMediumLowBrush"] = new SolidColorBrush(p.Bg2);
        r["SystemControlTransientBackgroundBrush"] = new SolidColorBrush(p.Bg2);
        r["SystemControlTransientBorderBrush"] = new SolidColorBrush(p.LineBright);

        // menu flyouts and flyouts follow the palette instead of Fluent's own colors
        r["MenuFlyoutPresenterBackground"] = new SolidColorBrush(p.Bg2);
        r["MenuFlyoutPresenterBorderBrush"] = new SolidColorBrush(p.LineBright);
        r["MenuFlyoutItemBackgroundPointerOver"] = new SolidColorBrush(p.Bg3);
        r["MenuFlyoutSubItemBackgroundPointerOver"] = new SolidColorBrush(p.Bg3);
        r["MenuFlyoutSubItemBackgroundSubMenuOpened"] = new SolidColorBrush(p.Bg3);
        r["FlyoutPresenterBackground"] = new SolidColorBrush(p.Bg2);
        r["FlyoutBorderThemeBrush"] = new SolidColorBrush(p.LineBright);

        // ComboBox — every state explicit, never falling back on Fluent's defaults.
        r["ComboBoxDropDownBackground"] = new SolidColorBrush(p.Bg2);
        r["ComboBoxDropDownBorderBrush"] = new SolidColorBrush(p.LineBright);
        r["ComboBoxBackground"] = new SolidColorBrush(p.Bg1);
        r["ComboBoxBackgroundPointerOver"] = new SolidColorBrush(p.Bg2);
        r["ComboBoxBorderBrush"] = new SolidColorBrush(p.Line);
        r["ComboBoxBorderBrushPointerOver"] = new SolidColorBrush(p.LineBright);
        r["ComboBoxItemBackgroundPointerOver"] = new SolidColorBrush(p.Bg3);
        // Alpha 51 (~0.20) matches AccentSoft. Hovering the selected item raises it to 68 (~0.27).
        r["ComboBoxItemBackgroundSelected"] = new SolidColorBrush(WithAlpha(p.Accent, 51));
        r["ComboBoxItemBackgroundSelectedPointerOver"] = new SolidColorBrush(WithAlpha(p.Accent, 68));

        // TextBox — background, border and foreground for every state.
        r["TextControlBackground"] = new SolidColorBrush(p.Bg1);
        // Hover keeps the resting Bg1. Only focus changes the field, darkening it to Bg0.
        r["TextControlBackgroundPointerOver"] = new SolidColorBrush(p.Bg1);
        r["TextControlBackgroundFocused"] = new SolidColorBrush(p.Bg0);
        r["TextControlBorderBrush"] = new SolidColorBrush(p.Line);
        r["TextControlBorderBrushPointerOver"] = new SolidColorBrush(p.LineBright);
        r["TextControlBorderBrushFocused"] = new SolidColorBrush(p.Accent);
        r["TextControlForeground"] = new SolidColorBrush(p.Text);
        r["TextControlForegroundFocused"] = new SolidColorBrush(p.Text);
        r["TextControlForegroundPointerOver"] = new SolidColorBrush(p.Text);
        // Alpha 102 is 0.40, stronger than the item selection tints so selected text stays
        // visible.
        r["TextControlSelectionHighlightColor"] = new SolidColorBrush(WithAlpha(p.Accent, 102));
        r["TextControlPlaceholderForeground"] = new SolidColorBrush(p.TextMute);

        // ListBox — hover and selection in the palette's colors.
        r["ListBoxItemBackgroundPointerOver"] = new SolidColorBrush(p.Bg3);
        // These use the same 51/68 alphas as the ComboBox items so both lists look alike when
        // selected.
        r["ListBoxItemBackgroundSelected"] = new SolidColorBrush(WithAlpha(p.Accent, 51));
        r["ListBoxItemBackgroundSelectedPointerOver"] = new SolidColorBrush(WithAlpha(p.Accent, 68));
        // The list accent levels step 48/64/80, about 0.19/0.25/0.31 opacity.
        r["SystemControlHighlightListAccentLowBrush"] = new SolidColorBrush(WithAlpha(p.Accent, 48));
        r["SystemControlHighlightListAccentMediumBrush"] = new SolidColorBrush(WithAlpha(p.Accent, 64));
        r["SystemControlHighlightListAccentHighBrush"] = new SolidColorBrush(WithAlpha(p.Accent, 80));

        // CheckBox — checked-state fill and glyph.
        r["CheckBoxCheckBackgroundFillChecked"] = new SolidColorBrush(p.Accent);
        r["CheckBoxCheckBackgroundFillCheckedPointerOver"] = new SolidColorBrush(p.Accent);
        // This shares the OnAccent brush instance and reads it back from the dictionary, so it
        // must stay after the OnAccent assignment. Otherwise a second Apply would pick up the
        // previous palette's brush.
        r["CheckBoxCheckGlyphForegroundChecked"] = r["OnAccent"];

        // Slider — value fill and thumb.
        r["SliderTrackValueFill"] = new SolidColorBrush(p.Accent);
        r["SliderThumbBackground"] = new SolidColorBrush(p.Accent);

        // ToolTip — matches the palette's popup surfaces.
        r["ToolTipBackground"] = new SolidColorBrush(p.Bg2);
        r["ToolTipBorderBrush"] = new SolidColorBrush(p.LineBright);
        r["ToolTipForeground"] = new SolidColorBrush(p.Text);

        // This fires only after every key has been written, so handlers that call Brush or read
        // Current see the complete new palette. The sender is always null.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Fires after every <see cref="Apply"/> so code holding palette values can re-read <see cref="Current"/>.</summary>
    public static event System.EventHandler? Changed;

    // ---- pure color math ----

    /// <summary>The same color with its alpha channel replaced by <paramref name="a"/>.</summary>
    public static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>Linear RGBA blend. 0 = <paramref name="a"/>, 1 = <paramref name="b"/>.</summary>
    public static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (byte)Math.Round(a.A + (b.A - a.A) * t),
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>WCAG relative luminance of the RGB channels — used for on-accent foreground pick.</summary>
    public static double Luminance(Color c)
    {
        // This converts one sRGB channel byte to linear light. Below the 0.03928 knee the curve is
        // linear; above it, it is a 2.4 power.
        static double L(byte v) { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        // Weights are per channel. Dark's #4C9DFF gives 0.2126·0.072 + 0.7152·0.297 + 0.0722·1 ≈
        // 0.30, so white ink. Neon's #00E5FF gives ≈ 0.63, so the dark ink.
        return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
    }

    /// <summary>Looks up a brush resource by key; magenta when it is missing or not a brush.</summary>
    public static IBrush Brush(string key)
        => Avalonia.Application.Current?.Resources.TryGetResource(key, null, out var v) == true && v is IBrush b ? b : Brushes.Magenta;
}

using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;

namespace RalsaTia.App.Editor;

/// <summary>Avalonia brushes, typefaces and run properties for the editor's resolved formats.</summary>
public static class Paint
{
    private static readonly Dictionary<uint, IBrush> Brushes = new();

    /// <summary>0xRRGGBB as an opaque brush; the top byte is ignored.</summary>
    public static IBrush Brush(uint rgb)
    {
        rgb &= 0xFFFFFF;
        if (!Brushes.TryGetValue(rgb, out var b))
            Brushes[rgb] = b = new ImmutableSolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        return b;
    }

    public static Typeface Typeface(RunFormat f) =>
        new(FontMap.Resolve(f.Family), f.Italic ? FontStyle.Italic : FontStyle.Normal, f.Bold ? FontWeight.Bold : FontWeight.Normal);

    public static TextRunProperties Props(RunFormat f)
    {
        TextDecorationCollection? deco = null;
        if (f.Underline || f.Strike)
        {
            deco = new TextDecorationCollection();
            if (f.Underline) deco.AddRange(TextDecorations.Underline);
            if (f.Strike) deco.AddRange(TextDecorations.Strikethrough);
        }
        return new GenericTextRunProperties(Typeface(f), f.Size, deco, Brush(f.Foreground),
            f.Background is { } bg ? Brush(bg) : null, Enum.Parse<BaselineAlignment>(f.Baseline.ToString()), null, NoLigatures);
    }

    /// <summary>Standard ligatures off, as Word sets text by default; a ligature glyph would also lose its letters in the PDF.</summary>
    private static readonly FontFeatureCollection NoLigatures = [FontFeature.Parse("-liga")];
}

/// <summary>
/// Document font names and the fonts that stand in for them here: the Office fonts are matched
/// by their metric-compatible free fonts (Carlito, Liberation), then by the name itself.
/// </summary>
public static class FontMap
{
    private static readonly Dictionary<string, string> Substitutes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Calibri"] = "Carlito", ["Calibri Light"] = "Carlito", ["Arial"] = "Liberation Sans",
        ["Helvetica"] = "Liberation Sans", ["Times New Roman"] = "Liberation Serif",
        ["Courier New"] = "Liberation Mono", ["Consolas"] = "Liberation Mono",
    };

    /// <summary>The first name of a fallback list such as "Carlito, Calibri, Arial".</summary>
    public static string PrimaryName(string family) => family.Split(',')[0].Trim().Trim('\'', '"');

    /// <summary>Names offered in the font pickers: the document fonts, then the installed ones.</summary>
    public static IEnumerable<string> Available() =>
        Substitutes.Keys.Concat(FontManager.Current.SystemFonts.Select(f => f.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>The family list with each name followed by its stand-in.</summary>
    internal static FontFamily Resolve(string family)
    {
        var names = new List<string>();
        foreach (var n in family.Split(',').Select(n => n.Trim().Trim('\'', '"')).Where(n => n.Length > 0))
        {
            names.Add(n);
            if (Substitutes.TryGetValue(n, out var s)) names.Add(s);
        }
        return names.Count == 0 ? FontFamily.Default : new FontFamily(string.Join(", ", names.Distinct()));
    }
}

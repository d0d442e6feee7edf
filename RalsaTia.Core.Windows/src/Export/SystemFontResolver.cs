using System.IO;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Fonts;

namespace RalsaTia.Core.Export;

/// <summary>
/// Schriften für PDFsharp: findet die installierten Schriften des Systems über WPF und liefert
/// PDFsharp deren Dateien. Fehlt eine Schrift, tritt Arial an ihre Stelle.
/// </summary>
public sealed class SystemFontResolver : IFontResolver
{
    public static SystemFontResolver Instance { get; } = new();
    private const string Fallback = "Arial";
    /// <summary>Face name (the font file's URI) to the typeface that PDFsharp asks for by that name.</summary>
    private readonly Dictionary<string, GlyphTypeface> _faces = new();

    /// <summary>PDFsharp takes its resolver once per process, so a second call leaves it as it is.</summary>
    public static void Install()
    {
        if (GlobalFontSettings.FontResolver is not SystemFontResolver) GlobalFontSettings.FontResolver = Instance;
    }

    /// <summary>The family name itself when it is installed, otherwise the fallback.</summary>
    public string ResolveFamily(string family) => Find(family) != null ? family : Fallback;

    private static FontFamily? Find(string name) => Fonts.SystemFontFamilies.FirstOrDefault(f =>
        string.Equals(f.Source, name, StringComparison.OrdinalIgnoreCase)
        || f.FamilyNames.Values.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var family = Find(familyName) ?? Find(Fallback);
        if (family == null) return null;
        // The face nearest in weight wins, and one of the asked slant before any other.
        int weight = bold ? 700 : 400;
        GlyphTypeface? glyph = null;
        foreach (var typeface in family.GetTypefaces()
                     .OrderBy(t => (t.Style != FontStyles.Normal) == italic ? 0 : 1000)
                     .ThenBy(t => Math.Abs(t.Weight.ToOpenTypeWeight() - weight)))
            if (typeface.TryGetGlyphTypeface(out glyph)) break;
        if (glyph == null) return null;
        string face = glyph.FontUri.AbsoluteUri;
        lock (_faces) _faces[face] = glyph;
        // What the chosen face lacks, PDFsharp simulates.
        return new FontResolverInfo(face, bold && glyph.Weight.ToOpenTypeWeight() < 600,
            italic && glyph.Style == FontStyles.Normal);
    }

    public byte[]? GetFont(string faceName)
    {
        GlyphTypeface? glyph;
        lock (_faces) _faces.TryGetValue(faceName, out glyph);
        if (glyph == null) return null;
        using var stream = glyph.GetFontStream();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}

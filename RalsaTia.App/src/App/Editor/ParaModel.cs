using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RalsaTia.App.Editor;

/// <summary>
/// Resolved character format of a run. Family is the FontFamily source (a fallback list such as
/// "Carlito, Calibri, Arial"), Size is in DIP, colours are 0xRRGGBB, Background null means none,
/// SmallCaps mirrors Typography.Capitals, Link is the target of the enclosing hyperlink.
/// </summary>
public sealed record RunFormat(string Family, double Size, bool Bold, bool Italic, uint Foreground, uint? Background,
    bool Underline, bool Strike, BaselineAlignment Baseline, bool SmallCaps, Uri? Link);

/// <summary>
/// A run of text or an object (line break, picture) in a paragraph, at a content offset. A default
/// Leaf has no Inline.
/// </summary>
public readonly record struct Leaf(Inline Inline, int Start, int Length)
{
    public int End => Start + Length;
}

/// <summary>
/// The paragraph as the editor sees it: the non-span inlines in document order, each a leaf. A
/// run counts its characters, a LineBreak ('\n') and a picture (U+FFFC) one position each.
/// </summary>
public static class ParaModel
{
    public static int LeafLength(Inline i) => i switch
    {
        Run r => r.Text.Length,
        LineBreak or InlineUIContainer => 1,
        _ => 0,
    };

    /// <summary>Spans (links included) are walked into; their children become leaves.</summary>
    public static IReadOnlyList<Leaf> Leaves(Paragraph p)
    {
        var list = new List<Leaf>();
        int pos = 0;
        void Walk(InlineCollection inlines)
        {
            foreach (var i in inlines)
            {
                if (i is Span s) { Walk(s.Inlines); continue; }
                int n = LeafLength(i);
                list.Add(new Leaf(i, pos, n));
                pos += n;
            }
        }
        Walk(p.Inlines);
        return list;
    }

    public static int Length(Paragraph p) => Leaves(p).Sum(l => l.Length);

    public static string Text(Paragraph p)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var l in Leaves(p))
            sb.Append(l.Inline switch { Run r => r.Text, LineBreak => "\n", InlineUIContainer => "\uFFFC", _ => "" });
        return sb.ToString();
    }

    public static Hyperlink? LinkOf(Inline i)
    {
        for (DependencyObject? e = i; e is TextElement te; e = te.Parent)
            if (e is Hyperlink h) return h;
        return null;
    }

    public static uint Rgb(Brush? b) => b is SolidColorBrush s ? s.Color.Rgb : 0;

    /// <summary>
    /// Font values and colour inherit down to the element. Decorations, highlight and baseline
    /// belong to inlines: the element's own and its enclosing spans' count (an underlined link
    /// underlines its runs), a paragraph's shading is drawn by the layout.
    /// </summary>
    public static RunFormat Format(TextElement e)
    {
        bool underline = false, strike = false;
        uint? background = null;
        var baseline = BaselineAlignment.Baseline;
        bool baselineSet = false;
        for (DependencyObject? x = e; x is Inline inline; x = inline.Parent)
        {
            if (inline.ReadLocalValue(Inline.TextDecorationsProperty) is TextDecorationCollection d)
            {
                underline |= d.Has(TextDecorationLocation.Underline);
                strike |= d.Has(TextDecorationLocation.Strikethrough);
            }
            if (background == null && inline.Background is SolidColorBrush bg && bg.Color.A > 0) background = bg.Color.Rgb;
            if (!baselineSet && inline.HasLocalValue(Inline.BaselineAlignmentProperty))
            {
                baseline = inline.BaselineAlignment;
                baselineSet = true;
            }
        }
        return new RunFormat(e.FontFamily?.Source ?? "Calibri", e.FontSize, e.FontWeight >= FontWeights.SemiBold,
            e.FontStyle == FontStyles.Italic || e.FontStyle == FontStyles.Oblique, Rgb(e.Foreground), background,
            underline, strike, baseline, Typography.GetCapitals(e) == FontCapitals.SmallCaps,
            e is Inline i ? LinkOf(i)?.NavigateUri : null);
    }
}

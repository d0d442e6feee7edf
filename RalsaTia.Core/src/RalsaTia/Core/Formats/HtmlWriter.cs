/*
 * Turns a FlowDocument and its DocumentSettings into one self-contained HTML page returned as a
 * string. Write emits the head, with a title and a small stylesheet built from the settings, and
 * then hands the body to WriteBlocks. WriteBlocks walks paragraphs, lists, tables, sections and UI
 * containers, recursing into nested blocks and calling WriteInlines for paragraph content.
 * WriteInlines recurses through hyperlinks and formatting spans. Text goes through Enc, font names
 * through CssStr, link targets through Href, and images are embedded inline by ImageTag, all
 * appended to the one StringBuilder passed down.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalsaTia.Core.Model;

namespace RalsaTia.Core.Formats;

public static class HtmlWriter
{
    public static string Write(FlowDocument doc, DocumentSettings s)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"de\"><head><meta charset=\"utf-8\">");
        // An empty title falls back to a fixed text; either way it is HTML-encoded.
        sb.AppendLine($"<title>{Enc(s.Title.Length > 0 ? s.Title : "Dokument")}</title>");
        sb.AppendLine("<style>");
        // Invariant culture keeps a dot as the decimal separator in any locale. The body width is
        // the page width minus both margins, e.g. 800 - 96 - 96 gives max-width:608px.
        sb.AppendLine(CultureInfo.InvariantCulture, $"body{{font-family:'{CssStr(s.DefaultFont)}',Calibri,Arial,sans-serif;font-size:{Units.DipToPoints(s.DefaultFontSize):0.#}pt;max-width:{s.PageWidth - s.MarginLeft - s.MarginRight:0}px;margin:40px auto;color:#000;line-height:1.3}}");
        sb.AppendLine("p{margin:0 0 8pt 0}table{border-collapse:collapse}td{padding:2px 7px;vertical-align:top}h1,h2,h3,h4{font-weight:normal}");
        sb.AppendLine(".pagebreak{page-break-after:always;border:0;border-top:1px dashed #bbb;margin:16px 0}");
        sb.AppendLine("</style></head><body>");
        WriteBlocks(doc.Blocks, sb);
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Escapes markup characters and quotes, so the result is usable both as element text and
    /// inside double-quoted attributes.
    /// </summary>
    private static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>
    /// Alpha is dropped, e.g. R=255, G=0, B=128 gives #FF0080.
    /// </summary>
    private static string Css(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Escapes control characters, quotes, backslash and the markup characters as CSS hex escapes,
    /// so a value cannot end the quoted CSS string or the style attribute. A space ends each
    /// escape, e.g. an apostrophe becomes "\27 ".
    /// </summary>
    private static string CssStr(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch < 0x20 || ch is '\'' or '"' or '\\' or '<' or '>' or '&') sb.Append('\\').Append(((int)ch).ToString("X")).Append(' ');
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns "#" for a null URI or for javascript: and vbscript: schemes. The scheme test runs on
    /// a copy stripped of whitespace and control characters, so "java script:" is caught too.
    /// Otherwise the unchanged string is returned, and the caller HTML-encodes it.
    /// </summary>
    private static string Href(Uri? uri)
    {
        if (uri is null) return "#";
        var str = uri.ToString();
        var compact = new string(str.Where(ch => !char.IsWhiteSpace(ch) && !char.IsControl(ch)).ToArray());
        if (compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) || compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase)) return "#";
        return str;
    }

    private static void WriteBlocks(IEnumerable<Block> blocks, StringBuilder sb)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph p)
            {
                // A string Tag picks the element: Title shares h1 with Heading1, and any other or
                // non-string tag gives p.
                var tag = (p.Tag as string) switch { "Title" or "Heading1" => "h1", "Heading2" => "h2", "Heading3" => "h3", "Heading4" => "h4", "Quote" => "blockquote", "Code" => "pre", _ => "p" };
                var style = new StringBuilder();
                // Left is the default and is left out; other values are lowercased, e.g. Justify
                // becomes "justify".
                if (p.TextAlignment != TextAlignment.Left) style.Append($"text-align:{p.TextAlignment.ToString().ToLowerInvariant()};");
                // NaN means the size is not set on the paragraph, so the page default applies.
                if (!double.IsNaN(p.FontSize)) style.Append(CultureInfo.InvariantCulture, $"font-size:{Units.DipToPoints(p.FontSize):0.#}pt;");
                if (p.Foreground is SolidColorBrush fg) style.Append($"color:{Css(fg.Color)};");
                if (p.Background is SolidColorBrush bg) style.Append($"background:{Css(bg.Color)};");
                // Only positive left margins are written; zero and negative ones are dropped.
                if (!double.IsNaN(p.Margin.Left) && p.Margin.Left > 0) style.Append($"margin-left:{p.Margin.Left:0}px;");
                if (!double.IsNaN(p.TextIndent) && p.TextIndent != 0) style.Append($"text-indent:{p.TextIndent:0}px;");
                sb.Append('<').Append(tag);
                if (style.Length > 0) sb.Append(" style=\"").Append(style).Append('"');
                sb.Append('>');
                WriteInlines(p.Inlines, sb);
                // An empty paragraph gets a non-breaking space so it keeps one line of height
                // instead of collapsing.
                if (p.Inlines.Count == 0) sb.Append("&nbsp;");
                sb.Append("</").Append(tag).AppendLine(">");
            }
            else if (block is List list)
            {
                // Number, letter and roman markers become ol; Disc, Circle, Square, Box and None
                // become ul.
                bool ordered = list.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman;
                // Decimal and Disc are the browser defaults and get no attribute; Box and None
                // also get none and render as default bullets.
                string tag = ordered ? "ol" : "ul"; string attributes = list.MarkerStyle switch { TextMarkerStyle.LowerLatin => " type=\"a\"", TextMarkerStyle.UpperLatin => " type=\"A\"", TextMarkerStyle.LowerRoman => " type=\"i\"", TextMarkerStyle.UpperRoman => " type=\"I\"", TextMarkerStyle.Circle => " style=\"list-style-type:circle\"", TextMarkerStyle.Square => " style=\"list-style-type:square\"", _ => "" };
                sb.Append('<').Append(tag).Append(attributes).AppendLine(">");
                // Each item holds blocks, so nested lists and tables come out nested through
                // recursion.
                foreach (var item in list.ListItems) { sb.Append("<li>"); WriteBlocks(item.Blocks, sb); sb.AppendLine("</li>"); }
                sb.Append("</").Append(tag).AppendLine(">");
            }
            else if (block is Table table)
            {
                sb.AppendLine("<table>");
                // Rows of all row groups are flattened in order into one table, with no thead or
                // tbody.
                foreach (var row in table.RowGroups.SelectMany(g => g.Rows))
                {
                    sb.Append("<tr>");
                    foreach (var cell in row.Cells)
                    {
                        sb.Append("<td");
                        if (cell.ColumnSpan > 1) sb.Append($" colspan=\"{cell.ColumnSpan}\"");
                        if (cell.RowSpan > 1) sb.Append($" rowspan=\"{cell.RowSpan}\"");
                        var style = new StringBuilder();
                        // Any non-zero thickness becomes a uniform 1px solid border, so the real
                        // widths are not kept. A missing or non-solid brush falls back to black.
                        if (cell.BorderThickness != new Thickness(0)) style.Append("border:1px solid ").Append((cell.BorderBrush as SolidColorBrush)?.Color is { } bc ? Css(bc) : "#000").Append(';');
                        if (cell.Background is SolidColorBrush cbg) style.Append($"background:{Css(cbg.Color)};");
                        if (style.Length > 0) sb.Append(" style=\"").Append(style).Append('"');
                        sb.Append('>');
                        WriteBlocks(cell.Blocks, sb);
                        sb.Append("</td>");
                    }
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</table>");
            }
            else if (block is Section s)
            { WriteBlocks(s.Blocks, sb); }
            else if (block is BlockUIContainer c)
            {
                // A page-break marker becomes a dashed hr styled by the pagebreak class. An image
                // is centred in its own paragraph, and any other child is not written.
                if (FlowFactory.IsPageBreak(c)) sb.AppendLine("<hr class=\"pagebreak\">");
                else if (c.Child is Image img) sb.Append("<p style=\"text-align:center\">").Append(ImageTag(img)).AppendLine("</p>");
            }
        }
    }

    private static void WriteInlines(InlineCollection inlines, StringBuilder sb)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run r)
            {
                // Tabs become em spaces and newlines become br. This runs after encoding so that
                // the inserted tags are not escaped themselves.
                var text = Enc(r.Text).Replace("\t", "&emsp;").Replace("\n", "<br>");
                var style = new StringBuilder();
                // ReadLocalValue detects values set directly on the run, so inherited formatting
                // is not repeated. Only the first family of a comma-separated list is kept.
                if (r.ReadLocalValue(TextElement.FontFamilyProperty) != DependencyProperty.UnsetValue) style.Append($"font-family:'{CssStr(r.FontFamily.Source.Split(',')[0])}';");
                if (r.ReadLocalValue(TextElement.FontSizeProperty) != DependencyProperty.UnsetValue) style.Append(CultureInfo.InvariantCulture, $"font-size:{Units.DipToPoints(r.FontSize):0.#}pt;");
                if (r.ReadLocalValue(TextElement.ForegroundProperty) != DependencyProperty.UnsetValue && r.Foreground is SolidColorBrush fg) style.Append($"color:{Css(fg.Color)};");
                if (r.Background is SolidColorBrush bg) style.Append($"background:{Css(bg.Color)};");
                // SemiBold or heavier counts as bold.
                if (r.FontWeight >= FontWeights.SemiBold && r.ReadLocalValue(TextElement.FontWeightProperty) != DependencyProperty.UnsetValue) style.Append("font-weight:bold;");
                if (r.FontStyle != FontStyles.Normal && r.ReadLocalValue(TextElement.FontStyleProperty) != DependencyProperty.UnsetValue) style.Append("font-style:italic;");
                bool under = r.TextDecorations?.Has(TextDecorationLocation.Underline) == true, strike = r.TextDecorations?.Has(TextDecorationLocation.Strikethrough) == true;
                // Underline and strikethrough combine into one text-decoration value.
                if (under || strike) style.Append("text-decoration:").Append(under && strike ? "underline line-through" : under ? "underline" : "line-through").Append(';');
                // sup and sub sit inside any span, so the run's styling covers them.
                if (r.BaselineAlignment == System.Windows.BaselineAlignment.Superscript) text = "<sup>" + text + "</sup>"; else if (r.BaselineAlignment == System.Windows.BaselineAlignment.Subscript) text = "<sub>" + text + "</sub>";
                if (style.Length > 0) sb.Append("<span style=\"").Append(style).Append("\">").Append(text).Append("</span>");
                else sb.Append(text);
            }
            else if (inline is LineBreak) sb.Append("<br>");
            else if (inline is Hyperlink h) { sb.Append($"<a href=\"{Enc(Href(h.NavigateUri))}\">"); WriteInlines(h.Inlines, sb); sb.Append("</a>"); }
            else if (inline is Bold b) { sb.Append("<b>"); WriteInlines(b.Inlines, sb); sb.Append("</b>"); }
            else if (inline is Italic i) { sb.Append("<i>"); WriteInlines(i.Inlines, sb); sb.Append("</i>"); }
            else if (inline is Underline u) { sb.Append("<u>"); WriteInlines(u.Inlines, sb); sb.Append("</u>"); }
            else if (inline is Span sp) WriteInlines(sp.Inlines, sb);
            else if (inline is InlineUIContainer cont && cont.Child is Image img) sb.Append(ImageTag(img));
        }
    }

    /// <summary>
    /// Returns an empty string when no image data is available. Otherwise the bytes are
    /// base64-encoded into a data URI, with the width and height rounded to whole numbers.
    /// </summary>
    private static string ImageTag(Image img)
    {
        var data = FlowFactory.GetImageData(img);
        if (data is null) return "";
        return $"<img src=\"data:{data.ContentType};base64,{Convert.ToBase64String(data.Bytes)}\" width=\"{img.Width:0}\" height=\"{img.Height:0}\" alt=\"\">";
    }
}

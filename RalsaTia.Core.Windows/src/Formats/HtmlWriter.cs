/*
 * Converts a WPF FlowDocument into one self-contained HTML page, used for preview and export.
 * Write emits the head and a body stylesheet built from the DocumentSettings, then hands the block
 * tree to WriteBlocks. WriteBlocks maps paragraphs, lists, tables, sections and UI containers to
 * HTML, recursing into nested blocks. Paragraph text goes through WriteInlines, which recurses
 * through spans and links. Images are embedded as base64 data URIs, so the output needs no
 * external files, and all text and attribute values are passed through Enc or CssFont first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RalsaTia.Core.Model;

namespace RalsaTia.Core.Formats
{
    /// <summary>Vorschau & Export als HTML.</summary>
    public static class HtmlWriter
    {
        /// <summary>
        /// Returns the full HTML string. s.Title must not be null, because its Length is read to
        /// choose between the title and the fallback "Dokument".
        /// </summary>
        public static string Write(FlowDocument doc, DocumentSettings s)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"de\"><head><meta charset=\"utf-8\">");
            sb.AppendLine($"<title>{Enc(s.Title.Length > 0 ? s.Title : "Dokument")}</title>");
            sb.AppendLine("<style>");
            // Invariant culture keeps the decimal point a dot, which CSS requires. Under a German
            // culture 10.5 would print as "10,5". The body width is the page width minus both
            // margins, for example 794 - 96 - 96 = 602px.
            sb.AppendLine(CultureInfo.InvariantCulture, $"body{{font-family:'{CssFont(s.DefaultFont)}',Calibri,Arial,sans-serif;font-size:{Units.DipToPoints(s.DefaultFontSize):0.#}pt;max-width:{s.PageWidth - s.MarginLeft - s.MarginRight:0}px;margin:40px auto;color:#000;line-height:1.3}}");
            sb.AppendLine("p{margin:0 0 8pt 0}table{border-collapse:collapse}td{padding:2px 7px;vertical-align:top}h1,h2,h3,h4{font-weight:normal}");
            sb.AppendLine(".pagebreak{page-break-after:always;border:0;border-top:1px dashed #bbb;margin:16px 0}");
            sb.AppendLine("</style></head><body>");
            WriteBlocks(doc.Blocks, sb);
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// WebUtility.HtmlEncode escapes &lt;, &gt;, &amp;, " and ', so the result is usable both
        /// as element text and inside double-quoted attributes.
        /// </summary>
        private static string Enc(string s)
        {
            return System.Net.WebUtility.HtmlEncode(s);
        }

        /// <summary>
        /// Only RGB is written, so the alpha channel is dropped. R=255, G=128, B=0 becomes
        /// "#FF8000".
        /// </summary>
        private static string Css(Color c)
        {
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>
        /// Builds a font name that can sit inside a single-quoted CSS string within a double-quoted
        /// style attribute. Any character other than a letter, digit, surrogate, space, '-' or '_'
        /// becomes a CSS hex escape ended by a space, so "O'Neil" becomes "O\27 Neil". A null name
        /// yields an empty string.
        /// </summary>
        private static string CssFont(string name)
        {
            var sb = new StringBuilder();
            foreach (char ch in name ?? "")
            {
                if (char.IsLetterOrDigit(ch) || char.IsSurrogate(ch) || ch == ' ' || ch == '-' || ch == '_') sb.Append(ch);
                else sb.Append('\\').Append(((int)ch).ToString("X")).Append(' ');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Recursive walk. Lists, table cells and sections call back into this method for their
        /// child blocks, so nesting in the HTML follows the FlowDocument tree.
        /// </summary>
        private static void WriteBlocks(System.Collections.Generic.IEnumerable<Block> blocks, StringBuilder sb)
        {
            foreach (var block in blocks)
            {
                if (block is Paragraph p)
                {
                    // The style name is stored in the paragraph's Tag. A non-string Tag or an
                    // unknown name falls back to "p", and Title and Heading1 share h1.
                    var tag = (p.Tag as string) switch
                    {
                        "Title" or "Heading1" => "h1",
                        "Heading2" => "h2",
                        "Heading3" => "h3",
                        "Heading4" => "h4",
                        "Quote" => "blockquote",
                        "Code" => "pre",
                        _ => "p",
                    };
                    var st = new StringBuilder();
                    // Left alignment is the default and is omitted. Other values are lowercased,
                    // so Center becomes "center" and Justify becomes "justify".
                    if (p.TextAlignment != TextAlignment.Left) st.Append($"text-align:{p.TextAlignment.ToString().ToLowerInvariant()};");
                    if (!double.IsNaN(p.FontSize)) st.Append(CultureInfo.InvariantCulture, $"font-size:{Units.DipToPoints(p.FontSize):0.#}pt;");
                    // Only solid brushes are exported; gradient or image brushes leave the color
                    // unset.
                    if (p.Foreground is SolidColorBrush fg) st.Append($"color:{Css(fg.Color)};");
                    if (p.Background is SolidColorBrush bg) st.Append($"background:{Css(bg.Color)};");
                    if (!double.IsNaN(p.Margin.Left) && p.Margin.Left > 0) st.Append($"margin-left:{p.Margin.Left:0}px;");
                    if (!double.IsNaN(p.TextIndent) && p.TextIndent != 0) st.Append($"text-indent:{p.TextIndent:0}px;");
                    sb.Append('<').Append(tag);
                    if (st.Length > 0) sb.Append(" style=\"").Append(st).Append('"');
                    sb.Append('>');
                    WriteInlines(p.Inlines, sb);
                    // An empty paragraph gets a non-breaking space so the browser keeps it one
                    // line high instead of collapsing it.
                    if (p.Inlines.Count == 0) sb.Append("&nbsp;");
                    sb.Append("</").Append(tag).AppendLine(">");
                }
                else if (block is List l)
                {
                    // Only numbering markers give an ordered list. Disc, Box, None, Circle and
                    // Square give "ul".
                    var tag = l.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin
                        or TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman
                        ? "ol" : "ul";
                    // Decimal needs no type attribute, because that is the default for "ol".
                    var type = l.MarkerStyle switch
                    {
                        TextMarkerStyle.LowerLatin => " type=\"a\"",
                        TextMarkerStyle.UpperLatin => " type=\"A\"",
                        TextMarkerStyle.LowerRoman => " type=\"i\"",
                        TextMarkerStyle.UpperRoman => " type=\"I\"",
                        TextMarkerStyle.Circle => " style=\"list-style-type:circle\"",
                        TextMarkerStyle.Square => " style=\"list-style-type:square\"",
                        _ => "",
                    };
                    sb.Append('<').Append(tag).Append(type).AppendLine(">");
                    foreach (ListItem li in l.ListItems)
                    {
                        sb.Append("<li>");
                        WriteBlocks(li.Blocks, sb);
                        sb.AppendLine("</li>");
                    }
                    sb.Append("</").Append(tag).AppendLine(">");
                }
                else if (block is Table t)
                {
                    sb.AppendLine("<table>");
                    // All row groups are flattened into one table body, with no thead or tfoot.
                    foreach (var rg in t.RowGroups)
                        foreach (TableRow tr in rg.Rows)
                        {
                            sb.Append("<tr>");
                            foreach (TableCell cell in tr.Cells)
                            {
                                sb.Append("<td");
                                if (cell.ColumnSpan > 1) sb.Append($" colspan=\"{cell.ColumnSpan}\"");
                                if (cell.RowSpan > 1) sb.Append($" rowspan=\"{cell.RowSpan}\"");
                                var st = new StringBuilder();
                                // Any nonzero thickness produces a uniform 1px border, whatever
                                // the real widths. A non-solid border brush falls back to black.
                                if (cell.BorderThickness != default) st.Append("border:1px solid ").Append(cell.BorderBrush is SolidColorBrush b ? Css(b.Color) : "#000").Append(';');
                                if (cell.Background is SolidColorBrush cb) st.Append($"background:{Css(cb.Color)};");
                                if (st.Length > 0) sb.Append(" style=\"").Append(st).Append('"');
                                sb.Append('>');
                                WriteBlocks(cell.Blocks, sb);
                                sb.Append("</td>");
                            }
                            sb.AppendLine("</tr>");
                        }
                    sb.AppendLine("</table>");
                }
                else if (block is Section sec)
                {
                    // Sections add no wrapper element; their children are written in place.
                    WriteBlocks(sec.Blocks, sb);
                }
                else if (block is BlockUIContainer con)
                {
                    // The page-break check comes first. An image child is centered in its own
                    // paragraph, and any other UI content produces no output.
                    if (FlowFactory.IsPageBreak(con)) sb.AppendLine("<hr class=\"pagebreak\">");
                    else if (con.Child is System.Windows.Controls.Image img) sb.Append("<p style=\"text-align:center\">").Append(ImageTag(img)).AppendLine("</p>");
                }
            }
        }

        private static void WriteInlines(InlineCollection inlines, StringBuilder sb)
        {
            foreach (var inl in inlines)
            {
                if (inl is Run r)
                {
                    // Encoding happens before the tab and newline replacements, so the inserted
                    // &emsp; and <br> are not escaped themselves.
                    string t = Enc(r.Text).Replace("\t", "&emsp;").Replace("\n", "<br>");
                    var st = new StringBuilder();
                    // ReadLocalValue restricts the span styling to values set on this run, so
                    // properties inherited from the paragraph are not repeated. Only the first
                    // family of a comma-separated fallback list is written.
                    if (r.ReadLocalValue(TextElement.FontFamilyProperty) != DependencyProperty.UnsetValue) st.Append($"font-family:'{CssFont(r.FontFamily.Source.Split(',')[0])}';");
                    if (r.ReadLocalValue(TextElement.FontSizeProperty) != DependencyProperty.UnsetValue) st.Append(CultureInfo.InvariantCulture, $"font-size:{Units.DipToPoints(r.FontSize):0.#}pt;");
                    if (r.ReadLocalValue(TextElement.ForegroundProperty) != DependencyProperty.UnsetValue && r.Foreground is SolidColorBrush fg) st.Append($"color:{Css(fg.Color)};");
                    // Unlike the other properties, the background has no local-value check, so any
                    // solid background brush the run reports is written.
                    if (r.Background is SolidColorBrush bg) st.Append($"background:{Css(bg.Color)};");
                    // Weights from SemiBold (600) upward become bold; lighter explicit weights
                    // produce nothing.
                    if (r.FontWeight >= FontWeights.SemiBold && r.ReadLocalValue(TextElement.FontWeightProperty) != DependencyProperty.UnsetValue) st.Append("font-weight:bold;");
                    // Any non-normal style, oblique included, is exported as italic.
                    if (r.FontStyle != FontStyles.Normal && r.ReadLocalValue(TextElement.FontStyleProperty) != DependencyProperty.UnsetValue) st.Append("font-style:italic;");
                    bool underline = r.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
                    bool strike = r.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
                    // When both decorations are present they combine into "underline
                    // line-through".
                    if (underline || strike) st.Append("text-decoration:").Append(underline && strike ? "underline line-through" : underline ? "underline" : "line-through").Append(';');
                    // The sup or sub wrapper goes inside the styled span, so the span's font
                    // settings also apply to the raised or lowered text.
                    if (r.BaselineAlignment == BaselineAlignment.Superscript) t = "<sup>" + t + "</sup>";
                    else if (r.BaselineAlignment == BaselineAlignment.Subscript) t = "<sub>" + t + "</sub>";
                    if (st.Length > 0) sb.Append("<span style=\"").Append(st).Append("\">").Append(t).Append("</span>");
                    else sb.Append(t);
                }
                else if (inl is LineBreak) sb.Append("<br>");
                else if (inl is Hyperlink hl)
                {
                    // A missing URI becomes "#". The encoding keeps a quote in the URI from ending
                    // the href attribute early.
                    sb.Append($"<a href=\"{Enc(hl.NavigateUri?.ToString() ?? "#")}\">");
                    WriteInlines(hl.Inlines, sb);
                    sb.Append("</a>");
                }
                else if (inl is Bold b) { sb.Append("<b>"); WriteInlines(b.Inlines, sb); sb.Append("</b>"); }
                else if (inl is Italic i) { sb.Append("<i>"); WriteInlines(i.Inlines, sb); sb.Append("</i>"); }
                else if (inl is Underline u) { sb.Append("<u>"); WriteInlines(u.Inlines, sb); sb.Append("</u>"); }
                else if (inl is Span s) WriteInlines(s.Inlines, sb);
                else if (inl is InlineUIContainer con && con.Child is System.Windows.Controls.Image img) sb.Append(ImageTag(img));
            }
        }

        private static string ImageTag(System.Windows.Controls.Image img)
        {
            // When FlowFactory.GetImageData returns null, the image is left out entirely by
            // returning an empty string.
            var data = FlowFactory.GetImageData(img); if (data == null) return "";
            // The bytes are inlined as a base64 data URI with the stored content type. The size
            // comes from the control's Width and Height, rounded to whole pixels.
            return $"<img src=\"data:{data.ContentType};base64,{Convert.ToBase64String(data.Bytes)}\" width=\"{img.Width:0}\" height=\"{img.Height:0}\" alt=\"\">";
        }
    }
}

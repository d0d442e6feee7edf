/*
 * Converts between a WPF FlowDocument with its DocumentSettings and RTF bytes. The Writer walks
 * the blocks into a body buffer and fills the font and colour tables as formatting is met. Finish
 * then wraps that body in the RTF header, so Finish must run after WriteBlocks. The Reader scans
 * the text once, keeping a stack of group states that hold character formatting, paragraph
 * formatting and destination. Plain text is buffered and flushed into Runs whenever formatting
 * changes or a group opens or closes, and finished paragraphs go either to the document or to the
 * current table cell. Header, footer, field, info and picture groups collect into their own
 * buffers and are applied when their group closes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalsaTia.Core.Docx;
using RalsaTia.Core.Model;

namespace RalsaTia.Core.Formats;

/// <summary>Reads and writes Rich Text Format. Images are embedded with RTF pict
/// groups (PNG/JPEG blips, hex); PAGE/NUMPAGES fields in headers and footers and
/// hyperlink fields are preserved.</summary>
public static class Rtf
{
    /// <summary>
    /// Registers the code-page provider so that Encoding.GetEncoding can resolve the number given
    /// by \ansicpg in the Reader. Any exception is swallowed, so the static constructor itself
    /// cannot fail.
    /// </summary>
    static Rtf()
    {
        // Make code pages such as cp1252 resolvable.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        catch { /* ignore */ }
    }

    public static byte[] Write(FlowDocument doc, DocumentSettings s)
    {
        var w = new Writer(s);
        w.WriteBlocks(doc.Blocks, 0);
        return Encoding.ASCII.GetBytes(w.Finish());
    }

    /// <summary>
    /// Latin1 maps each byte 0–255 to the char with the same value, so no byte is lost or merged
    /// before the Reader decodes \'hh escapes itself.
    /// </summary>
    public static DocumentReadResult Read(byte[] bytes)
    {
        // RTF is 7-bit with escapes; widen byte→char, \' hex escapes are decoded
        // in the declared code page.
        var reader = new Reader(Encoding.Latin1.GetString(bytes));
        return reader.Read();
    }

    // ------------------------------------------------------------------ writer

    private sealed class Writer
    {
        /// <summary>
        /// Page setup, metadata, default font and header/footer text used by Finish and the
        /// paragraph writers.
        /// </summary>
        private readonly DocumentSettings _s;
        /// <summary>
        /// Font table in emission order; the list index is the N of \fN.
        /// </summary>
        private readonly List<string> _fonts = new();
        /// <summary>
        /// Colour table entries; the RTF index is list index + 1, because the table written in
        /// Finish starts with an empty auto entry.
        /// </summary>
        private readonly List<Color> _colors = new();
        /// <summary>
        /// Everything after the document header; filled by WriteBlocks before Finish assembles the
        /// output.
        /// </summary>
        private readonly StringBuilder _body = new();

        public Writer(DocumentSettings s)
        {
            _s = s;
            // Registers the default font first so that it gets index 0, matching the \deff0
            // written in Finish.
            Font(s.DefaultFont);
        }

        /// <summary>
        /// Keeps only the first family of a fallback list and reuses an existing entry
        /// case-insensitively, e.g. "Arial, Helvetica" becomes "Arial" and returns Arial's existing
        /// index if it is already known.
        /// </summary>
        private int Font(string name)
        {
            name = name.Split(',')[0].Trim();
            int i = _fonts.FindIndex(f => f.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
            _fonts.Add(name);
            return _fonts.Count - 1;
        }

        /// <summary>
        /// Compares only R, G and B, so colours that differ only in alpha share one entry. The
        /// first new colour returns 1, and the same RGB asked for again returns 1 again.
        /// </summary>
        private int ColorIndex(Color c)
        {
            int i = _colors.FindIndex(x => x.R == c.R && x.G == c.G && x.B == c.B);
            if (i >= 0) return i + 1; // index 0 is the auto colour
            _colors.Add(c);
            return _colors.Count;
        }

        /// <summary>
        /// NaN lengths become 0 before conversion, and the twips value is truncated toward zero by
        /// the int cast.
        /// </summary>
        private static int Tw(double dip) => (int)Units.DipToTwips(double.IsNaN(dip) ? 0 : dip);

        /// <summary>
        /// Builds the final text: header keywords, the font and colour tables gathered while the
        /// body was written, optional info, page setup, header/footer, then the body and the
        /// closing brace.
        /// </summary>
        public string Finish()
        {
            var sb = new StringBuilder();
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1031");
            sb.Append(@"{\fonttbl");
            for (int i = 0; i < _fonts.Count; i++)
                sb.Append("{\\f").Append(i).Append("\\fnil ").Append(Escape(_fonts[i])).Append(";}");
            sb.Append('}');
            // The bare ';' right after \colortbl is entry 0, the auto colour that ColorIndex's
            // 1-based numbering skips.
            sb.Append(@"{\colortbl;");
            foreach (var c in _colors)
                sb.Append("\\red").Append(c.R).Append("\\green").Append(c.G).Append("\\blue").Append(c.B).Append(';');
            sb.Append('}');
            // The info group is written only when at least one of the four metadata strings is
            // non-empty.
            if (_s.Title.Length + _s.Author.Length + _s.Subject.Length + _s.Keywords.Length > 0)
            {
                sb.Append(@"{\info");
                if (_s.Title.Length > 0) sb.Append(@"{\title ").Append(Escape(_s.Title)).Append('}');
                if (_s.Author.Length > 0) sb.Append(@"{\author ").Append(Escape(_s.Author)).Append('}');
                if (_s.Subject.Length > 0) sb.Append(@"{\subject ").Append(Escape(_s.Subject)).Append('}');
                if (_s.Keywords.Length > 0) sb.Append(@"{\keywords ").Append(Escape(_s.Keywords)).Append('}');
                sb.Append('}');
            }
            // Page size and margins are written in twips; a NaN setting becomes 0 through Tw.
            sb.Append(@"\paperw").Append(Tw(_s.PageWidth)).Append(@"\paperh").Append(Tw(_s.PageHeight));
            sb.Append(@"\margl").Append(Tw(_s.MarginLeft)).Append(@"\margr").Append(Tw(_s.MarginRight));
            sb.Append(@"\margt").Append(Tw(_s.MarginTop)).Append(@"\margb").Append(Tw(_s.MarginBottom));
            if (_s.Landscape) sb.Append(@"\landscape");
            // Document default font size as \fs in half-points, followed by a newline that the
            // Reader ignores.
            sb.Append(@"\fs").Append(Units.DipToHalfPoints(_s.DefaultFontSize)).Append('\n');

            // A header or footer consisting only of whitespace is not written at all.
            if (_s.HeaderText.Trim().Length > 0)
                sb.Append(HeaderFooter("header", _s.HeaderText, _s.HeaderAlign));
            if (_s.FooterText.Trim().Length > 0)
                sb.Append(HeaderFooter("footer", _s.FooterText, _s.FooterAlign));

            sb.Append(_body);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Builds a complete {\header …} or {\footer …} group with its own alignment and size. Each
        /// text line is escaped, and {SEITE} or {SEITEN} placeholders, matched case-insensitively,
        /// become PAGE or NUMPAGES fields with a cached result of 1; the Reader's
        /// OnFieldInstruction turns these fields back into the same placeholders.
        /// </summary>
        private string HeaderFooter(string kind, string text, HeaderFooterAlign align)
        {
            var sb = new StringBuilder();
            sb.Append('{').Append('\\').Append(kind).Append(@"\pard\plain");
            sb.Append(align switch { HeaderFooterAlign.Center => @"\qc", HeaderFooterAlign.Right => @"\qr", _ => @"\ql" });
            sb.Append(@"\fs").Append(Units.DipToHalfPoints(_s.HeaderFooterFontSize)).Append(' ');
            // Dropping CR first makes CRLF and LF text split into the same lines.
            var lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                int idx = 0;
                // For "Page {SEITE} of {SEITEN}" this emits "Page ", a PAGE field, " of ", a
                // NUMPAGES field, and then the empty tail after the last match.
                foreach (Match m in Regex.Matches(line, @"\{(SEITE|SEITEN)\}", RegexOptions.IgnoreCase))
                {
                    sb.Append(Escape(line[idx..m.Index]));
                    sb.Append(m.Groups[1].Value.Equals("SEITE", StringComparison.OrdinalIgnoreCase)
                        ? "{\\field{\\*\\fldinst PAGE}{\\fldrslt 1}}"
                        : "{\\field{\\*\\fldinst NUMPAGES}{\\fldrslt 1}}");
                    idx = m.Index + m.Length;
                }
                sb.Append(Escape(line[idx..]));
                // \par goes only between lines, because the group is closed by the \par after the
                // loop.
                if (i < lines.Length - 1) sb.Append(@"\par ");
            }
            sb.Append(@"\par}");
            return sb.ToString();
        }

        /// <summary>
        /// Dispatches each block by type. indent is the accumulated left offset in DIPs, and
        /// inTable makes paragraphs carry \intbl. Blocks matching no case, such as a
        /// BlockUIContainer that is not a page break, produce no output.
        /// </summary>
        public void WriteBlocks(IEnumerable<Block> blocks, double indent, bool inTable = false)
        {
            foreach (var block in blocks)
            {
                switch (block)
                {
                    case Paragraph p:
                        WriteParagraph(p, indent, marker: null, inTable: inTable);
                        break;
                    case List l:
                    {
                        // Numbering starts at StartIndex and advances once per item. Item content
                        // sits at the outer indent plus at least 18 DIP of padding plus the list's
                        // non-negative left margin, e.g. 0 + 18 + 0 = 18 with no padding or margin
                        // set.
                        int n = l.StartIndex;
                        double num = indent + Math.Max(18, l.Padding.Left) + Math.Max(0, l.Margin.Left);
                        foreach (ListItem item in l.ListItems)
                        {
                            // The marker goes on the first Paragraph child of an item, even when
                            // other blocks come before it. Nested blocks such as inner lists
                            // recurse with the item indent, so they indent further.
                            bool first = true;
                            foreach (Block child in item.Blocks)
                            {
                                if (child is Paragraph p)
                                {
                                    WriteParagraph(p, num, first ? DocumentIO.ListMarker(l.MarkerStyle, n) : null, inTable);
                                    first = false;
                                }
                                else WriteBlocks(new[] { child }, num, inTable);
                            }
                            n++;
                        }
                        break;
                    }
                    // The cells' blocks are written in order with inTable still set, so their
                    // paragraphs join the enclosing cell.
                    case Table t when inTable:
                        // RTF tables can't be nested; flatten inner tables one level.
                        foreach (var cell in t.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells))
                            WriteBlocks(cell.Blocks, indent, inTable);
                        break;
                    case Table t: WriteTable(t, indent); break;
                    case Section sec: WriteBlocks(sec.Blocks, indent, inTable); break;
                    // A page-break container becomes \page, which the Reader turns back into a
                    // page-break block.
                    case BlockUIContainer when FlowFactory.IsPageBreak(block):
                        _body.Append(@"\page").Append('\n');
                        break;
                }
            }
        }

        /// <summary>
        /// Starts with \pard\plain so that no paragraph or character formatting leaks in from the
        /// previous paragraph. It then writes the paragraph properties, paragraph-level character
        /// defaults, an optional list marker plus \tab, the inlines, and \par.
        /// </summary>
        private void WriteParagraph(Paragraph p, double indent, string? marker, bool inTable)
        {
            var sb = _body;
            sb.Append(@"\pard\plain");
            if (inTable) sb.Append(@"\intbl");
            sb.Append(p.TextAlignment switch
            {
                TextAlignment.Center => @"\qc",
                TextAlignment.Right => @"\qr",
                TextAlignment.Justify => @"\qj",
                _ => @"\ql",
            });
            // The left indent is the inherited list or table offset plus the paragraph's own left
            // margin, with NaN or negative margins counted as 0.
            double left = indent + Math.Max(0, double.IsNaN(p.Margin.Left) ? 0 : p.Margin.Left);
            double first = p.TextIndent;
            // With a marker, the first line hangs by up to 18 DIP so that the marker sits in the
            // indent and \tab moves to the text. E.g. left 18 gives \fi of -18, putting the marker
            // at 0.
            if (marker != null) first = -Math.Min(18, left);
            // Values of 0.5 DIP or less are treated as zero and omitted.
            if (left > 0.5) sb.Append(@"\li").Append(Tw(left));
            if (p.Margin.Right > 0.5) sb.Append(@"\ri").Append(Tw(p.Margin.Right));
            if (Math.Abs(first) > 0.5) sb.Append(@"\fi").Append(Tw(first));
            // Space before is always written; space after defaults to 8 points when Margin.Bottom
            // is NaN.
            sb.Append(@"\sb").Append(Tw(Math.Max(0, p.Margin.Top)));
            sb.Append(@"\sa").Append(Tw(Math.Max(0, double.IsNaN(p.Margin.Bottom) ? Units.PointsToDip(8) : p.Margin.Bottom)));
            // Line height is expressed relative to FontSize × 1.17, the same factor ApplyPara uses
            // when reading. E.g. FontSize 16 with LineHeight 18.72 gives a multiple of 1.0,
            // written as \sl240\slmult1. A multiple outside 0.75–4 is written instead as an exact
            // negative \sl in twips.
            if (!double.IsNaN(p.LineHeight) && p.LineHeight > 0)
            {
                double mult = p.LineHeight / (p.FontSize * 1.17);
                if (mult > 0.75 && mult < 4) sb.Append(@"\sl").Append((int)Math.Round(240 * mult)).Append(@"\slmult1");
                else sb.Append(@"\sl-").Append(Tw(p.LineHeight)).Append(@"\slmult0");
            }
            if (p.KeepWithNext) sb.Append(@"\keepn");
            if (p.BreakPageBefore) sb.Append(@"\pagebb");
            // Only a solid, non-transparent background becomes paragraph shading.
            if (p.Background is SolidColorBrush bg && bg.Color.A > 0)
                sb.Append(@"\cbpat").Append(ColorIndex(bg.Color));
            // Borders need a non-zero thickness and a solid brush. Each side thicker than 0 gets a
            // single line at least 5 twips wide in the brush's colour.
            if (p.BorderThickness != default && p.BorderBrush is SolidColorBrush bb)
            {
                int bi = ColorIndex(bb.Color);
                void Border(string side, double t)
                {
                    if (t > 0) sb.Append(@"\brdr").Append(side).Append(@"\brdrs\brdrw")
                        .Append(Math.Max(5, Tw(t))).Append(@"\brdrcf").Append(bi);
                }
                Border("t", p.BorderThickness.Top);
                Border("b", p.BorderThickness.Bottom);
                Border("l", p.BorderThickness.Left);
                Border("r", p.BorderThickness.Right);
            }
            // Paragraph-level character properties (no inline, so no decorations or baseline
            // shift) apply to the marker. Each run opens its own group after this.
            sb.Append(CharProps(p, null)).Append(' ');
            if (marker != null) sb.Append(Escape(marker)).Append(@"\tab ");
            WriteInlines(p.Inlines);
            sb.Append(@"\par").Append('\n');
        }

        /// <summary>
        /// Font, size, weight, style and foreground come from e itself. Underline, strikethrough,
        /// super/subscript and highlight are gathered by walking up through enclosing Inlines such
        /// as Span and Hyperlink, so formatting set on a parent carries into the run. With ??=, the
        /// nearest background wins.
        /// </summary>
        private string CharProps(TextElement e, Inline? inline)
        {
            var sb = new StringBuilder();
            sb.Append(@"\f").Append(Font(e.FontFamily?.Source ?? _s.DefaultFont));
            bool sup = false, sub = false, underline = false, strike = false;
            Brush? highlight = null;
            for (DependencyObject? o = inline; o is Inline i; o = i.Parent)
            {
                if (i.TextDecorations != null)
                {
                    underline |= i.TextDecorations.Has(TextDecorationLocation.Underline);
                    strike |= i.TextDecorations.Has(TextDecorationLocation.Strikethrough);
                }
                if (i.BaselineAlignment == BaselineAlignment.Superscript) sup = true;
                if (i.BaselineAlignment == BaselineAlignment.Subscript) sub = true;
                highlight ??= i.Background;
            }
            double size = e.FontSize;
            // Undoes the 0.75 scale that the Reader's ApplyChars puts on super- and subscript
            // runs, so the size is written at full value.
            if (sup || sub) size /= 0.75;
            // \fs is kept at 2 half-points or more.
            sb.Append(@"\fs").Append(Math.Max(2, Units.DipToHalfPoints(size)));
            // SemiBold or heavier maps to \b; any non-normal style, including oblique, maps to \i.
            if (e.FontWeight >= FontWeights.SemiBold) sb.Append(@"\b");
            if (e.FontStyle != FontStyles.Normal) sb.Append(@"\i");
            if (underline) sb.Append(@"\ul");
            if (strike) sb.Append(@"\strike");
            if (sup) sb.Append(@"\super");
            if (sub) sb.Append(@"\sub");
            if (e.Foreground is SolidColorBrush fg)
                sb.Append(@"\cf").Append(ColorIndex(fg.Color));
            // Both keywords carry the same colour-table index, and the Reader maps \chcbpat and
            // \highlight to the same highlight field.
            if (highlight is SolidColorBrush hl && hl.Color.A > 0)
                sb.Append(@"\chcbpat").Append(ColorIndex(hl.Color)).Append(@"\highlight").Append(ColorIndex(hl.Color));
            return sb.ToString();
        }

        /// <summary>
        /// Runs with empty text are skipped. A Hyperlink without NavigateUri falls through to the
        /// Span case, because Hyperlink derives from Span, so its content is written without a
        /// link. Inline types matching no case produce nothing.
        /// </summary>
        private void WriteInlines(IEnumerable<Inline> inlines)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    case Run r when r.Text.Length > 0:
                        _body.Append('{').Append(CharProps(r, r)).Append(' ').Append(Escape(r.Text)).Append('}');
                        break;
                    case LineBreak:
                        _body.Append(@"\line ");
                        break;
                    // The URI goes quoted into the field instruction and the link content into the
                    // field result; OnFieldInstruction reads back the first quoted string.
                    case Hyperlink h when h.NavigateUri != null:
                        _body.Append(@"{\field{\*\fldinst HYPERLINK """)
                             .Append(Escape(h.NavigateUri.ToString())).Append(@"""}{\fldrslt ");
                        WriteInlines(h.Inlines);
                        _body.Append("}}");
                        break;
                    case Span s:
                        WriteInlines(s.Inlines);
                        break;
                    case InlineUIContainer { Child: Image img }:
                        WriteImage(img);
                        break;
                }
            }
        }

        /// <summary>
        /// Only PNG and JPEG data are embedded; any other image is skipped silently. \picw and
        /// \pich carry pixel dimensions. The goal size uses the laid-out ActualWidth and
        /// ActualHeight when positive, and otherwise treats the pixel counts as DIPs.
        /// </summary>
        private void WriteImage(Image img)
        {
            var data = FlowFactory.GetImageData(img);
            if (data == null) return;
            string? blip = FlowFactory.GuessContentType(data.Bytes) switch
            {
                "image/png" => "pngblip",
                "image/jpeg" => "jpegblip",
                _ => null,
            };
            if (blip == null) return;
            // The TryRead result is not checked; Math.Max(1, …) keeps \picw and \pich positive.
            ImageInfo.TryRead(data.Bytes, out int w, out int h, out _, out _);
            _body.Append("{\\pict\\").Append(blip).Append("\\picw").Append(Math.Max(1, w))
                 .Append("\\pich").Append(Math.Max(1, h));
            _body.Append("\\picwgoal").Append(Tw(img.ActualWidth > 0 ? img.ActualWidth : w))
                 .Append("\\pichgoal").Append(Tw(img.ActualHeight > 0 ? img.ActualHeight : h)).Append('\n');
            // The hex is written in lowercase lines of 128 digits (64 bytes); the Reader drops
            // newlines and keeps only hex digits inside a pict group.
            var hex = Convert.ToHexString(data.Bytes).ToLowerInvariant();
            for (int i = 0; i < hex.Length; i += 128)
                _body.Append(hex, i, Math.Min(128, hex.Length - i)).Append('\n');
            _body.Append('}');
        }

        /// <summary>
        /// Writes one \trowd…\row per row. Absolute column widths are kept, and the remaining width
        /// is shared equally by the other columns, at least 30 DIP each. E.g. page 800 with margins
        /// 100 and 100 at indent 0 gives avail 600; columns [200 absolute, auto, auto] then get
        /// 200, 200 and 200.
        /// </summary>
        private void WriteTable(Table t, double indent)
        {
            var rows = t.RowGroups.SelectMany(g => g.Rows).ToList();
            double avail = Math.Max(200, _s.PageWidth - _s.MarginLeft - _s.MarginRight - indent);
            // The column count is the larger of the declared columns and the widest row counting
            // spans; DefaultIfEmpty keeps Max from throwing on a table with no rows.
            int cols = Math.Max(t.Columns.Count, rows.Select(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(1).Max());
            double[] w = Enumerable.Range(0, cols)
                .Select(i => i < t.Columns.Count && t.Columns[i].Width.IsAbsolute ? t.Columns[i].Width.Value : -1)
                .ToArray();
            double fixedTotal = w.Where(x => x > 0).Sum();
            int autoCols = w.Count(x => x <= 0);
            double autoW = autoCols > 0 ? Math.Max(30, (avail - fixedTotal) / autoCols) : 0;
            w = w.Select(x => x > 0 ? x : autoW).ToArray();

            foreach (var row in rows)
            {
                // \trgaph108 sets the cell gap in twips; \trleft shifts the whole row when the
                // table is indented.
                _body.Append(@"\trowd\trgaph108");
                if (indent > 0.5) _body.Append(@"\trleft").Append(Tw(indent));
                double acc = indent;
                int ci = 0;
                foreach (var cell in row.Cells)
                {
                    int span = Math.Max(1, cell.ColumnSpan);
                    // \cellx positions are cumulative right edges from the indent, so a cell
                    // spanning two columns adds both widths before its edge is written.
                    acc += w.Skip(ci).Take(span).Sum();
                    ci += span;
                    // Any non-zero border thickness gives all four sides a single 10-twip line. A
                    // non-solid brush yields index 0, and then no colour is written.
                    if (cell.BorderThickness != default)
                    {
                        int bi = cell.BorderBrush is SolidColorBrush b ? ColorIndex(b.Color) : 0;
                        foreach (var side in new[] { "t", "l", "b", "r" })
                        {
                            _body.Append(@"\clbrdr").Append(side).Append(@"\brdrs\brdrw10");
                            if (bi > 0) _body.Append(@"\brdrcf").Append(bi);
                        }
                    }
                    if (cell.Background is SolidColorBrush bg && bg.Color.A > 0)
                        _body.Append(@"\clcbpat").Append(ColorIndex(bg.Color));
                    _body.Append(@"\cellx").Append(Tw(acc));
                }
                _body.Append('\n');
                foreach (var cell in row.Cells)
                {
                    // Cell blocks are written at indent 0 with inTable set. After the last block,
                    // the last "\par" written for it is replaced by "\cell", e.g. "…text\par\n"
                    // becomes "…text\cell\n", which ends the cell.
                    var blocks = cell.Blocks.ToList();
                    for (int i = 0; i < blocks.Count; i++)
                    {
                        int mark = _body.Length;
                        WriteBlocks(new[] { blocks[i] }, 0, inTable: true);
                        if (i == blocks.Count - 1)
                        {
                            // Close the cell at the last paragraph of the cell.
                            int lastPar = _body.ToString(mark, _body.Length - mark).LastIndexOf(@"\par", StringComparison.Ordinal);
                            if (lastPar >= 0) _body.Remove(mark + lastPar, 4).Insert(mark + lastPar, @"\cell");
                        }
                    }
                    // An empty cell still needs its own \cell so that the row's cell count matches
                    // its \cellx list.
                    if (blocks.Count == 0) _body.Append(@"\pard\intbl\cell");
                }
                _body.Append(@"\row").Append('\n');
            }
            // The closing \pard clears \intbl, so paragraphs after the table are not read as cell
            // content.
            _body.Append(@"\pard").Append('\n');
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\r': break;
                    case '\\': sb.Append(@"\\"); break;
                    case '{': sb.Append(@"\{"); break;
                    case '}': sb.Append(@"\}"); break;
                    case '\t': sb.Append(@"\tab "); break;
                    case '\n': sb.Append(@"\line "); break;
                    case '\u00A0': sb.Append(@"\~"); break;
                    case '\u00AD': sb.Append(@"\-"); break;
                    case '\u2011': sb.Append(@"\_"); break;
                    default:
                        if (c < 128) sb.Append(c);
                        else sb.Append(@"\u").Append((short)c).Append('?');
                        break;
                }
            }
            return sb.ToString();
        }
    }

    // ------------------------------------------------------------------ reader

    private sealed class Reader
    {
        /// <summary>
        /// The whole RTF text as chars plus the scan position, which ReadControl also moves
        /// forward.
        /// </summary>
        private readonly string _src;
        private int _pos;
        /// <summary>
        /// Created through FlowFactory with the settings, then emptied in the constructor so that
        /// only parsed blocks remain.
        /// </summary>
        private readonly FlowDocument _doc;
        private readonly DocumentSettings _settings = new();
        /// <summary>
        /// Font names keyed by their \fN number, as given in the font table.
        /// </summary>
        private readonly Dictionary<int, string> _fonts = new();
        /// <summary>
        /// Colour table indexed directly by \cfN-style numbers; entries without colour components,
        /// such as the leading auto entry, are null.
        /// </summary>
        private readonly List<Color?> _colors = new();
        // A decoder, not an encoding, so the two bytes of a double-byte character join into one.
        private Decoder _codepage = Encoding.Latin1.GetDecoder();

        private struct CharState
        {
            public int Font, SizeHp;
            public bool Bold, Italic, Underline, Strike, Super, Sub, Hidden;
            public int Color, Highlight, Uc;
        }
        /// <summary>
        /// Indents, spacing and line spacing in twips as read; Shading is a colour-table index.
        /// </summary>
        private struct ParaState
        {
            public TextAlignment Align;
            public int Li, Ri, Fi, Sb, Sa, Sl;
            public bool SlMult, InTable, KeepNext, PageBefore;
            public int Shading;
        }
        /// <summary>
        /// Decides where characters and most control words go while inside a group.
        /// </summary>
        private enum Dest { Normal, Skip, FontTable, ColorTable, Pict, Header, Footer, FieldInst, Info, InfoTitle, InfoAuthor, InfoSubject, InfoKeywords }

        /// <summary>
        /// Snapshot of the state at a '{'; EndGroup pops it back into _g.
        /// </summary>
        private sealed class Group
        {
            public CharState Chars;
            public ParaState Para;
            public Dest Dest;
        }
        private readonly Stack<Group> _stack = new();
        private Group _g = new() { Chars = new() { SizeHp = 24, Uc = 1 }, Para = new() { Align = TextAlignment.Left } };

        private readonly StringBuilder _text = new();
        /// <summary>
        /// Hex digits, blip type, goal size in twips and scale percent of the picture being read;
        /// reset by \pict.
        /// </summary>
        private readonly StringBuilder _pictHex = new();
        private string _pictType = "";
        private int _picWGoal, _picHGoal, _picScaleX = 100, _picScaleY = 100;

        /// <summary>
        /// Text of the header or footer group currently being read, with paragraphs as '\n'.
        /// </summary>
        private readonly StringBuilder _hfText = new();
        private readonly StringBuilder _fieldInst = new();
        /// <summary>
        /// URL from a HYPERLINK instruction, waiting for its field result to begin.
        /// </summary>
        private string? _pendingLink;
        /// <summary>
        /// The open hyperlink that receives inlines, and the stack depth at which it was opened.
        /// </summary>
        private Hyperlink? _link;
        private int _linkDepth = -1;
        private HeaderFooterAlign _hfAlign;

        /// <summary>
        /// The paragraph being filled; set by NewParagraph in the constructor and after each
        /// commit.
        /// </summary>
        private Paragraph _para = null!;
        private readonly StringBuilder _fontName = new();
        private readonly StringBuilder _infoText = new();
        /// <summary>
        /// Font number and colour components of the font or colour table entry currently being
        /// read.
        /// </summary>
        private int _curFont;
        private Color _curColor;
        private bool _colorSet;

        // table state
        private Table? _table;
        private TableRow? _row;
        private TableCell? _cell;
        private readonly List<int> _cellX = new();
        /// <summary>
        /// Right edges in twips of the current row definition, with shading index and border flag
        /// for each cell at the same index.
        /// </summary>
        private readonly List<int> _rowCellX = new();
        private readonly List<int> _cellShading = new();
        private readonly List<bool> _cellBorder = new();
        /// <summary>
        /// Border and shading seen since the last \cellx; they belong to the next \cellx.
        /// </summary>
        private bool _pendingBorder;
        private int _pendingShading;

        /// <summary>
        /// Character state at the last buffered char, used by FlushText for the whole buffer.
        /// </summary>
        private CharState _textState;
        private int _skipChars;
        /// <summary>
        /// Set by a header/footer field so that its cached result text is skipped.
        /// </summary>
        private bool _skipFieldResult;

        public Reader(string src)
        {
            _src = src;
            _doc = FlowFactory.CreateDocument(_settings);
            _doc.Blocks.Clear();
            NewParagraph();
        }

        /// <summary>
        /// Reads the source in one pass. '{' and '}' flush buffered text first, because a group
        /// boundary can change formatting. The push stores a copy of the current state for
        /// restoring, while _g keeps working on the same values. Bare CR and LF in the source are
        /// not text.
        /// </summary>
        public DocumentReadResult Read()
        {
            while (_pos < _src.Length)
            {
                char c = _src[_pos];
                if (c == '{')
                {
                    FlushText();
                    _stack.Push(new Group { Chars = _g.Chars, Para = _g.Para, Dest = _g.Dest });
                    _pos++;
                    continue;
                }
                if (c == '}')
                {
                    FlushText();
                    EndGroup();
                    _pos++;
                    continue;
                }
                if (c == '\\')
                {
                    ReadControl();
                    continue;
                }
                if (c == '\n' || c == '\r') { _pos++; continue; }
                AddChar(c); _pos++;
            }
            FlushText();
            // A trailing paragraph without \par is kept only if it has content.
            if (_para.Inlines.Count > 0) CommitParagraph();
            FinishTable();
            if (_doc.Blocks.Count == 0) _doc.Blocks.Add(FlowFactory.CreateParagraph(_settings));
            // Drop a trailing empty paragraph left by a final \par.
            if (_doc.Blocks.LastBlock is Paragraph last && last.Inlines?.Count == 0 && _doc.Blocks.Count > 1)
                _doc.Blocks.Remove(last);
            // The default font is taken from entry \f0 regardless of \deff.
            _settings.DefaultFont = _fonts.TryGetValue(0, out var f0) ? f0 : _settings.DefaultFont;
            return new DocumentReadResult { Document = _doc, Settings = _settings };
        }

        /// <summary>
        /// If the closing group changed destination relative to its parent, its collected buffer is
        /// applied: picture, header, footer, field instruction or one info field. A '}' with
        /// nothing on the stack is ignored. Header and footer alignment comes from the last
        /// character read in them.
        /// </summary>
        private void EndGroup()
        {
            var leaving = _g.Dest;
            if (_stack.Count == 0) return;
            var left = _stack.Pop();
            if (leaving != left.Dest)
            {
                switch (leaving)
                {
                    case Dest.Pict: FinishPicture(left.Dest); break;
                    case Dest.Header: _settings.HeaderText = _hfText.ToString().Trim('\n'); _settings.HeaderAlign = _hfAlign; _hfText.Clear(); break;
                    case Dest.Footer: _settings.FooterText = _hfText.ToString().Trim('\n'); _settings.FooterAlign = _hfAlign; _hfText.Clear(); break;
                    case Dest.FieldInst: OnFieldInstruction(_fieldInst.ToString(), left.Dest); _fieldInst.Clear(); break;
                    case Dest.InfoTitle: _settings.Title = _infoText.ToString().Trim(); _infoText.Clear(); break;
                    case Dest.InfoAuthor: _settings.Author = _infoText.ToString().Trim(); _infoText.Clear(); break;
                    case Dest.InfoSubject: _settings.Subject = _infoText.ToString().Trim(); _infoText.Clear(); break;
                    case Dest.InfoKeywords: _settings.Keywords = _infoText.ToString().Trim(); _infoText.Clear(); break;
                }
            }
            // Close a hyperlink field scope that ended with this group.
            if (_pendingLink != null && leaving == Dest.Normal && _g.Dest == Dest.Normal && _linkDepth == _stack.Count + 1)
                EndLink();
            _g = left;
        }

        /// <summary>
        /// In a header or footer, the first word of the instruction becomes a placeholder such as
        /// {SEITE}. For the five known verbs the field's cached result is skipped, while unknown
        /// verbs add nothing and keep their result text. Elsewhere, only HYPERLINK is handled,
        /// taking the first quoted string; any other field leaves its result to be read as plain
        /// text.
        /// </summary>
        private void OnFieldInstruction(string inst, Dest outerDest)
        {
            inst = inst.Trim();
            if (outerDest == Dest.Header || outerDest == Dest.Footer)
            {
                var verb = inst.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToUpperInvariant();
                _hfText.Append(verb switch
                {
                    "PAGE" => "{SEITE}",
                    "NUMPAGES" or "SECTIONPAGES" => "{SEITEN}",
                    "DATE" => "{DATUM}",
                    "FILENAME" => "{DATEI}",
                    _ => "",
                });
                _skipFieldResult = verb is "PAGE" or "NUMPAGES" or "SECTIONPAGES" or "DATE" or "FILENAME";
                return;
            }
            if (inst.StartsWith("HYPERLINK", StringComparison.OrdinalIgnoreCase))
            {
                var m = Regex.Match(inst, "\"([^\"]+)\"");
                if (m.Success) _pendingLink = m.Groups[1].Value;
            }
        }

        /// <summary>
        /// Only an absolute URI starts a link. Otherwise the pending URL is dropped, and the result
        /// becomes plain text. The link gets a fixed colour and underline and records the current
        /// stack depth for EndGroup.
        /// </summary>
        private void BeginLinkIfPending()
        {
            if (_pendingLink == null || _link != null) return;
            if (Uri.TryCreate(_pendingLink, UriKind.Absolute, out var uri))
            {
                _link = new Hyperlink { NavigateUri = uri, Foreground = FlowFactory.Brush(0x0563C1), TextDecorations = TextDecorations.Underline };
                _para.Inlines.Add(_link);
                _linkDepth = _stack.Count;
            }
            else _pendingLink = null;
        }

        /// <summary>
        /// Flushing first puts the buffered link text into the link before it stops receiving
        /// inlines.
        /// </summary>
        private void EndLink()
        {
            FlushText();
            _link = null;
            _pendingLink = null;
            _linkDepth = -1;
        }

        /// <summary>
        /// Reads a control symbol (backslash plus one non-letter) or a control word of ASCII
        /// letters with an optional signed integer, consuming one delimiting space. E.g. "\fs24
        /// Hello" gives word fs, parameter 24 and text "Hello"; "\b0" gives b with 0. A '-' with no
        /// digits, or a number that overflows, gives no parameter.
        /// </summary>
        private void ReadControl()
        {
            _pos++; // skip backslash
            if (_pos >= _src.Length) return;
            char c = _src[_pos];
            if (!char.IsAsciiLetter(c))
            {
                _pos++;
                switch (c)
                {
                    case '\\': case '{': case '}': AddChar(c); break;
                    case '~': AddChar('\u00A0'); break;
                    case '-': AddChar('\u00AD'); break;
                    case '_': AddChar('\u2011'); break;
                    // \* sends only normal, header or footer content to Skip. Destination words
                    // that follow it, such as fldinst or shppict, then set their own destination.
                    case '*': _g.Dest = _g.Dest is Dest.Normal or Dest.Header or Dest.Footer ? Dest.Skip : _g.Dest; break; // \* destination marker
                    case '\'':
                        if (_pos + 2 <= _src.Length && int.TryParse(_src.AsSpan(_pos, 2),
                                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hb))
                        {
                            _pos += 2;
                            if (_g.Dest == Dest.Pict) break;    // hex picture data, not text
                            if (_skipChars > 0) { _skipChars--; break; }
                            var chars = new char[2];
                            if (_codepage.GetChars(new[] { (byte)hb }, 0, 1, chars, 0) > 0) AddChar(chars[0], fromFallback: true);
                        }
                        break;
                    // A backslash before a raw line break acts like \par.
                    case '\n': case '\r': Paragraph(); break;
                    case '|': break;
                }
                return;
            }
            int wordStart = _pos;
            while (_pos < _src.Length && char.IsAsciiLetter(_src[_pos])) _pos++;
            string word = _src[wordStart.._pos];
            int? param = null;
            if (_pos < _src.Length && (_src[_pos] == '-' || char.IsAsciiDigit(_src[_pos])))
            {
                int ps = _pos;
                _pos++;
                while (_pos < _src.Length && char.IsAsciiDigit(_src[_pos])) _pos++;
                if (int.TryParse(_src.AsSpan(ps, _pos - ps), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pv))
                    param = pv;
            }
            if (_pos < _src.Length && _src[_pos] == ' ') _pos++;
            Control(word, param);
        }

        /// <summary>
        /// p defaults to 0. `on` is true with no parameter or a non-zero one, so \b turns bold on
        /// and \b0 turns it off. The first switch handles destination words before the Skip check,
        /// so they work inside \* groups.
        /// </summary>
        private void Control(string word, int? param)
        {
            int p = param ?? 0;
            bool on = param != 0;
            switch (word)
            {
                case "fonttbl": _g.Dest = Dest.FontTable; return;
                // A new colour table replaces any earlier one.
                case "colortbl": _g.Dest = Dest.ColorTable; _colors.Clear(); _curColor = default; _colorSet = false; return;
                case "stylesheet" or "colorschememapping" or "latentstyles" or "datastore" or
                     "xmlnstbl" or "rsidtbl" or "generator" or "themedata" or "listtable" or "listoverridetable" or
                     "pnseclvl" or "shp" or "shpinst" or "pntext" or "pn" or "listtext" or "revtbl" or "annotation" or
                     "footnote" or "object" or "nonshppict" or "bkmkstart" or "bkmkend" or "headerl" or "headerf" or "footerl" or "footerf":
                    _g.Dest = Dest.Skip; return;
                case "info": _g.Dest = Dest.Info; return;
                case "title" when _g.Dest == Dest.Info: _g.Dest = Dest.InfoTitle; return;
                case "author" when _g.Dest == Dest.Info: _g.Dest = Dest.InfoAuthor; return;
                case "subject" when _g.Dest == Dest.Info: _g.Dest = Dest.InfoSubject; return;
                case "keywords" when _g.Dest == Dest.Info: _g.Dest = Dest.InfoKeywords; return;
                case "header" or "headerr": _g.Dest = Dest.Header; _hfText.Clear(); return;
                case "footer" or "footerr": _g.Dest = Dest.Footer; _hfText.Clear(); return;
                case "fldinst": _g.Dest = Dest.FieldInst; _fieldInst.Clear(); return;
                // `{\*\shppict{\pict …}}` is the picture itself; its `{\nonshppict …}` twin stays skipped.
                case "shppict" when _g.Dest == Dest.Skip: _g.Dest = _stack.Count > 0 ? _stack.Peek().Dest : Dest.Normal; return;
                // Undoes a \* skip, then either skips the result of a header/footer field
                // (clearing the flag once used) or, in normal text, starts a pending hyperlink.
                case "fldrslt":
                    if (_g.Dest == Dest.Skip) _g.Dest = _stack.Count > 0 ? _stack.Peek().Dest : Dest.Normal;
                    if (_skipFieldResult) { _g.Dest = Dest.Skip; _skipFieldResult = false; return; }
                    // A hyperlink field result becomes real hyperlink content.
                    if (_g.Dest == Dest.Normal) BeginLinkIfPending();
                    return;
                // Resets picture state, with a default scale of 100 percent.
                case "pict": _g.Dest = Dest.Pict; _pictHex.Clear(); _pictType = ""; _picWGoal = _picHGoal = 0; _picScaleX = _picScaleY = 100; return;
            }

            if (_g.Dest is Dest.Skip or Dest.Info) return;

            // picture properties
            if (_g.Dest == Dest.Pict)
            {
                switch (word)
                {
                    case "pngblip": _pictType = "image/png"; break;
                    case "jpegblip": _pictType = "image/jpeg"; break;
                    case "picwgoal": _picWGoal = p; break;
                    case "pichgoal": _picHGoal = p; break;
                    case "picscalex": _picScaleX = p; break;
                    case "picscaley": _picScaleY = p; break;
                    // Skips the given number of raw binary bytes, counted after the delimiter
                    // space already consumed.
                    case "bin": _pos += Math.Max(0, p); break;
                }
                return;
            }

            // font and colour tables; `\u` in a font name goes on to the switch below, which adds
            // its character to the name.
            if (_g.Dest == Dest.FontTable && word != "u")
            {
                // In the font table only the \f number matters; words such as \fnil or \fcharset
                // are ignored.
                if (word == "f") _curFont = p;
                return;
            }
            if (_g.Dest == Dest.ColorTable)
            {
                switch (word)
                {
                    // Components are cast to byte, so values above 255 wrap.
                    case "red": _curColor.R = (byte)p; _colorSet = true; break;
                    case "green": _curColor.G = (byte)p; _colorSet = true; break;
                    case "blue": _curColor.B = (byte)p; _colorSet = true; break;
                }
                return;
            }

            switch (word)
            {
                // metadata
                case "ansicpg":
                    // An unknown or unsupported code page falls back to Latin1.
                    try { _codepage = Encoding.GetEncoding(p).GetDecoder(); } catch { _codepage = Encoding.Latin1.GetDecoder(); }
                    break;
                case "uc": _g.Chars.Uc = Math.Max(0, p); break;
                case "u": AddChar((char)(p < 0 ? p + 65536 : p), true); _skipChars = _g.Chars.Uc; break;
                case "paperw": _settings.PageWidth = Units.TwipsToDip(p); break;
                case "paperh": _settings.PageHeight = Units.TwipsToDip(p); break;
                case "margl": _settings.MarginLeft = Units.TwipsToDip(p); break;
                case "margr": _settings.MarginRight = Units.TwipsToDip(p); break;
                case "margt": _settings.MarginTop = Units.TwipsToDip(p); break;
                case "margb": _settings.MarginBottom = Units.TwipsToDip(p); break;

                // character formatting
                case "plain": FlushText(); _g.Chars = new CharState { SizeHp = 24, Uc = _g.Chars.Uc }; break;
                case "f": FlushText(); _g.Chars.Font = p; break;
                case "fs": FlushText(); _g.Chars.SizeHp = p > 0 ? p : 24; break;
                case "b": FlushText(); _g.Chars.Bold = on; break;
                case "i": FlushText(); _g.Chars.Italic = on; break;
                // All underline styles map to a single underline.
                case "ul" or "uldash" or "uld" or "ulw" or "uldb" or "ulth": FlushText(); _g.Chars.Underline = on; break;
                case "ulnone": FlushText(); _g.Chars.Underline = false; break;
                case "strike" or "striked": FlushText(); _g.Chars.Strike = on; break;
                // Super and subscript exclude each other.
                case "super": FlushText(); _g.Chars.Super = true; _g.Chars.Sub = false; break;
                case "sub": FlushText(); _g.Chars.Sub = true; _g.Chars.Super = false; break;
                case "nosupersub": FlushText(); _g.Chars.Super = _g.Chars.Sub = false; break;
                case "v": FlushText(); _g.Chars.Hidden = on; break;
                case "cf": FlushText(); _g.Chars.Color = p; break;
                // All three keywords set the same colour-table index used as the run background.
                case "highlight" or "cb" or "chcbpat": FlushText(); _g.Chars.Highlight = p; break;

                // paragraph formatting
                case "pard": FlushText(); _g.Para = new ParaState { Align = TextAlignment.Left }; break;
                case "ql": _g.Para.Align = TextAlignment.Left; break;
                case "qc": _g.Para.Align = TextAlignment.Center; break;
                case "qr": _g.Para.Align = TextAlignment.Right; break;
                case "qj" or "qd": _g.Para.Align = TextAlignment.Justify; break;
                case "li": _g.Para.Li = p; break;
                case "ri": _g.Para.Ri = p; break;
                case "fi": _g.Para.Fi = p; break;
                case "sb": _g.Para.Sb = p; break;
                case "sa": _g.Para.Sa = p; break;
                case "sl": _g.Para.Sl = p; break;
                case "slmult": _g.Para.SlMult = on; break;
                case "keepn": _g.Para.KeepNext = true; break;
                // Accepted and ignored.
                case "keep":
                case "widctlpar":
                case "noline": break;
                case "pagebb": _g.Para.PageBefore = true; break;
                case "cbpat": _g.Para.Shading = p; break;
                case "intbl": _g.Para.InTable = true; break;

                // text
                case "par" or "sect":
                    Paragraph();
                    break;
                case "line": FlushText(); AddInline(new LineBreak()); break;
                case "tab": AddChar('\t'); break;
                // A page break ends the paragraph (unless `\par` just ended it) and any open
                // table before the break block is added.
                case "page":
                    FlushText();
                    // After a \par the paragraph is empty and no extra one is made; outside normal
                    // text, Paragraph handles the header/footer newline.
                    if (_para.Inlines.Count > 0 || _g.Dest != Dest.Normal) Paragraph();
                    if (_g.Dest == Dest.Normal)
                    {
                        FinishTable();
                        _doc.Blocks.Add(FlowFactory.CreatePageBreak());
                    }
                    break;
                case "emdash": AddChar('\u2014'); break;
                case "endash": AddChar('\u2013'); break;
                case "bullet": AddChar('\u2022'); break;
                case "lquote": AddChar('\u2018'); break;
                case "rquote": AddChar('\u2019'); break;
                case "ldblquote": AddChar('\u201C'); break;
                case "rdblquote": AddChar('\u201D'); break;

                // tables
                case "trowd":
                    _rowCellX.Clear(); _cellShading.Clear(); _cellBorder.Clear();
                    _pendingBorder = false; _pendingShading = 0;
                    break;
                // Each \cellx closes one cell definition, taking the border and shading collected
                // since the previous one.
                case "cellx": _rowCellX.Add(p); _cellShading.Add(_pendingShading); _cellBorder.Add(_pendingBorder); _pendingBorder = false; _pendingShading = 0; break;
                // A border on any side marks the whole cell as bordered.
                case "clbrdrt" or "clbrdrb" or "clbrdrl" or "clbrdrr": _pendingBorder = true; break;
                case "clcbpat": _pendingShading = p; break;
                case "cell": EndCell(); break;
                case "row": EndRow(); break;
            }
        }

        private void AddChar(char c, bool fromFallback = false)
        {
            if (!fromFallback && _skipChars > 0 && _g.Dest != Dest.Pict) { _skipChars--; return; }
            switch (_g.Dest)
            {
                case Dest.Skip or Dest.Info: return;
                case Dest.FontTable:
                    if (c == ';') { _fonts[_curFont] = _fontName.ToString().Trim(); _fontName.Clear(); }
                    else _fontName.Append(c);
                    break;
                case Dest.ColorTable:
                    if (c == ';') { _colors.Add(_colorSet ? Color.FromRgb(_curColor.R, _curColor.G, _curColor.B) : null); _curColor = default; _colorSet = false; }
                    break;
                case Dest.Pict:
                    if (Uri.IsHexDigit(c)) _pictHex.Append(c);
                    break;
                case Dest.Header or Dest.Footer:
                    // Header alignment is taken from the paragraph alignment at each char, so the
                    // last char decides.
                    _hfAlign = _g.Para.Align switch { TextAlignment.Right => HeaderFooterAlign.Right, TextAlignment.Center => HeaderFooterAlign.Center, _ => HeaderFooterAlign.Left };
                    _hfText.Append(c);
                    break;
                case Dest.FieldInst: _fieldInst.Append(c); break;
                case Dest.InfoTitle or Dest.InfoAuthor or Dest.InfoSubject or Dest.InfoKeywords:
                    _infoText.Append(c);
                    break;
                default:
                    if (_g.Chars.Hidden) break;
                    _text.Append(c);
                    _textState = _g.Chars;
                    break;
            }
        }

        /// <summary>
        /// Turns the buffer into one Run. Every formatting control flushes first, so all buffered
        /// chars share _textState.
        /// </summary>
        private void FlushText()
        {
            if (_text.Length == 0) return;
            var run = new Run(_text.ToString());
            _text.Clear();
            ApplyChars(run, _textState);
            AddInline(run);
        }

        /// <summary>
        /// Runs in a header or footer are discarded, because their text already went into _hfText;
        /// only line breaks add '\n'. Other non-normal destinations drop inlines, and an open link
        /// takes them instead of the paragraph.
        /// </summary>
        private void AddInline(Inline inline)
        {
            if (_g.Dest is Dest.Header or Dest.Footer)
            {
                if (inline is LineBreak) _hfText.Append('\n');
                return;
            }
            if (_g.Dest != Dest.Normal) return;
            if (_link != null) { _link.Inlines.Add(inline); return; }
            _para.Inlines.Add(inline);
        }

        /// <summary>
        /// Fonts get "Calibri, Arial" as fallbacks. Super and subscript shrink to 75 percent, which
        /// CharProps reverses. Colour index 0, an out-of-range index or a null entry sets no brush,
        /// so the run inherits.
        /// </summary>
        private void ApplyChars(Run run, CharState s)
        {
            if (_fonts.TryGetValue(s.Font, out var name) && name.Length > 0)
                run.FontFamily = new FontFamily(name + ", Calibri, Arial");
            double size = Units.HalfPointsToDip(s.SizeHp);
            if (s.Super || s.Sub)
            {
                run.BaselineAlignment = s.Super ? BaselineAlignment.Superscript : BaselineAlignment.Subscript;
                size *= 0.75;
            }
            run.FontSize = size;
            if (s.Bold) run.FontWeight = FontWeights.Bold;
            if (s.Italic) run.FontStyle = FontStyles.Italic;
            var decos = new TextDecorationCollection();
            if (s.Underline) decos.Add(new TextDecoration { Location = TextDecorationLocation.Underline });
            if (s.Strike) decos.Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough });
            if (decos.Count > 0) run.TextDecorations = decos;
            if (s.Color > 0 && s.Color < _colors.Count && _colors[s.Color] is Color fc)
                run.Foreground = new SolidColorBrush(fc);
            if (s.Highlight > 0 && s.Highlight < _colors.Count && _colors[s.Highlight] is Color bc)
                run.Background = new SolidColorBrush(bc);
        }

        /// <summary>
        /// Ends a paragraph: in a header or footer as '\n', in normal text as a committed block. An
        /// open hyperlink ends with the paragraph, so links never span paragraphs.
        /// </summary>
        private void Paragraph()
        {
            FlushText();
            if (_g.Dest is Dest.Header or Dest.Footer) { _hfText.Append('\n'); return; }
            if (_g.Dest != Dest.Normal) return;
            if (_link != null) EndLink();
            CommitParagraph();
        }

        /// <summary>
        /// Converts twips to DIPs and clamps negative margins to 0. Multiple line spacing uses the
        /// current font size × 1.17 × Sl / 240; e.g. a 16 DIP font with \sl360\slmult1 gives 28.08.
        /// Exact spacing uses |Sl|, and both are clamped to 1–500.
        /// </summary>
        private void ApplyPara(Paragraph para, ParaState s)
        {
            double T(int tw) => Units.TwipsToDip(tw);
            para.TextAlignment = s.Align;
            para.Margin = new Thickness(Math.Max(0, T(s.Li)), Math.Max(0, T(s.Sb)), Math.Max(0, T(s.Ri)), Math.Max(0, T(s.Sa)));
            if (s.Fi != 0) para.TextIndent = T(s.Fi);
            if (s.Sl != 0)
            {
                if (s.SlMult)
                    para.LineHeight = Math.Clamp(Units.HalfPointsToDip(_g.Chars.SizeHp) * 1.17 * s.Sl / 240.0, 1, 500);
                else
                    para.LineHeight = Math.Clamp(T(Math.Abs(s.Sl)), 1, 500);
            }
            para.KeepWithNext = s.KeepNext;
            para.BreakPageBefore = s.PageBefore;
            if (s.Shading > 0 && s.Shading < _colors.Count && _colors[s.Shading] is Color shade)
                para.Background = new SolidColorBrush(shade);
            // Paragraph-level run defaults for empty paragraphs that get no runs.
            if (_fonts.TryGetValue(_g.Chars.Font, out var name) && name.Length > 0)
                para.FontFamily = new FontFamily(name + ", Calibri, Arial");
            para.FontSize = Units.HalfPointsToDip(_g.Chars.SizeHp);
        }

        /// <summary>
        /// Paragraphs marked \intbl go to the current cell, creating the table, row and cell as
        /// needed. Any other paragraph first closes an open table, so the table lands before it.
        /// </summary>
        private void CommitParagraph()
        {
            ApplyPara(_para, _g.Para);
            if (_g.Para.InTable) { EnsureCell(); _cell!.Blocks.Add(_para); }
            else { FinishTable(); _doc.Blocks.Add(_para); }
            NewParagraph();
        }

        private void NewParagraph() => _para = new Paragraph();

        /// <summary>
        /// Creates table, row and cell lazily; the table uses a single row group.
        /// </summary>
        private void EnsureCell()
        {
            if (_table == null)
            {
                _table = new Table { CellSpacing = 0 };
                _table.RowGroups.Add(new TableRowGroup());
            }
            if (_row == null)
            {
                _row = new TableRow();
                _table.RowGroups[0].Rows.Add(_row);
            }
            _cell ??= new TableCell { Padding = new Thickness(7, 2, 7, 2) };
        }

        /// <summary>
        /// The pending paragraph is added if it has content or the cell has no blocks yet, with its
        /// bottom margin set to 0. The number of cells already in the row is this cell's index into
        /// the \cellx border and shading lists.
        /// </summary>
        private void EndCell()
        {
            FlushText();
            if (_link != null) EndLink();
            EnsureCell();
            if (_para.Inlines.Count > 0 || _cell!.Blocks.Count == 0)
            {
                ApplyPara(_para, _g.Para);
                _para.Margin = new Thickness(_para.Margin.Left, _para.Margin.Top, _para.Margin.Right, 0);
                _cell!.Blocks.Add(_para);
                NewParagraph();
            }
            int i = _row!.Cells.Count;
            if (i < _cellBorder.Count && _cellBorder[i]) { _cell!.BorderBrush = Brushes.Black; _cell.BorderThickness = new Thickness(0.5); }
            if (i < _cellShading.Count && _cellShading[i] > 0 && _cellShading[i] < _colors.Count && _colors[_cellShading[i]] is Color sc)
                _cell!.Background = new SolidColorBrush(sc);
            _row.Cells.Add(_cell);
            _cell = null;
        }

        /// <summary>
        /// Only the first row with \cellx values defines the columns: widths are the differences
        /// between successive right edges, at least 10 DIP. E.g. \cellx2000\cellx5000 gives 2000
        /// and 3000 twips.
        /// </summary>
        private void EndRow()
        {
            if (_table == null || _row == null) return;
            if (_table.Columns.Count == 0 && _rowCellX.Count > 0)
            {
                // Column widths from the first row's cellx positions.
                int prev = 0;
                foreach (int x in _rowCellX)
                {
                    _table.Columns.Add(new TableColumn { Width = new GridLength(Math.Max(10, Units.TwipsToDip(x - prev))) });
                    prev = x;
                }
            }
            _row = null;
        }

        /// <summary>
        /// Closes a row that still has cells, adds the table only if it has rows, and clears all
        /// table state.
        /// </summary>
        private void FinishTable()
        {
            if (_table == null) return;
            if (_row != null && _row.Cells.Count > 0) EndRow();
            if (_table.RowGroups[0].Rows.Count > 0) _doc.Blocks.Add(_table);
            _table = null; _row = null; _cell = null;
        }

        /// <summary>
        /// Needs a known blip type and at least 16 hex digits. An odd trailing digit is dropped,
        /// and invalid hex drops the picture. The size is goal × scale percent, e.g. picwgoal 1440
        /// at picscalex 50 gives half of TwipsToDip(1440); 0 is passed when no goal was given.
        /// </summary>
        private void FinishPicture(Dest outerDest)
        {
            if (_pictType.Length == 0 || _pictHex.Length < 16) return;
            byte[] bytes;
            try
            {
                var hex = _pictHex.Length % 2 == 0 ? _pictHex.ToString() : _pictHex.ToString(0, _pictHex.Length - 1);
                bytes = Convert.FromHexString(hex);
            }
            catch { return; }
            double w = _picWGoal > 0 ? Units.TwipsToDip(_picWGoal) * _picScaleX / 100.0 : 0;
            double h = _picHGoal > 0 ? Units.TwipsToDip(_picHGoal) * _picScaleY / 100.0 : 0;
            var container = FlowFactory.CreateImage(bytes, _pictType, w, h);
            // Pictures are placed only when their parent destination is normal text, and then
            // directly into the paragraph rather than into an open link.
            if (outerDest == Dest.Normal)
                _para.Inlines.Add(container);
        }
    }
}

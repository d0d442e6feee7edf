/*
 * Converts a WPF FlowDocument and its DocumentSettings into the bytes of a Word .docx package
 * built in memory. Write creates the package and hands the main part to a WriteContext, which
 * first adds the style and settings parts and then walks the block tree recursively, turning
 * paragraphs, lists, tables, page breaks and images into Open XML elements appended to the body.
 * While it walks, each top-level list records a ListDef with marker styles per level; the
 * numbering part is written only after the walk, because those definitions are complete only then.
 * Section properties (page size, margins, header and footer parts) are appended last, and package
 * properties are set before the package is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RalsaTia.Core.Model;
using Drawing = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using Wlist = System.Windows.Documents.List;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Wd = System.Windows.Documents;
using Image = System.Windows.Controls.Image;

namespace RalsaTia.Core.Docx;

public static class DocxWriter
{
    /// <summary>
    /// Returns the finished package; the order of steps matters because WriteNumbering reads the
    /// list definitions collected by WriteBlocks, and the section element must be the last child of
    /// the body.
    /// </summary>
    public static byte[] Write(FlowDocument doc, DocumentSettings settings)
    {
        // The stream outlives the package: it is read by ToArray only after the inner using block
        // has disposed the WordprocessingDocument and thus saved all parts into it.
        using var ms = new MemoryStream();

        using (var word = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            var main = word.AddMainDocumentPart();
            var body = new Body();
            main.Document = new W.Document(body);

            var ctx = new WriteContext(main, settings, doc);
            ctx.WriteStyles();
            ctx.WriteSettings();
            // A null list and level -1 mean the top-level blocks are not inside any list.
            ctx.WriteBlocks(doc.Blocks, body, null, -1);

            // Guarantees the body holds at least one paragraph and that the section properties
            // follow a paragraph, not a table.
            if (!body.Elements<W.Paragraph>().Any() || body.LastChild is W.Table)
                body.Append(new W.Paragraph());
            body.Append(ctx.CreateSection());

            // Must run after WriteBlocks, since _lists is filled only while lists are being
            // written.
            ctx.WriteNumbering();

            var props = word.PackageProperties;
            props.Title = settings.Title;
            // An empty author falls back to the current user name.
            props.Creator = settings.Author.Length > 0 ? settings.Author : Environment.UserName;
            props.Subject = settings.Subject;
            props.Keywords = settings.Keywords;
            // Sets the creation time only when none is present yet, which for a freshly created
            // package means now.
            props.Created ??= DateTime.UtcNow;
            props.Modified = DateTime.UtcNow;
            props.LastModifiedBy = Environment.UserName;
        }

        return ms.ToArray();
    }

    // ---- Numbering descriptors (built while walking, written to the part at the end) ----

    private sealed class ListDef
    {
        /// <summary>
        /// Used both as the numbering instance id referenced by paragraphs and as the id of its
        /// abstract definition.
        /// </summary>
        public int NumId;
        /// <summary>
        /// One marker per numbering level (0 to 8); levels that no list ever touches keep Disc.
        /// </summary>
        public readonly TextMarkerStyle[] Markers = Enumerable.Repeat(TextMarkerStyle.Disc, 9).ToArray();
        /// <summary>
        /// Applies only to level 0; deeper levels always start at 1 in WriteNumbering.
        /// </summary>
        public int Start = 1;
    }

    /// <summary>
    /// Carries per-document state through the recursive walk: the main part to which parts and
    /// relationships are added, the settings, the list definitions gathered so far and the running
    /// drawing id.
    /// </summary>
    private sealed class WriteContext
    {
        private readonly MainDocumentPart _main;
        private readonly DocumentSettings _settings;
        private readonly FlowDocument _doc;
        private readonly string _defaultFont;
        private readonly double _defaultSize; // dip
        /// <summary>
        /// Kept in creation order, so a new list's NumId is its position plus one (first list 1,
        /// second 2).
        /// </summary>
        private readonly List<ListDef> _lists = new();
        /// <summary>
        /// Incremented once per written image so each drawing gets its own id and name, starting at
        /// 1.
        /// </summary>
        private uint _drawingId = 1;

        public WriteContext(MainDocumentPart main, DocumentSettings settings, FlowDocument doc)
        {
            _main = main;
            _settings = settings;
            _doc = doc;
            _defaultFont = settings.DefaultFont;
            _defaultSize = settings.DefaultFontSize;
        }

        // ---------------- Numeric helpers ----------------

        private static double Finite(double x) => (double.IsNaN(x) || double.IsInfinity(x)) ? 0 : x;
        /// <summary>
        /// NaN and infinite values become 0 and the value is clamped to ±31680 dip before
        /// conversion, so the resulting twip string stays bounded; invariant culture keeps digits
        /// free of locale separators.
        /// </summary>
        private static string Tw(double dip) => Units.DipToTwips(Math.Clamp(Finite(dip), -31680, 31680)).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Drops alpha; for example R=255, G=128, B=0 gives "FF8000".
        /// </summary>
        private static string Hex(System.Windows.Media.Color c) => $"{c.R:X2}{c.G:X2}{c.B:X2}";

        // ---------------- Styles & settings ----------------

        public void WriteStyles()
        {
            // Document defaults put the default font in all four font slots and the default size
            // in half-points; line spacing 259 with rule Auto is measured in 240ths of a line, and
            // After is in twips.
            var part = _main.AddNewPart<StyleDefinitionsPart>();
            var styles = new W.Styles();

            styles.Append(new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = _defaultFont, HighAnsi = _defaultFont, ComplexScript = _defaultFont, EastAsia = _defaultFont },
                    new FontSize { Val = Units.DipToHalfPoints(_defaultSize).ToString() },
                    new FontSizeComplexScript { Val = Units.DipToHalfPoints(_defaultSize).ToString() },
                    new Languages { Val = "de-DE" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "160", Line = "259", LineRule = LineSpacingRuleValues.Auto }))));

            styles.Append(new W.Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
            { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });

            styles.Append(new W.Style(new StyleName { Val = "Default Paragraph Font" },
                new UIPriority { Val = 1 }, new SemiHidden(), new UnhideWhenUsed())
            { Type = StyleValues.Character, StyleId = "DefaultParagraphFont", Default = true });

            // Each FlowFactory style other than Normal becomes a paragraph style based on Normal,
            // with its own run and paragraph properties.
            foreach (var s in FlowFactory.Styles.Where(s => s.Id != "Normal"))
            {
                var rpr = new StyleRunProperties();
                if (s.Font != null)
                    rpr.Append(new RunFonts { Ascii = s.Font, HighAnsi = s.Font, ComplexScript = s.Font });
                if (s.Bold)
                    rpr.Append(new W.Bold());
                if (s.Italic)
                    rpr.Append(new W.Italic());
                // The stored colour is formatted as six hex digits, so it is treated as a packed
                // RGB value; RunProps compares run colours against this same value.
                rpr.Append(new W.Color { Val = s.Color.ToString("X6") });
                // Points times two gives half-points, truncated; 13.5 pt becomes "27", 10.25 pt
                // becomes "20".
                rpr.Append(new FontSize { Val = ((int)(s.SizePt * 2)).ToString() });

                var ppr = new W.StyleParagraphProperties();
                // A non-negative outline level marks a heading-like style, which keeps with the
                // next paragraph and keeps its lines together.
                if (s.OutlineLevel >= 0)
                    ppr.Append(new KeepNext(), new KeepLines());
                // Points times 20 gives twips; 12 pt before becomes "240".
                ppr.Append(new SpacingBetweenLines { Before = ((int)(s.BeforePt * 20)).ToString(), After = ((int)(s.AfterPt * 20)).ToString() });
                // The one indent value is applied to both the left and right side.
                if (s.IndentLeftDip > 0)
                    ppr.Append(new Indentation { Left = Tw(s.IndentLeftDip), Right = Tw(s.IndentLeftDip) });
                if (s.OutlineLevel >= 0)
                    ppr.Append(new OutlineLevel { Val = s.OutlineLevel });

                // Outline styles get UI priority 9, all others 10.
                styles.Append(new W.Style(new StyleName { Val = s.WordName }, new BasedOn { Val = "Normal" }, new NextParagraphStyle { Val = "Normal" },
                    new UIPriority { Val = s.OutlineLevel < 0 ? 10 : 9 }, new PrimaryStyle(), ppr, rpr)
                { Type = StyleValues.Paragraph, StyleId = s.Id });
            }

            // Numbered paragraphs reference this style from WriteParagraph; its 720-twip indent is
            // replaced by the level indentation defined in WriteNumbering.
            styles.Append(new W.Style(new StyleName { Val = "List Paragraph" }, new BasedOn { Val = "Normal" }, new UIPriority { Val = 34 },
                new W.StyleParagraphProperties(new Indentation { Left = "720" }, new ContextualSpacing()))
            { Type = StyleValues.Paragraph, StyleId = "ListParagraph" });

            // Referenced as the run style of text inside absolute hyperlinks; because it supplies
            // colour and underline, RunProps suppresses both for such runs.
            styles.Append(new W.Style(new StyleName { Val = "Hyperlink" }, new BasedOn { Val = "DefaultParagraphFont" }, new UIPriority { Val = 99 }, new UnhideWhenUsed(),
                new W.StyleRunProperties(new W.Color { Val = "0563C1" }, new W.Underline { Val = UnderlineValues.Single }))
            { Type = StyleValues.Character, StyleId = "Hyperlink" });

            // Default table style with zero top and bottom cell margins and 108-twip left and
            // right margins; WriteTable uses it for tables without any cell borders.
            styles.Append(new W.Style(new StyleName { Val = "Normal Table" }, new UIPriority { Val = 99 }, new SemiHidden(), new UnhideWhenUsed(),
                new W.StyleTableProperties(
                    new TableIndentation { Width = 0, Type = TableWidthUnitValues.Dxa },
                    new TableCellMarginDefault(new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa }, new TableCellLeftMargin { Width = 108, Type = TableWidthValues.Dxa },
                        new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa }, new TableCellRightMargin { Width = 108, Type = TableWidthValues.Dxa })))
            { Type = StyleValues.Table, StyleId = "TableNormal", Default = true });

            // Border sizes are in eighths of a point, so 4 means half a point; WriteTable switches
            // to this style as soon as any cell has a border.
            styles.Append(new W.Style(new StyleName { Val = "Table Grid" }, new BasedOn { Val = "TableNormal" }, new UIPriority { Val = 39 },
                new W.StyleParagraphProperties(new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }),
                new W.StyleTableProperties(new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4, Space = 0, Color = "auto" },
                    new LeftBorder { Val = BorderValues.Single, Size = 4, Space = 0, Color = "auto" },
                    new BottomBorder { Val = BorderValues.Single, Size = 4, Space = 0, Color = "auto" },
                    new RightBorder { Val = BorderValues.Single, Size = 4, Space = 0, Color = "auto" },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Space = 0, Color = "auto" },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Space = 0, Color = "auto" })))
            { Type = StyleValues.Table, StyleId = "TableGrid" });

            part.Styles = styles;
        }

        public void WriteSettings()
        {
            var part = _main.AddNewPart<DocumentSettingsPart>();
            // Default tab stop of 708 twips and compatibility mode 15.
            part.Settings = new W.Settings(
                new DefaultTabStop { Val = 708 },
                new CharacterSpacingControl { Val = CharacterSpacingValues.DoNotCompress },
                new Compatibility(new CompatibilitySetting { Name = CompatSettingNameValues.CompatibilityMode, Uri = "http://schemas.microsoft.com/office/word", Val = "15" }));
        }

        // ---------------- Blocks ----------------

        public void WriteBlocks(IEnumerable<Block> blocks, OpenXmlCompositeElement target, ListDef? list, int level)
        {
            // Iterates over a snapshot of the collection rather than the live block collection.
            foreach (var b in blocks.ToList())
            {
                // Block types without a case, such as a BlockUIContainer holding something other
                // than an image, are skipped without output.
                switch (b)
                {
                    case Wd.Paragraph p:
                        target.Append(WriteParagraph(p, list, level));
                        break;
                    case Wlist l:
                        WriteList(l, target, list, level);
                        break;
                    case Wd.Table t:
                        target.Append(WriteTable(t));
                        break;
                    // Sections have no counterpart here, so their blocks are flattened into the
                    // same target with the current list context passed on.
                    case Section s:
                        WriteBlocks(s.Blocks, target, list, level);
                        break;
                    // Tested before the image case so that a page-break container is never treated
                    // as an image.
                    case BlockUIContainer c when FlowFactory.IsPageBreak(c):
                        target.Append(new W.Paragraph(new W.Run(new Break { Type = BreakValues.Page })));
                        break;
                    case BlockUIContainer { Child: Image img }:
                        // Images at block level become a centred paragraph; if the image yields no
                        // data, an empty run keeps the paragraph valid.
                        target.Append(new W.Paragraph(new ParagraphProperties(new Justification { Val = JustificationValues.Center }), ImageRun(img) ?? new W.Run()));
                        break;
                }
            }
        }

        /// <summary>
        /// Top-level lists (parent null) create a new ListDef at depth 0; nested lists reuse the
        /// parent's definition one level deeper, so all nesting levels of one list tree share a
        /// single numbering instance.
        /// </summary>
        private void WriteList(Wlist l, OpenXmlCompositeElement target, ListDef? parent, int level)
        {
            ListDef def;
            int depth;
            if (parent == null)
            {
                // A start index below 1 is raised to 1.
                def = new ListDef { NumId = _lists.Count + 1, Start = Math.Max(1, l.StartIndex) };
                _lists.Add(def);
                depth = 0;
            }
            else
            {
                def = parent;
                depth = level + 1;
            }
            // Only depths 0 to 8 are recorded; when several nested lists reach the same depth of
            // one tree, the last one written decides that level's marker.
            if (depth < 9)
                def.Markers[depth] = l.MarkerStyle;

            foreach (var item in l.ListItems)
            {
                var first = true;
                foreach (var b in item.Blocks.ToList())
                {
                    if (b is Wd.Paragraph p)
                    {
                        // Only the first paragraph of an item gets numbering at its depth, capped
                        // at 8; later paragraphs of the same item are written unnumbered with a
                        // continuation level, which WriteParagraph turns into extra left indent.
                        target.Append(WriteParagraph(p, first ? def : null, first ? Math.Min(8, depth) : -1, first ? -1 : Math.Min(8, depth)));
                        first = false;
                    }
                    else if (b is Wlist sub)
                        WriteList(sub, target, def, depth);
                    else
                        WriteBlocks(new[] { b }, target, null, -1);
                }
            }
        }

        /// <summary>
        /// A list with level ≥ 0 makes a numbered paragraph; otherwise a continuationLevel ≥ 0 adds
        /// indent for paragraphs that continue a list item.
        /// </summary>
        private W.Paragraph WriteParagraph(Wd.Paragraph p, ListDef? list, int level, int continuationLevel = -1)
        {
            var para = new W.Paragraph();
            var ppr = new ParagraphProperties();

            // The paragraph style is looked up from the Tag string; numbered paragraphs use
            // ListParagraph instead, and Normal is never written explicitly because it is the
            // default.
            var style = FlowFactory.FindStyle(p.Tag as string);
            if (list != null && level >= 0)
                ppr.Append(new ParagraphStyleId { Val = "ListParagraph" });
            else if (style is { Id: not "Normal" })
                ppr.Append(new ParagraphStyleId { Val = style.Id });

            if (p.KeepWithNext) ppr.Append(new KeepNext());
            if (p.BreakPageBefore) ppr.Append(new PageBreakBefore());

            // Links the paragraph to level "level" of the list's numbering instance.
            if (list != null && level >= 0)
                ppr.Append(new NumberingProperties(
                    new NumberingLevelReference { Val = level },
                    new NumberingId { Val = list.NumId }));

            // Paragraph borders (only reconstructible as single-colored rectangles)
            if (p.BorderThickness != default && p.BorderBrush is SolidColorBrush bscb)
            {
                string color = Hex(bscb.Color);
                // Returns null for a non-positive side so that side is omitted; width is the
                // thickness in points times 8 (eighths of a point), rounded, at least 2.
                BorderType B(double t, BorderType b)
                {
                    if (t <= 0) return null!;
                    b.Val = BorderValues.Single;
                    b.Size = (uint)Math.Max(2, Math.Round(Units.DipToPoints(t) * 8));
                    b.Space = 1;
                    b.Color = color;
                    return b;
                }
                var pb = new ParagraphBorders();
                if (B(p.BorderThickness.Top, new TopBorder()) is { } bt) pb.Append(bt);
                if (B(p.BorderThickness.Left, new LeftBorder()) is { } bl) pb.Append(bl);
                if (B(p.BorderThickness.Bottom, new BottomBorder()) is { } bb) pb.Append(bb);
                if (B(p.BorderThickness.Right, new RightBorder()) is { } br) pb.Append(br);
                // The borders element is added only when at least one side has a positive
                // thickness.
                if (pb.HasChildren) ppr.Append(pb);
            }
            // Fully transparent backgrounds produce no shading.
            if (p.Background is SolidColorBrush bgcb && bgcb.Color.A > 0)
                ppr.Append(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = Hex(bgcb.Color) });

            var sp = new SpacingBetweenLines();
            // Negative or non-finite top margins become 0.
            sp.Before = Tw(Math.Max(0.0, Finite(p.Margin.Top)));
            // A NaN bottom margin falls back to 8 points; negative values are clamped to 0.
            sp.After = Tw(double.IsNaN(p.Margin.Bottom) ? Units.PointsToDip(8) : Math.Max(0.0, p.Margin.Bottom));
            if (!double.IsNaN(p.LineHeight) && p.LineHeight > 0 && !double.IsNaN(p.FontSize))
            {
                // The ratio compares line height with font size times 1.17; for FontSize 16 and
                // LineHeight 28, 28 / 18.72 ≈ 1.496 and 240 × 1.496 rounds to "359" with rule
                // Auto.
                var rel = p.LineHeight / (p.FontSize * 1.17);
                if (rel > 0.75 && rel < 4)
                {
                    sp.Line = ((int)Math.Round(240 * rel)).ToString();
                    sp.LineRule = LineSpacingRuleValues.Auto;
                }
                else
                {
                    // Ratios at or beyond 0.75 or 4 are written instead as an exact height in
                    // twips.
                    sp.Line = Tw(p.LineHeight);
                    sp.LineRule = LineSpacingRuleValues.Exact;
                }
            }
            ppr.Append(sp);

            var leftIndent = Finite(p.Margin.Left); var rightIndent = Finite(p.Margin.Right); var firstLine = Finite(p.TextIndent);
            // Continuation paragraphs get 36 dip per level plus one: level 0 adds 36, level 2 adds
            // 108.
            if (list == null && continuationLevel >= 0)
                leftIndent += 36 * (continuationLevel + 1);
            // Numbered paragraphs get no explicit indentation so the level indentation from the
            // numbering part applies.
            if (list == null || level < 0)
            {
                var ind = new Indentation();
                // Values of half a dip or less are omitted; a first-line indent below -0.5 becomes
                // a hanging indent of its absolute value.
                if (leftIndent > 0.5) ind.Left = Tw(leftIndent);
                if (rightIndent > 0.5) ind.Right = Tw(rightIndent);
                if (firstLine > 0.5) ind.FirstLine = Tw(firstLine);
                else if (firstLine < -0.5) ind.Hanging = Tw(-firstLine);
                if (ind.HasAttributes) ppr.Append(ind);
            }

            // Left and any other alignment write no justification, leaving the default.
            var jc = p.TextAlignment switch
            {
                System.Windows.TextAlignment.Right => JustificationValues.Right,
                System.Windows.TextAlignment.Center => JustificationValues.Center,
                System.Windows.TextAlignment.Justify => JustificationValues.Both,
                _ => (JustificationValues?)null
            };
            if (jc != null) ppr.Append(new Justification { Val = jc.Value });

            // isMark limits the comparison to the element's own properties; the children are
            // cloned because an Open XML element can belong to only one parent.
            var mark = RunProps(p, style, isMark: true);
            if (mark != null) ppr.Append(new ParagraphMarkRunProperties(mark.ChildElements.Select(c => c.CloneNode(true)).ToArray()));

            para.Append(ppr);
            WriteInlines(p.Inlines, para, style);
            return para;
        }

        /// <summary>
        /// The run style is passed down to nested inlines, so every run inside an absolute
        /// hyperlink carries the Hyperlink style.
        /// </summary>
        private void WriteInlines(InlineCollection inlines, OpenXmlCompositeElement target, ParagraphStyleDef? style, string? runStyle = null)
        {
            foreach (var i in inlines.ToList())
            {
                switch (i)
                {
                    case Wd.Run r:
                        WriteRunText(r, r.Text, target, style, runStyle);
                        break;
                    case LineBreak lb:
                        target.Append(new W.Run(RunProps(lb, style, runStyle: runStyle) ?? new RunProperties(), new Break()));
                        break;
                    // Only absolute URIs get an external relationship and a hyperlink element;
                    // other hyperlinks fall through to the next case and keep only their text.
                    case Wd.Hyperlink hl when hl.NavigateUri != null && hl.NavigateUri.IsAbsoluteUri:
                        var rel = _main.AddHyperlinkRelationship(hl.NavigateUri, isExternal: true);
                        var link = new W.Hyperlink { Id = rel.Id, History = true };
                        WriteInlines(hl.Inlines, link, style, "Hyperlink");
                        target.Append(link);
                        break;
                    case Wd.Hyperlink hl:
                        WriteInlines(hl.Inlines, target, style, runStyle);
                        break;
                    case Span sp:
                        WriteInlines(sp.Inlines, target, style, runStyle);
                        break;
                    // Inline images that yield no data are dropped.
                    case InlineUIContainer { Child: Image img }:
                        var ir = ImageRun(img); if (ir != null) target.Append(ir);
                        break;
                }
            }
        }

        /// <summary>
        /// Produces one run per source element: runs of plain characters become Text elements with
        /// spaces preserved, split by tab, break and hyphen elements; for example "a\tb\r\nc"
        /// yields Text "a", tab, Text "b", break, Text "c".
        /// </summary>
        private void WriteRunText(TextElement source, string text, OpenXmlCompositeElement target, ParagraphStyleDef? style, string? runStyle)
        {
            // Empty text produces no run at all.
            if (text.Length == 0) return;
            var props = RunProps(source, style, runStyle: runStyle);
            var run = new W.Run();
            if (props != null) run.Append(props);

            var buffer = new System.Text.StringBuilder();
            void FlushText()
            {
                if (buffer.Length == 0) return;
                run.Append(new W.Text(buffer.ToString()) { Space = SpaceProcessingModeValues.Preserve });
                buffer.Clear();
            }

            foreach (var ch in text)
            {
                switch (ch)
                {
                    // Carriage returns are dropped so a CR LF pair produces a single break from
                    // the LF.
                    case '\r':
                        break;
                    case '\t':
                        FlushText(); run.Append(new TabChar()); break;
                    case '\n':
                        FlushText(); run.Append(new Break()); break;
                    case '\u2011':
                        FlushText(); run.Append(new NoBreakHyphen()); break;
                    case '\u00AD':
                        FlushText(); run.Append(new SoftHyphen()); break;
                    // Vertical tabs and form feeds are dropped without output.
                    case '\v':
                    case '\f':
                        break;
                    default:
                        buffer.Append(ch); break;
                }
            }
            FlushText();

            target.Append(run);
        }

        /// <summary>
        /// Writes only what differs from the paragraph style (or the document defaults when no
        /// style is given) and returns null when nothing differs.
        /// </summary>
        private RunProperties? RunProps(TextElement e, ParagraphStyleDef? style, bool isMark = false, string? runStyle = null)
        {
            var rpr = new RunProperties();
            if (runStyle != null) rpr.Append(new RunStyle { Val = runStyle });

            string styleFont = style?.Font ?? _defaultFont;
            // Normal, or no style, uses the document default size; other styles convert their
            // point size to dip for comparison with the element's size.
            double styleSize = style is { Id: not "Normal" } ? Units.PointsToDip(style.SizePt) : _defaultSize;
            bool styleBold = style?.Bold ?? false, styleItalic = style?.Italic ?? false;
            uint styleColor = style?.Color ?? 0;

            // Takes only the first family of a comma-separated list; it is written only if it
            // differs from the style font, and names starting with "Global" are never written.
            string? font = e.FontFamily?.Source?.Split(',')[0].Trim();
            if (font != null && !font.Equals(styleFont, StringComparison.OrdinalIgnoreCase) && !font.StartsWith("Global", StringComparison.OrdinalIgnoreCase))
                rpr.Append(new RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font, EastAsia = font });

            // SemiBold and heavier count as bold; when the style is bold and the run is not, an
            // explicit false value is written.
            bool bold = e.FontWeight >= FontWeights.SemiBold;
            if (bold != styleBold) rpr.Append(bold ? new W.Bold() : new W.Bold { Val = false });
            bool italic = e.FontStyle == FontStyles.Italic || e.FontStyle == FontStyles.Oblique;
            if (italic != styleItalic) rpr.Append(italic ? new W.Italic() : new W.Italic { Val = false });

            // decorations & position, accumulated from the element and its ancestors
            bool underline = false, strike = false;
            Brush? highlight = null;
            var baseline = BaselineAlignment.Baseline;
            DependencyObject cur = e;
            // Walks from the element up through its parent text elements until the paragraph:
            // decorations found on any level are combined, while the nearest non-baseline
            // alignment and the nearest background win; the paragraph mark skips this walk.
            while (cur is TextElement te && cur is not Wd.Paragraph && !isMark)
            {
                if (cur is Inline il)
                {
                    if (il.TextDecorations != null)
                        foreach (var d in il.TextDecorations)
                        {
                            if (d.Location == TextDecorationLocation.Underline) underline = true;
                            if (d.Location == TextDecorationLocation.Strikethrough) strike = true;
                        }
                    if (baseline == BaselineAlignment.Baseline && il.BaselineAlignment != BaselineAlignment.Baseline)
                        baseline = il.BaselineAlignment;
                }
                if (highlight == null && te.Background != null) highlight = te.Background;
                cur = te.Parent;
            }

            // Hyperlink runs get no direct underline or colour because the Hyperlink style
            // provides both.
            if (underline && runStyle != "Hyperlink") rpr.Append(new W.Underline { Val = UnderlineValues.Single });
            if (strike) rpr.Append(new Strike());

            if (e.Foreground is SolidColorBrush fgb && runStyle != "Hyperlink")
            {
                // Packs RGB into one integer in the same layout as the style colour; without a
                // style the baseline is 0, so pure black is not written.
                var c = (uint)(fgb.Color.R << 16 | fgb.Color.G << 8 | fgb.Color.B);
                if (c != styleColor) rpr.Append(new W.Color { Val = c.ToString("X6") });
            }

            double size = e.FontSize;
            // Superscript and subscript sizes are divided by 0.75 before comparison, so 12 dip
            // becomes 16 dip.
            if (baseline == BaselineAlignment.Superscript || baseline == BaselineAlignment.Subscript) size /= 0.75;
            // Differences up to 0.3 dip are treated as equal; the written size is at least 2
            // half-points.
            if (Math.Abs(size - styleSize) > 0.3)
            {
                var half = Math.Max(2, Units.DipToHalfPoints(size)).ToString();
                rpr.Append(new FontSize { Val = half }, new FontSizeComplexScript { Val = half });
            }

            // Background brushes become run shading only when solid and not fully transparent.
            if (highlight is SolidColorBrush hb && hb.Color.A > 0)
                rpr.Append(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = Hex(hb.Color) });

            if (baseline == BaselineAlignment.Superscript) rpr.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
            else if (baseline == BaselineAlignment.Subscript) rpr.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Subscript });

            if (Typography.GetCapitals(e) == FontCapitals.SmallCaps) rpr.Append(new SmallCaps());

            if (!rpr.HasChildren) return null;
            // Children are appended in the order the checks run, so they are reordered before
            // returning.
            return SortRunProps(rpr);
        }

        /// <summary>Canonical order of run-property children per CT_RPr (ECMA-376).</summary>
        private static RunProperties SortRunProps(RunProperties rpr)
        {
            string[] order = { "rStyle", "rFonts", "b", "bCs", "i", "iCs", "caps", "smallCaps", "strike", "dstrike", "outline", "shadow", "emboss", "imprint",
                "noProof", "snapToGrid", "vanish", "webHidden", "color", "spacing", "w", "kern", "position", "sz", "szCs", "highlight", "u", "effect", "bdr", "shd", "fitText", "vertAlign", "rtl", "cs", "em", "lang", "eastAsianLayout", "specVanish", "oMath" };
            // Names not in the list get rank 99 and, because OrderBy is stable, keep their
            // relative order at the end; children are cloned into a new element since each node
            // can have only one parent.
            var children = rpr.ChildElements.OrderBy(c => { var i = Array.IndexOf(order, c.LocalName); return i < 0 ? 99 : i; }).Select(c => c.CloneNode(true)).ToList();
            var sorted = new RunProperties();
            foreach (var c in children)
                sorted.Append(c);
            return sorted;
        }

        // ---------------- Images ----------------

        private W.Run? ImageRun(Image img)
        {
            var data = FlowFactory.GetImageData(img);
            var bytes = data?.Bytes;
            string type = data?.ContentType ?? "image/png";
            // Without stored bytes, the bitmap source is encoded as PNG.
            if (bytes == null && img.Source is BitmapSource bmp)
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var s = new MemoryStream();
                enc.Save(s);
                bytes = s.ToArray();
                type = "image/png";
            }
            if (bytes == null)
                return null;
            // Content types outside the listed image types are replaced by one guessed from the
            // bytes.
            if (type is not ("image/png" or "image/jpeg" or "image/gif" or "image/bmp" or "image/tiff"))
                type = FlowFactory.GuessContentType(bytes);

            var part = _main.AddImagePart(type);
            using (var s = new MemoryStream(bytes))
                part.FeedData(s);
            var rid = _main.GetIdOfPart(part);

            // Explicit size wins over the rendered size; if either dimension is not positive, a
            // 200 × 150 dip box is used.
            double w = !double.IsNaN(img.Width) ? img.Width : img.ActualWidth;
            double h = !double.IsNaN(img.Height) ? img.Height : img.ActualHeight;
            if (w <= 0 || h <= 0) { w = 200; h = 150; }
            long cx = Units.DipToEmu(w), cy = Units.DipToEmu(h);

            // The drawing id goes into the document properties and the name, while the picture's
            // own non-visual id is 0.
            var id = _drawingId++;
            var picture = new Pic.Picture(
                new Pic.NonVisualPictureProperties(new Pic.NonVisualDrawingProperties { Id = 0U, Name = $"Bild {id}" }, new Pic.NonVisualPictureDrawingProperties()),
                new Pic.BlipFill(new Drawing.Blip { Embed = rid }, new Drawing.Stretch(new Drawing.FillRectangle())),
                new Pic.ShapeProperties(new Drawing.Transform2D(new Drawing.Offset { X = 0, Y = 0 }, new Drawing.Extents { Cx = cx, Cy = cy }), new Drawing.PresetGeometry(new Drawing.AdjustValueList()) { Preset = Drawing.ShapeTypeValues.Rectangle }));

            var inline = new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy }, new DW.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
                new DW.DocProperties { Id = id, Name = $"Bild {id}" },
                new DW.NonVisualGraphicFrameDrawingProperties(new Drawing.GraphicFrameLocks { NoChangeAspect = true }),
                new Drawing.Graphic(new Drawing.GraphicData(picture) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            { DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0 };

            return new W.Run(new W.Drawing(inline));
        }

        // ---------------- Tables ----------------

        private W.Table WriteTable(Wd.Table t)
        {
            var tbl = new W.Table();
            // Usable width is page width minus both margins, never less than 200 dip.
            double pageW = Math.Max(200, _settings.PageWidth - _settings.MarginLeft - _settings.MarginRight);

            // Columns with absolute widths keep them; the others are marked -1 and later share the
            // remaining width.
            var gridCols = t.Columns.Select(c => c.Width.IsAbsolute ? c.Width.Value : -1.0).ToList();
            // The widest row, counting column spans, can exceed the declared columns; extra grid
            // columns are then added as automatic.
            var rowsCountMax = t.RowGroups.SelectMany(g => g.Rows).Select(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(1).Max();
            int cols = Math.Max(gridCols.Count, rowsCountMax);
            while (gridCols.Count < cols) gridCols.Add(-1);
            double used = gridCols.Where(w => w > 0).Sum(), auto = gridCols.Count(w => w <= 0);
            // Remaining width is split evenly, at least 30 dip each; with 600 dip usable and
            // widths [150, auto, auto], each automatic column gets 225.
            double autoW = auto > 0 ? Math.Max(30, (pageW - used) / auto) : 0;
            gridCols = gridCols.Select(w => w > 0 ? w : autoW).ToList();

            // One bordered cell anywhere switches the whole table to TableGrid.
            bool anyBorders = t.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).Any(c => c.BorderThickness != default);
            tbl.Append(new W.TableProperties(
                new W.TableStyle { Val = anyBorders ? "TableGrid" : "TableNormal" },
                new W.TableWidth { Width = "0", Type = TableWidthUnitValues.Auto },
                new TableLayout { Type = TableLayoutValues.Fixed },
                new TableLook { Val = "04A0", FirstRow = true, LastRow = false, FirstColumn = true, LastColumn = false, NoHorizontalBand = false, NoVerticalBand = true }));

            var grid = new W.TableGrid();
            foreach (var w in gridCols)
                grid.Append(new W.GridColumn { Width = Tw(w) });
            tbl.Append(grid);

            var rows = t.RowGroups.SelectMany(g => g.Rows).ToList();
            // Keyed by the starting grid column of a cell spanning rows, holding how many rows
            // below still need a continuation cell and how many columns it covers.
            var skip = new Dictionary<int, (int rowsLeft, int spanCols)>();
            foreach (var r in rows)
            {
                var tr = new W.TableRow();
                var ci = 0;
                var cells = r.Cells.ToList();
                var ri = 0;
                // The source rows list only real cells, so continuation cells for active vertical
                // merges are inserted here before the next real cell is consumed.
                while (ci < cols)
                {
                    if (skip.TryGetValue(ci, out var s) && s.rowsLeft > 0)
                    {
                        var cellW = gridCols.Skip(ci).Take(s.spanCols).Sum();
                        var vmergeCont = new TableCellProperties(new TableCellWidth { Width = Tw(cellW), Type = TableWidthUnitValues.Dxa });
                        if (s.spanCols > 1)
                            vmergeCont.Append(new GridSpan { Val = s.spanCols });
                        vmergeCont.Append(new VerticalMerge { Val = MergedCellValues.Continue });
                        tr.Append(new W.TableCell(vmergeCont, new W.Paragraph()));
                        skip[ci] = (s.rowsLeft - 1, s.spanCols);
                        ci += s.spanCols;
                        continue;
                    }
                    // A row with fewer cells than grid columns simply stops, leaving the row
                    // short.
                    if (ri >= cells.Count)
                        break;
                    var c = cells[ri++];
                    int span = Math.Max(1, c.ColumnSpan);
                    var w = gridCols.Skip(ci).Take(span).Sum();
                    var tc = new TableCellProperties(new TableCellWidth { Width = Tw(w), Type = TableWidthUnitValues.Dxa });
                    if (span > 1)
                        tc.Append(new GridSpan { Val = span });
                    if (c.RowSpan > 1)
                    {
                        tc.Append(new VerticalMerge { Val = MergedCellValues.Restart });
                        // A RowSpan of 3 stores (2, span), so the next two rows receive continue
                        // cells at this column.
                        skip[ci] = (c.RowSpan - 1, span);
                    }
                    // In a TableGrid table, cells without borders get nil borders to cancel the
                    // style's grid lines.
                    if (c.BorderThickness == default && anyBorders)
                        tc.Append(new TableCellBorders(
                            new TopBorder { Val = BorderValues.Nil }, new LeftBorder { Val = BorderValues.Nil },
                            new BottomBorder { Val = BorderValues.Nil }, new RightBorder { Val = BorderValues.Nil }));
                    else if (c.BorderThickness != default && c.BorderBrush is SolidColorBrush tbb && tbb.Color is var tbc && (tbc.R | tbc.G | tbc.B) != 0)
                    {
                        string color = Hex(tbb.Color);
                        var sz = (uint)Math.Max(2, Math.Round(Units.DipToPoints(c.BorderThickness.Top * 2) * 8));
                        tc.Append(new TableCellBorders(new TopBorder { Val = BorderValues.Single, Size = sz, Color = color }, new LeftBorder { Val = BorderValues.Single, Size = sz, Color = color },
                            new BottomBorder { Val = BorderValues.Single, Size = sz, Color = color }, new RightBorder { Val = BorderValues.Single, Size = sz, Color = color }));
                    }
                    if (c.Background is SolidColorBrush cbg && cbg.Color.A > 0)
                        tc.Append(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = Hex(cbg.Color) });
                    var cell = new W.TableCell(tc);
                    WriteBlocks(c.Blocks, cell, null, -1);
                    // A cell must end with a paragraph, so one is added after a trailing table or
                    // when the cell is empty.
                    if (cell.LastChild is not W.Paragraph)
                        cell.Append(new W.Paragraph());
                    tr.Append(cell);
                    ci += span;
                }
                tbl.Append(tr);
            }

            return tbl;
        }

        // ---------------- Numbering ----------------

        public void WriteNumbering()
        {
            if (_lists.Count == 0) return;
            var part = _main.AddNewPart<NumberingDefinitionsPart>();
            var numbering = new W.Numbering();

            foreach (var def in _lists)
            {
                var abs = new AbstractNum(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel }) { AbstractNumberId = def.NumId };
                for (int i = 0; i < 9; i++)
                {
                    // Level text "%n" shows level n's own counter; lower Latin uses a closing
                    // parenthesis, the other numbered formats a period, and unknown markers fall
                    // back to the Disc bullet.
                    var (fmt, txt, font) = def.Markers[i] switch
                    {
                        TextMarkerStyle.None => (NumberFormatValues.None, "", null),
                        TextMarkerStyle.Disc => (NumberFormatValues.Bullet, "\uF0B7", "Symbol"),
                        TextMarkerStyle.Circle => (NumberFormatValues.Bullet, "o", "Courier New"),
                        TextMarkerStyle.Square => (NumberFormatValues.Bullet, "\uF0A7", "Wingdings"),
                        TextMarkerStyle.Box => (NumberFormatValues.Bullet, "\uF0A7", "Wingdings"),
                        TextMarkerStyle.LowerRoman => (NumberFormatValues.LowerRoman, $"%{i + 1}.", null),
                        TextMarkerStyle.UpperRoman => (NumberFormatValues.UpperRoman, $"%{i + 1}.", null),
                        TextMarkerStyle.LowerLatin => (NumberFormatValues.LowerLetter, $"%{i + 1})", null),
                        TextMarkerStyle.UpperLatin => (NumberFormatValues.UpperLetter, $"%{i + 1}.", null),
                        TextMarkerStyle.Decimal => (NumberFormatValues.Decimal, $"%{i + 1}.", null),
                        _ => (NumberFormatValues.Bullet, "\uF0B7", "Symbol")
                    };
                    // Indentation grows by 360 twips per level with a 360 hanging indent: level 0
                    // sits at 720, level 2 at 1440.
                    var lvl = new W.Level(
                        new StartNumberingValue { Val = i == 0 ? def.Start : 1 },
                        new NumberingFormat { Val = fmt },
                        new LevelText { Val = txt },
                        new LevelJustification { Val = LevelJustificationValues.Left },
                        new PreviousParagraphProperties(new Indentation { Left = (720 + 360 * i).ToString(), Hanging = "360" }))
                    { LevelIndex = i };
                    // Bullet levels name the font for their symbol; numbered levels and None carry
                    // no font.
                    if (font != null)
                        lvl.Append(new NumberingSymbolRunProperties(new RunFonts { Ascii = font, HighAnsi = font, Hint = FontTypeHintValues.Default }));
                    abs.Append(lvl);
                }
                numbering.Append(abs);
            }
            foreach (var def in _lists)
                numbering.Append(new NumberingInstance(new AbstractNumId { Val = def.NumId }) { NumberID = def.NumId });

            part.Numbering = numbering;
        }

        // ---------------- Section (page settings) ----------------

        public SectionProperties CreateSection()
        {
            var s = _settings;
            var sec = new SectionProperties();
            if (s.HeaderText.Trim().Length > 0)
            {
                var p = _main.AddNewPart<HeaderPart>();
                p.Header = new W.Header(HeaderFooterParagraphs(s.HeaderText, s.HeaderAlign).ToArray());
                sec.Append(new HeaderReference { Type = HeaderFooterValues.Default, Id = _main.GetIdOfPart(p) });
            }
            if (s.FooterText.Trim().Length > 0)
            {
                var p = _main.AddNewPart<FooterPart>();
                p.Footer = new W.Footer(HeaderFooterParagraphs(s.FooterText, s.FooterAlign).ToArray());
                sec.Append(new FooterReference { Type = HeaderFooterValues.Default, Id = _main.GetIdOfPart(p) });
            }
            // Width and height are taken as given; Landscape only sets the orientation flag.
            var size = new PageSize { Width = (uint)Units.DipToTwips(s.PageWidth), Height = (uint)Units.DipToTwips(s.PageHeight) };
            if (s.Landscape) size.Orient = PageOrientationValues.Landscape;
            sec.Append(size);
            // Header and footer distance from the edge is 708 twips, with no gutter.
            sec.Append(new PageMargin
            {
                Top = (int)Units.DipToTwips(s.MarginTop), Bottom = (int)Units.DipToTwips(s.MarginBottom),
                Left = (uint)Units.DipToTwips(s.MarginLeft), Right = (uint)Units.DipToTwips(s.MarginRight),
                Header = 708, Footer = 708, Gutter = 0
            });
            sec.Append(new Columns { Space = "708" });
            return sec;
        }

        /// <summary>
        /// Yields one paragraph per line of the text, all at the header/footer font size; carriage
        /// returns are removed before splitting.
        /// </summary>
        private IEnumerable<W.Paragraph> HeaderFooterParagraphs(string text, HeaderFooterAlign align)
        {
            var jc = align switch { HeaderFooterAlign.Center => JustificationValues.Center, HeaderFooterAlign.Right => JustificationValues.Right, _ => JustificationValues.Left };
            string half = Units.DipToHalfPoints(_settings.HeaderFooterFontSize).ToString();
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                var p = new W.Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "0" }, new Justification { Val = jc }));
                int idx = 0;
                // Tokens in braces are matched without regard to case and replaced by simple
                // fields; "p. {SEITE}/{SEITEN}" yields a run "p. ", a PAGE field, a run "/" and a
                // NUMPAGES field.
                foreach (Match m in Regex.Matches(line, @"\{(SEITE|SEITEN|DATUM|DATEI)\}", RegexOptions.IgnoreCase))
                {
                    if (m.Index > idx)
                        p.Append(TextRun(line[idx..m.Index], half));
                    // The regex admits only the four token names, so the fallback arm handles
                    // DATEI.
                    string instr = m.Groups[1].Value.ToUpperInvariant() switch
                    {
                        "SEITE" => " PAGE ",
                        "SEITEN" => " NUMPAGES ",
                        "DATUM" => " DATE \\@ \"dd.MM.yyyy\" ",
                        _ => " FILENAME "
                    };
                    // The "1" run is the displayed field result until the field is updated.
                    p.Append(new SimpleField(TextRun("1", half)) { Instruction = instr });
                    idx = m.Index + m.Length;
                }
                if (idx < line.Length)
                    p.Append(TextRun(line[idx..], half));
                yield return p;
            }
        }

        private static W.Run TextRun(string text, string sizeHp) => new(new RunProperties(new FontSize { Val = sizeHp }), new W.Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }
}

/*
 * Converts between a WPF FlowDocument with its DocumentSettings and an OpenDocument Text zip
 * package, in both directions. Writing first walks the blocks into the content.xml body; during
 * that walk, shared writer state collects deduplicated automatic styles, list styles and pictures,
 * and only afterwards are these emitted. That order of calls is why the body is built before any
 * part is saved. styles.xml gets a fixed set of named paragraph styles, page layout and
 * header/footer built from the settings, and meta.xml gets the document properties. Reading
 * collects styles from styles.xml, then from content.xml's automatic styles, then rebuilds blocks
 * by resolving each style's parent chain, converting every length to DIP through ParseLength.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using RalsaTia.Core.Docx;
using RalsaTia.Core.Model;
using List = System.Windows.Documents.List;

// OpenDocument-Text (ODT)-Ein-/Ausgabe. Eigenes Modell (kein WordprocessingML), daher Writer UND Reader.
// ODT ist ein Zip mit content.xml (Text/Tabellen/Bilder), styles.xml (Automatikformate, Seitenlayout,
// Kopf-/Fußzeilen), meta.xml und Bildern unter Pictures/. Einheiten: Längen als cm, Schrift als pt.
namespace RalsaTia.Core.Formats;

public static class Odt
{
    // ===================================================================== helpers

    private static string Cm(double dip) => (Units.DipToMm(dip) / 10).ToString("0.###", CultureInfo.InvariantCulture) + "cm";
    /// <summary>
    /// Cm and Pt format with invariant culture so the decimal separator is always a dot. Cm allows
    /// up to three decimals and Pt up to two, and each appends its unit suffix.
    /// </summary>
    private static string Pt(double dip) => Units.DipToPoints(dip).ToString("0.##", CultureInfo.InvariantCulture) + "pt";
    /// <summary>
    /// Writes lowercase six-digit RGB and drops alpha. For example, R=255, G=0, B=128 becomes
    /// "#ff0080".
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

    // ODF-Längenangabe ("2.54cm", "10pt", "0.5in") → DIP.
    internal static double ParseLength(string? s, double fallback = 0)
    {
        // Null, empty or whitespace input returns the fallback without parsing.
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        s = s.Trim();
        // The unit is whatever follows the leading run of digits, signs and dots. For "2.54cm",
        // the unit is "cm" and the number part is "2.54". An exponent such as "1e3cm" leaves
        // "e3cm" as the unit, which then maps to the fallback.
        var unit = new string(s.SkipWhile(c => char.IsDigit(c) || c is '+' or '-' or '.').ToArray());
        // Strips the unit suffix and parses the rest. A string with no unit parses its number, but
        // the empty unit still hits the fallback arm below.
        if (!double.TryParse(s[..^unit.Length], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return fallback;
        // One inch is taken as 96 DIP, so "0.5in" gives 48. A pica is 12 points, and px is taken
        // as DIP unchanged. Percentages, unitless values and unknown units all return the
        // fallback.
        return unit switch
        {
            "cm" => Units.CmToDip(v), "mm" => Units.MmToDip(v), "in" or "inch" => v * 96,
            "pt" => Units.PointsToDip(v), "pc" => Units.PointsToDip(v * 12), "px" => v, _ => fallback,
        };
    }

    /// <summary>
    /// Each call uses a fresh writer, because the writer keeps per-document counters and style
    /// tables.
    /// </summary>
    public static byte[] Write(FlowDocument doc, DocumentSettings s) => new OdtWriter(s).Write(doc);

    public static DocumentReadResult Read(byte[] bytes)
    {
        // The archive stays open until Read returns, because the reader opens image entries from
        // it while it builds the document.
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        return new OdtReader(zip).Read();
    }

    /// <summary>
    /// These namespace constants are shared by the writer and the reader. The writer declares the
    /// same set as prefixes on each root element.
    /// </summary>
    static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    static readonly XNamespace TableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
    static readonly XNamespace Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    static readonly XNamespace Meta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";

    // ===================================================================== writer

    private sealed class OdtWriter(DocumentSettings s)
    {
        /// <summary>
        /// Counters used to name list styles L1, L2 and so on, and tables Tabelle1, Tabelle2 and so
        /// on, in the order they are written.
        /// </summary>
        int _listCount, _tableCount;
        /// <summary>
        /// Maps a serialized style key to its generated name, so that identical formatting reuses a
        /// single automatic style.
        /// </summary>
        readonly Dictionary<string, string> _autoStyles = []; // key → Name
        /// <summary>
        /// Holds every automatic style in creation order; list styles are appended here too,
        /// without going through the dictionary. The whole list becomes content.xml's
        /// automatic-styles element.
        /// </summary>
        readonly List<XElement> _autoStyleElements = [];
        /// <summary>
        /// Images met during the walk. Each becomes a stored zip entry and a manifest entry after
        /// the body is finished.
        /// </summary>
        readonly List<(string Name, byte[] Bytes, string Type)> _pictures = [];
        /// <summary>
        /// Set by a page-break block and consumed by the next WriteParagraph call, whether that
        /// paragraph is top-level, in a list item or in a table cell.
        /// </summary>
        bool _breakNext;
        readonly DocumentSettings _s = s;

        public byte[] Write(FlowDocument doc)
        {
            // The body must be built first, because the walk fills _autoStyleElements and
            // _pictures, which are read below.
            var body = new XElement(Office + "text");
            WriteBlocks(doc.Blocks, body);

            var contentXml = new XDocument(new XElement(Office + "document-content",
                Namespaces(), new XAttribute(Office + "version", "1.3"),
                new XElement(Office + "automatic-styles", _autoStyleElements),
                new XElement(Office + "body", body)));

            using var ms = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the archive is disposed. Disposal
            // writes the zip directory, so ms.ToArray has to come after this block closes.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // The mimetype entry is created first, stored uncompressed and written as UTF-8
                // without a BOM, as the ODF package format expects.
                using (var mime = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open(), new UTF8Encoding(false)))
                    mime.Write("application/vnd.oasis.opendocument.text");
                Save(zip, "content.xml", contentXml);
                Save(zip, "styles.xml", StylesXml());
                Save(zip, "meta.xml", MetaXml());
                // Picture bytes are stored uncompressed under the paths recorded by ImageFrame.
                foreach (var p in _pictures)
                    using (var os = zip.CreateEntry(p.Name, CompressionLevel.NoCompression).Open())
                        os.Write(p.Bytes);
                // The manifest lists the package root, the three XML parts and every collected
                // picture with its content type.
                var manifest = new XDocument(new XElement(Manifest + "manifest",
                    new XAttribute(XNamespace.Xmlns + "manifest", Manifest), new XAttribute(Manifest + "version", "1.3"),
                    new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "/"),
                        new XAttribute(Manifest + "version", "1.3"), new XAttribute(Manifest + "media-type", "application/vnd.oasis.opendocument.text")),
                    new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "content.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
                    new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "styles.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
                    new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "meta.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
                    _pictures.Select(p => new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", p.Name), new XAttribute(Manifest + "media-type", p.Type)))));
                Save(zip, "META-INF/manifest.xml", manifest);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Declaring all prefixes on the root makes child elements serialize with these short
        /// prefixes rather than generated ones.
        /// </summary>
        static object[] Namespaces() =>
        [
            new XAttribute(XNamespace.Xmlns + "office", Office), new XAttribute(XNamespace.Xmlns + "style", Style),
            new XAttribute(XNamespace.Xmlns + "text", Text), new XAttribute(XNamespace.Xmlns + "table", TableNs),
            new XAttribute(XNamespace.Xmlns + "draw", Draw), new XAttribute(XNamespace.Xmlns + "fo", Fo),
            new XAttribute(XNamespace.Xmlns + "xlink", XLink), new XAttribute(XNamespace.Xmlns + "svg", Svg),
            new XAttribute(XNamespace.Xmlns + "meta", Meta), new XAttribute(XNamespace.Xmlns + "dc", Dc),
        ];

        /// <summary>
        /// Each XML part is compressed and written as UTF-8 without a BOM.
        /// </summary>
        static void Save(ZipArchive zip, string name, XDocument doc)
        {
            using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            using var w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            doc.Save(w);
        }

        /// <summary>Legt (einmalig) ein Automatikformat an und gibt dessen Namen zurück.</summary>
        string AutoStyle(string family, string parent, XElement? paraProps, XElement? textProps, XElement? cellProps = null)
        {
            // The key joins the family, the parent and the serialized property elements. Two calls
            // with equal XML content therefore return the same name.
            var key = family + "|" + parent + "|" + paraProps?.ToString() + "|" + textProps?.ToString() + "|" + cellProps?.ToString();
            if (_autoStyles.TryGetValue(key, out var existing)) return existing;
            // Numbering uses the count across all families. For example, a first paragraph style
            // becomes P1 and a following text style becomes T2, not T1.
            var name = (family switch { "paragraph" => "P", "text" => "T", "table-cell" => "C", "table-column" => "co", _ => "S" }) + (_autoStyles.Count + 1);
            var style = new XElement(Style + "style", new XAttribute(Style + "name", name), new XAttribute(Style + "family", family));
            // Text, cell and column styles pass an empty parent and get no parent attribute.
            if (parent.Length > 0)
                style.Add(new XAttribute(Style + "parent-style-name", parent));
            if (paraProps != null)
                style.Add(paraProps);
            if (textProps != null)
                style.Add(textProps);
            if (cellProps != null)
                style.Add(cellProps);
            _autoStyleElements.Add(style);
            _autoStyles[key] = name;
            return name;
        }

        /// <summary>
        /// Maps the paragraph's Tag to the names of the paragraph styles defined in StylesXml; the
        /// reader maps these same names back. Any other Tag, including null, uses Standard.
        /// </summary>
        static string ParentStyle(Paragraph p) => (p.Tag as string) switch
        {
            "Title" => "Title",
            "Subtitle" => "Subtitle",
            "Heading1" => "Heading_20_1",
            "Heading2" => "Heading_20_2",
            "Heading3" => "Heading_20_3",
            "Heading4" => "Heading_20_4",
            "Quote" => "Quotations",
            "Code" => "Preformatted_20_Text",
            _ => "Standard",
        };

        void WriteBlocks(IEnumerable<Block> blocks, XElement target)
        {
            // Sections are flattened into the target. A page-break container emits nothing and
            // only sets _breakNext.
            foreach (var b in blocks)
            {
                switch (b)
                {
                    case Paragraph p: target.Add(WriteParagraph(p)); break;
                    case List l: target.Add(WriteList(l, null)); break;
                    case Table t: target.Add(WriteTable(t)); break;
                    case Section sec: WriteBlocks(sec.Blocks, target); break;
                    // An image container becomes a centred paragraph holding an inline frame.
                    // Other container children produce nothing.
                    case BlockUIContainer c:
                        if (FlowFactory.IsPageBreak(c)) { _breakNext = true; break; }
                        if (c.Child is Image img)
                        {
                            // The centred style goes through AutoStyle, so all block images share
                            // one paragraph style.
                            var para = new XElement(Text + "p", new XAttribute(Text + "style-name",
                                AutoStyle("paragraph", "Standard", new XElement(Style + "paragraph-properties",
                                    new XAttribute(Fo + "text-align", "center")), null)));
                            para.Add(ImageFrame(img));
                            target.Add(para);
                        }
                        break;
                }
            }
        }

        XElement WriteParagraph(Paragraph p)
        {
            // Maps NaN, which WPF uses for unset lengths, to zero before comparing.
            double OrZero(double value) => double.IsNaN(value) ? 0 : value;
            var pp = new XElement(Style + "paragraph-properties");
            // Left alignment is the default and is not written. Center maps to center, Right to
            // end, and anything else (Justify) to justify.
            if (p.TextAlignment != TextAlignment.Left)
                pp.Add(new XAttribute(Fo + "text-align", p.TextAlignment switch
                {
                    TextAlignment.Center => "center", TextAlignment.Right => "end", _ => "justify",
                }));
            // margin-top is always written. A NaN bottom margin is replaced by a fixed 10.67 DIP
            // before conversion.
            pp.Add(new XAttribute(Fo + "margin-top", Cm(OrZero(p.Margin.Top))),
                new XAttribute(Fo + "margin-bottom", Cm(double.IsNaN(p.Margin.Bottom) ? 10.67 : p.Margin.Bottom)));
            // Left and right margins are written only when positive. text-indent is written for
            // any non-zero value, including a negative hanging indent.
            if (OrZero(p.Margin.Left) > 0) pp.Add(new XAttribute(Fo + "margin-left", Cm(p.Margin.Left)));
            if (OrZero(p.Margin.Right) > 0) pp.Add(new XAttribute(Fo + "margin-right", Cm(p.Margin.Right)));
            if (OrZero(p.TextIndent) != 0) pp.Add(new XAttribute(Fo + "text-indent", Cm(p.TextIndent)));
            if (p.Background is SolidColorBrush pbrush) pp.Add(new XAttribute(Fo + "background-color", Hex(pbrush.Color)));
            // A page break comes either from the paragraph itself or from a preceding page-break
            // block.
            if (p.BreakPageBefore || _breakNext) pp.Add(new XAttribute(Fo + "break-before", "page"));
            if (p.KeepWithNext) pp.Add(new XAttribute(Fo + "keep-with-next", "always"));
            // Clearing the flag here means only the first paragraph after a page-break block gets
            // the break.
            _breakNext = false;

            // includeInherited=true puts every font property into the paragraph's own automatic
            // style. Each distinct paragraph format therefore gets its own P style.
            var tp = TextProps(p, true);
            var styleName = AutoStyle("paragraph", ParentStyle(p), pp, tp);
            // Heading tags produce text:h with an outline level. The reader uses that level to
            // restore the heading style.
            var level = (p.Tag as string) switch { "Heading1" => 1, "Heading2" => 2, "Heading3" => 3, "Heading4" => 4, _ => 0 };
            var para = level > 0
                ? new XElement(Text + "h", new XAttribute(Text + "style-name", styleName), new XAttribute(Text + "outline-level", level))
                : new XElement(Text + "p", new XAttribute(Text + "style-name", styleName));
            WriteInlines(p.Inlines, para, p);
            return para;
        }

        /// <summary>Zeichenformat aus WPF-Eigenschaften. <paramref name="includeInherited"/>: für Absätze — alles
        /// kommt hier in die Absatzbasis, damit das Dokumentformat statt eines Run-Formats gilt.</summary>
        XElement? TextProps(TextElement e, bool includeInherited)
        {
            // For paragraphs every property counts. For other elements only locally set values
            // count, so runs do not repeat formatting they merely inherit from their paragraph.
            bool Local(DependencyProperty dp) => includeInherited || e.ReadLocalValue(dp) != DependencyProperty.UnsetValue;
            var tp = new XElement(Style + "text-properties");
            if (Local(TextElement.FontFamilyProperty) && e.FontFamily is { } ff)
            {
                // Only the first name of a comma-separated fallback list is kept. For example,
                // "Calibri, Arial" becomes "Calibri".
                var name = ff.Source.Split(',')[0].Trim();
                tp.Add(new XAttribute(Style + "font-name", name), new XAttribute(Fo + "font-family", name));
            }
            // NaN font sizes are skipped.
            if (Local(TextElement.FontSizeProperty) && !double.IsNaN(e.FontSize))
                tp.Add(new XAttribute(Fo + "font-size", Pt(e.FontSize)));
            // SemiBold or heavier becomes bold, and everything lighter becomes normal.
            if (Local(TextElement.FontWeightProperty))
                tp.Add(new XAttribute(Fo + "font-weight", e.FontWeight >= FontWeights.SemiBold ? "bold" : "normal"));
            // Any non-normal style, such as oblique, is written as italic.
            if (Local(TextElement.FontStyleProperty))
                tp.Add(new XAttribute(Fo + "font-style", e.FontStyle != FontStyles.Normal ? "italic" : "normal"));
            // Only solid colour brushes are written; other brushes leave the colour unset.
            if (Local(TextElement.ForegroundProperty) && e.Foreground is SolidColorBrush cb)
                tp.Add(new XAttribute(Fo + "color", Hex(cb.Color)));
            // Decorations, baseline shift and highlight exist only on inlines. Paragraph
            // background is handled in WriteParagraph.
            if (e is Inline inl)
            {
                if (inl.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true)
                    tp.Add(new XAttribute(Style + "text-underline-style", "solid"),
                        new XAttribute(Style + "text-underline-width", "auto"),
                        new XAttribute(Style + "text-underline-color", "font-color"));
                if (inl.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true)
                    tp.Add(new XAttribute(Style + "text-line-through-style", "solid"));
                // Superscript and subscript both use the same 58% relative size.
                if (inl.BaselineAlignment == BaselineAlignment.Superscript) tp.Add(new XAttribute(Style + "text-position", "super 58%"));
                if (inl.BaselineAlignment == BaselineAlignment.Subscript) tp.Add(new XAttribute(Style + "text-position", "sub 58%"));
                if (inl.Background is SolidColorBrush run) tp.Add(new XAttribute(Fo + "background-color", Hex(run.Color)));
            }
            // Returns null when nothing applies, so a run gets no span and a paragraph style gets
            // no text-properties element.
            return tp.HasAttributes ? tp : null;
        }

        /// <summary>
        /// Runs become optionally styled text, hyperlinks become text:a with their content written
        /// recursively, and other spans are unwrapped. Inline images become frames.
        /// </summary>
        void WriteInlines(InlineCollection inlines, XElement target, Paragraph para)
        {
            foreach (var inline in inlines)
                switch (inline)
                {
                    case Run r:
                        {
                            // Only the run's locally set formatting is used here.
                            var span = TextProps(r, false);
                            // B/I/U ggf. zusätzlich aus den umgebenden <Span>-Vorfahren holen.
                            span = MergeParents(r, span);
                            // A run with no formatting adds its text directly to the paragraph or
                            // link element.
                            XElement leaf = target;
                            if (span != null)
                            {
                                // Text styles have no parent, and equal property sets share one T
                                // style.
                                leaf = new XElement(Text + "span", new XAttribute(Text + "style-name", AutoStyle("text", "", null, span)));
                                target.Add(leaf);
                            }
                            AddText(leaf, r.Text);
                            break;
                        }
                    case LineBreak: target.Add(new XElement(Text + "line-break")); break;
                    case Hyperlink h:
                        var link = new XElement(Text + "a", new XAttribute(XLink + "type", "simple"),
                            new XAttribute(XLink + "href", h.NavigateUri?.ToString() ?? ""));
                        WriteInlines(h.Inlines, link, para);
                        target.Add(link);
                        break;
                    // This arm must follow the Hyperlink arm because Hyperlink derives from Span.
                    // Bold, Italic and Underline also land here, and their effect reaches the runs
                    // through MergeParents.
                    case Span span: WriteInlines(span.Inlines, target, para); break;
                    case InlineUIContainer ui when ui.Child is Image img: target.Add(ImageFrame(img)); break;
                }
        }

        // B/I/U lassen sich im WPF-Modell als geschachtelte <Span> tragen.
        XElement? MergeParents(Run r, XElement? tp)
        {
            // Walks up while the parent is a Span, which includes Hyperlink, and stops at the
            // paragraph. Nesting is only recorded as present or absent.
            var bold = false; var italic = false; var under = false;
            DependencyObject? n = r.Parent;
            while (n is Span s)
            {
                if (s is Bold) bold = true;
                if (s is Italic) italic = true;
                if (s is Underline) under = true;
                n = s.Parent;
            }
            // With no formatting ancestors, the run's own properties, or null, pass through
            // unchanged.
            if (!bold && !italic && !under) return tp;
            tp ??= new XElement(Style + "text-properties");
            // An ancestor only fills attributes the run has not set itself. For example, a run
            // with a local Normal weight inside Bold keeps font-weight normal.
            if (bold && tp.Attribute(Fo + "font-weight") == null) tp.Add(new XAttribute(Fo + "font-weight", "bold"));
            if (italic && tp.Attribute(Fo + "font-style") == null) tp.Add(new XAttribute(Fo + "font-style", "italic"));
            if (under && tp.Attribute(Style + "text-underline-style") == null)
                tp.Add(new XAttribute(Style + "text-underline-style", "solid"),
                    new XAttribute(Style + "text-underline-width", "auto"),
                    new XAttribute(Style + "text-underline-color", "font-color"));
            return tp;
        }

        /// <summary>Zeichenfolge schreiben; Tab/Zeilenumbruch/Mehrfach-Leerzeichen in ODF-Tags übersetzen.</summary>
        static void AddText(XElement target, string text)
        {
            // Text is buffered and flushed before each element is added, so text and element nodes
            // keep their original order.
            var sb = new StringBuilder();
            void Flush() { if (sb.Length > 0) { target.Add(new XText(sb.ToString())); sb.Clear(); } }
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // A tab becomes text:tab and a newline becomes text:line-break. A carriage return
                // is dropped.
                if (c == '\t') { Flush(); target.Add(new XElement(Text + "tab")); }
                else if (c == '\n') { Flush(); target.Add(new XElement(Text + "line-break")); }
                else if (c == ' ' && i + 1 < text.Length && text[i + 1] == ' ')
                {
                    // ODF kollabiert mehrere Leerzeichen.
                    var n = 0;
                    // For "a   b", i stops on the first space, and the loop counts the two
                    // following spaces, giving n=2. One literal space plus text:s c=2 then yields
                    // three spaces.
                    while (i + 1 < text.Length && text[i + 1] == ' ') { n++; i++; }
                    sb.Append(' '); Flush();
                    target.Add(new XElement(Text + "s", new XAttribute(Text + "c", n)));
                }
                else if (c != '\r') sb.Append(c);
            }
            // Writes any text left after the last special character.
            Flush();
        }

        XElement ImageFrame(Image img)
        {
            // Without image data the frame is replaced by an empty span.
            var d = FlowFactory.GetImageData(img);
            if (d == null) return new XElement(Text + "span");
            // The extension comes from the content type, and any type other than JPEG, GIF or BMP
            // is stored with .png.
            var ext = d.ContentType switch { "image/jpeg" => "jpg", "image/gif" => "gif", "image/bmp" => "bmp", _ => "png" };
            // The path number and the frame name both come from the picture count, so bild3.png
            // belongs to frame Bild3.
            var path = $"Pictures/bild{_pictures.Count + 1}.{ext}";
            _pictures.Add((path, d.Bytes, d.ContentType));
            // The frame is anchored as a character, so it flows inline with the text. Its size
            // comes from the WPF Image's Width and Height.
            return new XElement(Draw + "frame",
                new XAttribute(Draw + "name", $"Bild{_pictures.Count}"),
                new XAttribute(Text + "anchor-type", "as-char"),
                new XAttribute(Svg + "width", Cm(img.Width)), new XAttribute(Svg + "height", Cm(img.Height)),
                new XElement(Draw + "image", new XAttribute(XLink + "href", path), new XAttribute(XLink + "type", "simple"),
                    new XAttribute(XLink + "show", "embed"), new XAttribute(XLink + "actuate", "onLoad")));
        }

        // ---- Listen: <text:list-style> mit list-level-style-{bullet|number} je Ebene ------

        XElement WriteList(List l, XElement? styleHolder)
        {
            // Je Liste ein eigenes list-style unter den Automatikformaten.
            var listStyle = new XElement(Text + "list-style", new XAttribute(Style + "name", "L" + ++_listCount));
            // All levels are collected from this list and its nested lists into one style.
            CollectListLevels(l, listStyle, 1);
            // List styles are not deduplicated; every top-level list adds its own Ln.
            _autoStyleElements.Add(listStyle);
            // Only the outermost text:list names the style, so nested lists follow the levels
            // collected in it.
            return WriteListContent(l, "L" + _listCount);
        }

        static void CollectListLevels(List l, XElement listStyle, int level)
        {
            // Levels deeper than 10 are not described.
            if (level > 10)
                return;
            // The first list found at a depth defines that level. Later lists at the same depth
            // reuse it, whatever their own marker.
            if (listStyle.Elements().Any(e => (int?)e.Attribute(Text + "level") == level))
                return;
            // Letters and Roman numerals count as numbered, and every other marker becomes a
            // bullet.
            var numbered = l.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin
                or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperLatin or TextMarkerStyle.UpperRoman;
            // Both the tab stop and the left margin are 24·level+12 DIP, so level 1 uses 36 DIP
            // and level 2 uses 60 DIP. The label hangs 0.635 cm to the left.
            var props = new XElement(Style + "list-level-properties",
                new XAttribute(Text + "list-level-position-and-space-mode", "label-alignment"),
                new XElement(Style + "list-level-label-alignment",
                    new XAttribute(Text + "label-followed-by", "listtab"),
                    new XAttribute(Text + "list-tab-stop-position", Cm(24 * level + 12)),
                    new XAttribute(Fo + "text-indent", "-0.635cm"),
                    new XAttribute(Fo + "margin-left", Cm(24 * level + 12))));
            // Numbered levels use a "." suffix and start at least at 1. Circle becomes ◦, Square
            // and Box become ▪, and other bullets become •.
            XElement lvl = numbered
                ? new XElement(Text + "list-level-style-number", new XAttribute(Text + "level", level),
                    new XAttribute(Style + "num-suffix", "."),
                    new XAttribute(Style + "num-format", l.MarkerStyle switch
                    {
                        TextMarkerStyle.LowerLatin => "a", TextMarkerStyle.UpperLatin => "A",
                        TextMarkerStyle.LowerRoman => "i", TextMarkerStyle.UpperRoman => "I", _ => "1",
                    }),
                    new XAttribute(Text + "start-value", Math.Max(1, l.StartIndex)), props)
                : new XElement(Text + "list-level-style-bullet", new XAttribute(Text + "level", level),
                    new XAttribute(Text + "bullet-char", l.MarkerStyle switch
                    {
                        TextMarkerStyle.Circle => "◦", TextMarkerStyle.Square or TextMarkerStyle.Box => "▪", _ => "•",
                    }), props);
            listStyle.Add(lvl);
            // Only lists placed directly in an item's blocks are followed to the next level.
            foreach (var nested in l.ListItems.SelectMany(i => i.Blocks.OfType<List>()))
                CollectListLevels(nested, listStyle, level + 1);
        }

        XElement WriteListContent(List l, string? styleName)
        {
            // Items hold paragraphs and nested lists; other block types inside an item produce
            // nothing.
            var el = new XElement(Text + "list");
            if (styleName != null) el.Add(new XAttribute(Text + "style-name", styleName));
            foreach (var item in l.ListItems)
            {
                var li = new XElement(Text + "list-item");
                foreach (var b in item.Blocks)
                    switch (b)
                    {
                        // Item paragraphs go through WriteParagraph, so they get their own styles
                        // and can take a pending page break.
                        case Paragraph p: li.Add(WriteParagraph(p)); break;
                        case List sub: li.Add(WriteListContent(sub, null)); break;
                    }
                el.Add(li);
            }
            return el;
        }

        // ---- Tabellen: table:table mit automatischen Spalten-/Zellenformaten ---------------

        XElement WriteTable(Table t)
        {
            // Table names are numbered per document.
            var name = "Tabelle" + ++_tableCount;
            var el = new XElement(TableNs + "table", new XAttribute(TableNs + "name", name));
            // The column count is the larger of the declared columns and the widest row, where
            // each cell counts at least 1. For example, 2 declared columns and a row with spans 1
            // and 2 give 3. An empty table gives 1.
            var cols = Math.Max(t.Columns.Count, t.RowGroups.SelectMany(g => g.Rows).Select(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(1).Max());
            // The page width minus the side margins is the space shared by columns without an
            // absolute width.
            var pageInner = s.PageWidth - s.MarginLeft - s.MarginRight;
            for (var c = 0; c < cols; c++)
            {
                // For example, three auto columns each get a third of the inner width.
                var w = c < t.Columns.Count && t.Columns[c].Width.IsAbsolute ? t.Columns[c].Width.Value : pageInner / cols;
                // Column styles are deduplicated by width.
                var cname = AutoStyle("table-column", "", null, null,
                    new XElement(Style + "table-column-properties", new XAttribute(Style + "column-width", Cm(w))));
                el.Add(new XElement(TableNs + "table-column", new XAttribute(TableNs + "style-name", cname)));
            }

            // Zellen, die mit ihrer Spalte/Spanne kollidieren, werden als covered-table-cell aufgefüllt.
            var covered = new HashSet<(int Row, int Col)>();
            // The covered set holds row and column positions occupied by a row or column span from
            // an earlier cell.
            var rowIndex = 0;
            foreach (var row in t.RowGroups.SelectMany(g => g.Rows))
            {
                var tr = new XElement(TableNs + "table-row");
                var col = 0;
                var cells = row.Cells.ToList();
                var ci = 0;
                // Each row is filled to exactly cols positions. A missing cell becomes an empty
                // table-cell, so every row has the same width.
                while (col < cols)
                {
                    // A position taken by a span gets a covered-table-cell and consumes no WPF
                    // cell.
                    if (covered.Contains((rowIndex, col))) { tr.Add(new XElement(TableNs + "covered-table-cell")); col++; continue; }
                    if (ci >= cells.Count) { tr.Add(new XElement(TableNs + "table-cell", new XElement(Text + "p"))); col++; continue; }
                    var cell = cells[ci++];
                    // Every written cell gets the same padding.
                    var cellProps = new XElement(Style + "table-cell-properties",
                        new XAttribute(Fo + "padding", "0.097cm"));
                    // Randlinien/Hintergrund aus den WPF-Werten.
                    if (cell.BorderThickness != default)
                        cellProps.Add(new XAttribute(Fo + "border", Pt(Math.Max(0.5, cell.BorderThickness.Top)) + " solid " +
                            (cell.BorderBrush is SolidColorBrush bb ? Hex(bb.Color) : "#000000")));
                    // Only a solid background brush is written.
                    if (cell.Background is SolidColorBrush bg)
                        cellProps.Add(new XAttribute(Fo + "background-color", Hex(bg.Color)));
                    var cellEl = new XElement(TableNs + "table-cell",
                        new XAttribute(TableNs + "style-name", AutoStyle("table-cell", "", null, null, cellProps)),
                        new XAttribute(Office + "value-type", "string"));
                    if (cell.ColumnSpan > 1) cellEl.Add(new XAttribute(TableNs + "number-columns-spanned", cell.ColumnSpan));
                    if (cell.RowSpan > 1) cellEl.Add(new XAttribute(TableNs + "number-rows-spanned", cell.RowSpan));
                    // Cell content goes through WriteBlocks, so lists, images and nested tables
                    // are allowed. An empty cell gets an empty paragraph.
                    WriteBlocks(cell.Blocks, cellEl);
                    if (!cellEl.Elements().Any()) cellEl.Add(new XElement(Text + "p"));
                    tr.Add(cellEl);
                    // Marks every slot of the span except the cell's own. For example, ColumnSpan
                    // 2 at column 0 covers (row, 1), and RowSpan 2 covers (row+1, 0).
                    for (var r = 0; r < Math.Max(1, cell.RowSpan); r++)
                        for (var cc = 0; cc < Math.Max(1, cell.ColumnSpan); cc++)
                            if (r > 0 || cc > 0) covered.Add((rowIndex + r, col + cc));
                    // The column advances by one even for a spanned cell; the covered set supplies
                    // the following slots.
                    col++;
                }
                el.Add(tr);
                rowIndex++;
            }
            return el;
        }

        // ---- styles.xml: Seitenlayout + Kopf-/Fußzeile -----------------------------------

        XDocument StylesXml()
        {
            // Standard-Absatzformat anlegen, damit der Leser Schriftgröße/-art immer vorfindet.
            var stylesRoot = new XElement(Office + "styles",
                new XElement(Style + "default-style", new XAttribute(Style + "family", "paragraph"),
                    new XElement(Style + "text-properties", new XAttribute(Style + "font-name", s.DefaultFont),
                        new XAttribute(Fo + "font-family", s.DefaultFont), new XAttribute(Fo + "font-size", Pt(s.DefaultFontSize)),
                        new XAttribute(Fo + "language", "de"), new XAttribute(Fo + "country", "DE"))),
                ParagraphStyle("Standard", "Standard", null, Units.DipToPoints(s.DefaultFontSize), false, false, "#000000", 0, 8),
                ParagraphStyle("Title", "Titel", "Standard", 28, false, false, "#1f2a44", 0, 4, font: "Calibri Light"),
                ParagraphStyle("Subtitle", "Untertitel", "Standard", 15, false, false, "#5a5a5a", 0, 8),
                ParagraphStyle("Heading_20_1", "Überschrift 1", "Standard", 16, false, false, "#2f5496", 12, 4, 1, "Calibri Light"),
                ParagraphStyle("Heading_20_2", "Überschrift 2", "Standard", 13, false, false, "#2f5496", 6, 3, 2, "Calibri Light"),
                ParagraphStyle("Heading_20_3", "Überschrift 3", "Standard", 12, false, false, "#1f3763", 4, 2, 3, "Calibri Light"),
                ParagraphStyle("Heading_20_4", "Überschrift 4", "Standard", 11, false, true, "#2f5496", 4, 2, 4, "Calibri Light"),
                ParagraphStyle("Quotations", "Zitat", "Standard", 11, false, true, "#404040", 10, 8),
                ParagraphStyle("Preformatted_20_Text", "Code", "Standard", 10, false, false, "#1e293b", 2, 2, font: "Consolas"),
                ParagraphStyle("Header", "Kopfzeile", "Standard", Units.DipToPoints(s.HeaderFooterFontSize), false, false, "#404040", 0, 0),
                ParagraphStyle("Footer", "Fußzeile", "Standard", Units.DipToPoints(s.HeaderFooterFontSize), false, false, "#404040", 0, 0));

            // The single page layout pm1 takes its size, orientation and margins from the
            // settings. The master page refers to it by that name.
            var pageLayout = new XElement(Style + "page-layout", new XAttribute(Style + "name", "pm1"),
                new XElement(Style + "page-layout-properties",
                    new XAttribute(Fo + "page-width", Cm(s.PageWidth)), new XAttribute(Fo + "page-height", Cm(s.PageHeight)),
                    new XAttribute(Style + "print-orientation", s.Landscape ? "landscape" : "portrait"),
                    new XAttribute(Fo + "margin-top", Cm(s.MarginTop)), new XAttribute(Fo + "margin-bottom", Cm(s.MarginBottom)),
                    new XAttribute(Fo + "margin-left", Cm(s.MarginLeft)), new XAttribute(Fo + "margin-right", Cm(s.MarginRight))));

            // The master page is named Standard, and a header or footer is added only when its
            // text is not blank.
            var master = new XElement(Style + "master-page", new XAttribute(Style + "name", "Standard"),
                new XAttribute(Style + "page-layout-name", "pm1"));
            if (s.HeaderText.Trim().Length > 0)
                master.Add(new XElement(Style + "header", HeaderFooter(s.HeaderText, s.HeaderAlign, "Header")));
            if (s.FooterText.Trim().Length > 0)
                master.Add(new XElement(Style + "footer", HeaderFooter(s.FooterText, s.FooterAlign, "Footer")));

            // The automatic styles here hold the page layout and three alignment variants HFL, HFC
            // and HFR. All three derive from Header and serve both header and footer lines.
            return new XDocument(new XElement(Office + "document-styles", Namespaces(), new XAttribute(Office + "version", "1.3"),
                stylesRoot,
                new XElement(Office + "automatic-styles",
                    pageLayout,
                    new XElement(Style + "style", new XAttribute(Style + "name", "HFL"), new XAttribute(Style + "family", "paragraph"),
                        new XAttribute(Style + "parent-style-name", "Header"),
                        new XElement(Style + "paragraph-properties", new XAttribute(Fo + "text-align", "start"))),
                    new XElement(Style + "style", new XAttribute(Style + "name", "HFC"), new XAttribute(Style + "family", "paragraph"),
                        new XAttribute(Style + "parent-style-name", "Header"),
                        new XElement(Style + "paragraph-properties", new XAttribute(Fo + "text-align", "center"))),
                    new XElement(Style + "style", new XAttribute(Style + "name", "HFR"), new XAttribute(Style + "family", "paragraph"),
                        new XAttribute(Style + "parent-style-name", "Header"),
                        new XElement(Style + "paragraph-properties", new XAttribute(Fo + "text-align", "end")))),
                new XElement(Office + "master-styles", master)));
        }

        /// <summary>Kopf-/Fußzeilentext: <c>{SEITE}</c> → Seitenzahl, <c>{SEITEN}</c> → Seitenanzahl,
        /// <c>{DATUM}</c>/<c>{DATEI}</c> ersetzt.</summary>
        static IEnumerable<XElement> HeaderFooter(string text, HeaderFooterAlign align, string kind)
        {
            // Center maps to HFC, Right to HFR, and any other alignment to HFL.
            var style = align == HeaderFooterAlign.Center ? "HFC" : align == HeaderFooterAlign.Right ? "HFR" : "HFL";
            // Each line becomes its own paragraph, and carriage returns are removed first.
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                var p = new XElement(Text + "p", new XAttribute(Text + "style-name", style));
                var pos = 0;
                // Placeholders match case-insensitively. For example, "Seite {SEITE} von {SEITEN}"
                // gives the text "Seite ", a page-number field, the text " von " and a page-count
                // field.
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(line, @"\{(SEITE|SEITEN|DATUM|DATEI)\}", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // Literal text before each match is copied unchanged.
                    if (m.Index > pos) p.Add(new XText(line[pos..m.Index]));
                    // The fields carry fixed cached content: "1", today's date as dd.MM.yyyy, or
                    // "Datei".
                    p.Add(m.Groups[1].Value.ToUpperInvariant() switch
                    {
                        "SEITE" => new XElement(Text + "page-number", new XAttribute(Text + "select-page", "current"), "1"),
                        "SEITEN" => new XElement(Text + "page-count", "1"),
                        "DATUM" => new XElement(Text + "date", DateTime.Today.ToString("dd.MM.yyyy")),
                        _ => new XElement(Text + "file-name", "Datei"),
                    });
                    pos = m.Index + m.Length;
                }
                // Writes the text after the last placeholder.
                if (pos < line.Length) p.Add(new XText(line[pos..]));
                yield return p;
            }
        }

        /// <summary>
        /// The author is written as both the initial creator and the creator. The date is UTC,
        /// formatted without a zone suffix.
        /// </summary>
        XDocument MetaXml() => new(new XElement(Office + "document-meta", Namespaces(), new XAttribute(Office + "version", "1.3"),
            new XElement(Office + "meta",
                new XElement(Meta + "generator", "RalsaTia"),
                new XElement(Dc + "title", s.Title),
                new XElement(Dc + "subject", s.Subject),
                new XElement(Meta + "initial-creator", s.Author),
                new XElement(Dc + "creator", s.Author),
                new XElement(Meta + "keyword", s.Keywords),
                new XElement(Dc + "date", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss")))));

        /// <summary>
        /// Builds a named paragraph style with margins and font size in points. A non-zero outline
        /// becomes default-outline-level, which the reader turns back into a heading level.
        /// </summary>
        internal static XElement ParagraphStyle(string name, string display, string? parent, double sizePt, bool bold, bool italic, string color,
            double before, double after, int outline = 0, string? font = null)
        {
            var e = new XElement(Style + "style", new XAttribute(Style + "name", name), new XAttribute(Style + "display-name", display),
                new XAttribute(Style + "family", "paragraph"));
            if (parent != null) e.Add(new XAttribute(Style + "parent-style-name", parent));
            if (outline > 0) e.Add(new XAttribute(Style + "default-outline-level", outline));
            // before and after are point values written with invariant culture.
            e.Add(new XElement(Style + "paragraph-properties", new XAttribute(Fo + "margin-top", before.ToString(CultureInfo.InvariantCulture) + "pt"),
                new XAttribute(Fo + "margin-bottom", after.ToString(CultureInfo.InvariantCulture) + "pt")));
            var tp = new XElement(Style + "text-properties",
                new XAttribute(Fo + "font-size", sizePt.ToString(CultureInfo.InvariantCulture) + "pt"),
                new XAttribute(Fo + "color", color));
            if (bold) tp.Add(new XAttribute(Fo + "font-weight", "bold"));
            if (italic) tp.Add(new XAttribute(Fo + "font-style", "italic"));
            // An explicit font sets both the style font name and the fo font family.
            if (font != null) tp.Add(new XAttribute(Style + "font-name", font), new XAttribute(Fo + "font-family", font));
            e.Add(tp);
            return e;
        }
    }

    // ===================================================================== reader

    /// <summary>Ein Format aus styles.xml: erbt über fo-Attribute-Vererbung (style:parent-style-name).</summary>
    private sealed class StyleInfo
    {
        /// <summary>
        /// Name is the style:name attribute, and Parent is the parent-style name used to build the
        /// chain.
        /// </summary>
        public string Name = "";
        public string? Parent;
        /// <summary>
        /// Source keeps the whole element, so that family-specific properties such as column widths
        /// can still be read.
        /// </summary>
        public XElement? Source;
        public XElement? Para;
        public XElement? TextProps;
        /// <summary>
        /// Zero means the style declares no outline level.
        /// </summary>
        public int Outline;
    }

    private sealed class OdtReader(ZipArchive zip)
    {
        readonly ZipArchive _zip = zip;
        readonly Dictionary<string, StyleInfo> _styles = [];
        readonly Dictionary<string, XElement> _listStyles = [];
        /// <summary>
        /// Starts from default settings; the file overwrites only the values it provides.
        /// </summary>
        readonly DocumentSettings _settings = new();
        /// <summary>
        /// Non-fatal notes collected while reading and passed on in the result.
        /// </summary>
        readonly List<string> _warnings = [];

        XDocument? Load(string name)
        {
            // A missing part returns null, and the caller decides whether that is allowed.
            var e = _zip.GetEntry(name);
            if (e == null) return null;
            using var s = e.Open();
            return XDocument.Load(s);
        }

        public DocumentReadResult Read()
        {
            // styles.xml is optional, while content.xml is required and its absence raises
            // InvalidDataException.
            var stylesXml = Load("styles.xml");
            var contentXml = Load("content.xml") ?? throw new InvalidDataException("Die Datei ist kein gültiges OpenDocument (content.xml fehlt).");

            if (stylesXml != null)
            {
                // Named styles are collected before automatic ones, and content.xml's automatic
                // styles last. A later style with the same name replaces an earlier one.
                CollectStyles(stylesXml.Root?.Element(Office + "styles"));
                CollectStyles(stylesXml.Root?.Element(Office + "automatic-styles"));
                ReadPageLayout(stylesXml);
                // Standardschrift aus dem default-style für Absätze.
                var def = stylesXml.Root?.Element(Office + "styles")?
                    .Elements(Style + "default-style").FirstOrDefault(d => (string?)d.Attribute(Style + "family") == "paragraph");
                var textProps = def?.Element(Style + "text-properties");
                if ((string?)textProps?.Attribute(Style + "font-name") is { } fn)
                    _settings.DefaultFont = fn;
                if ((string?)textProps?.Attribute(Fo + "font-size") is { } fs)
                    _settings.DefaultFontSize = ParseLength(fs, _settings.DefaultFontSize);
            }
            CollectStyles(contentXml.Root?.Element(Office + "automatic-styles"));

            // dc:creator is preferred over meta:initial-creator, and missing fields become empty
            // strings.
            var meta = Load("meta.xml")?.Root?.Element(Office + "meta");
            _settings.Title = (string?)meta?.Element(Dc + "title") ?? "";
            _settings.Author = (string?)meta?.Element(Dc + "creator") ?? (string?)meta?.Element(Meta + "initial-creator") ?? "";
            _settings.Subject = (string?)meta?.Element(Dc + "subject") ?? "";
            _settings.Keywords = (string?)meta?.Element(Meta + "keyword") ?? "";

            var doc = FlowFactory.CreateDocument(_settings);
            // Any blocks CreateDocument supplies are removed before the file's content is added.
            doc.Blocks.Clear();
            if (contentXml.Root?.Element(Office + "body")?.Element(Office + "text") is { } text)
                ReadBlocks(text.Elements(), doc.Blocks, 0);
            // An empty body still yields one paragraph.
            if (doc.Blocks.Count == 0) doc.Blocks.Add(FlowFactory.CreateParagraph(_settings));

            var result = new DocumentReadResult { Document = doc, Settings = _settings };
            result.Warnings.AddRange(_warnings);
            return result;
        }

        void CollectStyles(XElement? container)
        {
            if (container == null) return;
            // Elements without a style:name are skipped.
            foreach (var s in container.Elements(Style + "style"))
            {
                var name = (string?)s.Attribute(Style + "name");
                if (name == null) continue;
                _styles[name] = new StyleInfo
                {
                    Name = name, Parent = (string?)s.Attribute(Style + "parent-style-name"), Source = s,
                    Para = s.Element(Style + "paragraph-properties"), TextProps = s.Element(Style + "text-properties"),
                    Outline = (int?)s.Attribute(Style + "default-outline-level") ?? 0,
                };
            }
            // List styles are stored separately by name for ReadList.
            foreach (var l in container.Elements(Text + "list-style"))
            {
                var name = (string?)l.Attribute(Style + "name");
                if (name != null) _listStyles[name] = l;
            }
        }

        void ReadPageLayout(XDocument styles)
        {
            // Only the first master page is read, and its layout is looked up by name among
            // styles.xml's automatic styles.
            var master = styles.Root?.Element(Office + "master-styles")?.Elements(Style + "master-page").FirstOrDefault();
            var layoutName = (string?)master?.Attribute(Style + "page-layout-name");
            var layout = styles.Root?.Element(Office + "automatic-styles")?
                .Elements(Style + "page-layout").FirstOrDefault(l => (string?)l.Attribute(Style + "name") == layoutName);
            var props = layout?.Element(Style + "page-layout-properties");
            if (props != null)
            {
                // Each dimension falls back to its current value when the attribute is missing or
                // cannot be parsed.
                _settings.PageWidth = ParseLength((string?)props.Attribute(Fo + "page-width"), _settings.PageWidth);
                _settings.PageHeight = ParseLength((string?)props.Attribute(Fo + "page-height"), _settings.PageHeight);
                _settings.MarginTop = ParseLength((string?)props.Attribute(Fo + "margin-top"), _settings.MarginTop);
                _settings.MarginBottom = ParseLength((string?)props.Attribute(Fo + "margin-bottom"), _settings.MarginBottom);
                _settings.MarginLeft = ParseLength((string?)props.Attribute(Fo + "margin-left"), _settings.MarginLeft);
                _settings.MarginRight = ParseLength((string?)props.Attribute(Fo + "margin-right"), _settings.MarginRight);
            }
            // Header and footer are flattened back to placeholder text, and their alignment comes
            // from the first paragraph's style.
            _settings.HeaderText = FlatText(master?.Element(Style + "header"));
            _settings.FooterText = FlatText(master?.Element(Style + "footer"));
            _settings.HeaderAlign = HeaderFooterAlignment(master?.Element(Style + "header"), _settings.HeaderAlign);
            _settings.FooterAlign = HeaderFooterAlignment(master?.Element(Style + "footer"), _settings.FooterAlign);
        }

        /// <summary>The inverse of HeaderFooter's HFL/HFC/HFR: the alignment of the first paragraph's style.</summary>
        HeaderFooterAlign HeaderFooterAlignment(XElement? el, HeaderFooterAlign current) =>
            (string?)el?.Element(Text + "p")?.Attribute(Text + "style-name") is { } name && _styles.TryGetValue(name, out var st)
                ? (string?)st.Para?.Attribute(Fo + "text-align") switch
                {
                    "start" or "left" => HeaderFooterAlign.Left, "center" => HeaderFooterAlign.Center, "end" or "right" => HeaderFooterAlign.Right, _ => current,
                }
                : current;

        /// <summary>
        /// Reverses HeaderFooter: paragraphs are joined with "\n", and the four field elements
        /// become {SEITE}, {SEITEN}, {DATUM} and {DATEI}. Other elements contribute their text
        /// value.
        /// </summary>
        static string FlatText(XElement? el) =>
            el == null ? "" : string.Join("\n", el.Elements(Text + "p").Select(p => string.Concat(p.Nodes().Select(n =>
                n is XText t ? t.Value : n is XElement e && e.Name == Text + "page-number" ? "{SEITE}" :
                n is XElement e2 && e2.Name == Text + "page-count" ? "{SEITEN}" :
                n is XElement e3 && e3.Name == Text + "date" ? "{DATUM}" :
                n is XElement e4 && e4.Name == Text + "file-name" ? "{DATEI}" :
                n is XElement e5 ? e5.Value : ""))));

        /// <summary>Stil-Kette (erbende Formate), aus der untersten Basis nach unten.</summary>
        private IEnumerable<StyleInfo> Chain(string? name)
        {
            // Walks parent links, inserting each style at the front, so the result runs from the
            // root to the named style. For example, P3 with parent Standard gives [Standard, P3].
            var chain = new List<StyleInfo>();
            var visited = new HashSet<string>();
            // The visited set ends the walk on a cycle, and an unknown name ends it as well.
            while (name != null && visited.Add(name) && _styles.TryGetValue(name, out var s))
            {
                chain.Insert(0, s);
                name = s.Parent;
            }
            return chain;
        }

        void ApplyText(TextElement el, IEnumerable<XElement?> props)
        {
            // Properties are applied in chain order, so a more specific style overwrites values
            // set by its bases.
            foreach (var tp in props)
            {
                if (tp == null) continue;
                // The style font name is preferred over the fo family. Quotes are trimmed, and
                // Calibri and Arial are appended as fallbacks.
                if ((((string?)tp.Attribute(Style + "font-name")) ?? (string?)tp.Attribute(Fo + "font-family")) is { } font)
                    el.FontFamily = new FontFamily(font.Trim('\'') + ", Calibri, Arial");
                // Percentage sizes are skipped, and parsed sizes are kept at 1 DIP or more.
                if ((string?)tp.Attribute(Fo + "font-size") is { } fs && !fs.EndsWith('%'))
                    el.FontSize = Math.Max(1, ParseLength(fs, el.FontSize));
                // "bold" and numeric weights of 600 or more become Bold, and any other value
                // becomes Normal.
                if ((string?)tp.Attribute(Fo + "font-weight") is { } fw)
                    el.FontWeight = fw == "bold" || fw is "600" or "700" or "800" or "900" ? FontWeights.Bold : FontWeights.Normal;
                if ((string?)tp.Attribute(Fo + "font-style") is { } fst)
                    el.FontStyle = fst is "italic" or "oblique" ? FontStyles.Italic : FontStyles.Normal;
                // Colours are applied only when they are #rrggbb.
                if ((string?)tp.Attribute(Fo + "color") is { } col && TryHex(col, out var cv))
                    el.Foreground = FlowFactory.Brush(cv);
                if (el is Inline inl)
                {
                    // Works on a copy, so the existing collection is not modified. A style can add
                    // decorations here but never removes them.
                    var decos = inl.TextDecorations?.Clone() ?? [];
                    if ((string?)tp.Attribute(Style + "text-underline-style") is { } us && us != "none")
                        foreach (var d in TextDecorations.Underline) decos.Add(d);
                    if ((string?)tp.Attribute(Style + "text-line-through-style") is { } ls && ls != "none")
                        foreach (var d in TextDecorations.Strikethrough) decos.Add(d);
                    if (decos.Count > 0) inl.TextDecorations = decos;
                    if ((string?)tp.Attribute(Style + "text-position") is { } tpos)
                    {
                        // A value starting with "super" gives superscript. A value starting with
                        // "sub" or with a negative offset gives subscript.
                        if (tpos.StartsWith("super")) inl.BaselineAlignment = BaselineAlignment.Superscript;
                        else if (tpos.StartsWith("sub") || tpos.StartsWith("-")) inl.BaselineAlignment = BaselineAlignment.Subscript;
                    }
                    if ((string?)tp.Attribute(Fo + "background-color") is { } bgc && TryHex(bgc, out var bgv))
                        inl.Background = FlowFactory.Brush(bgv);
                }
            }
        }

        static bool TryHex(string s, out uint rgb)
        {
            // Accepts only "#rrggbb"; for example, "#2f5496" gives 0x2F5496. Anything else returns
            // false with rgb set to 0.
            rgb = 0;
            return s.StartsWith('#') && s.Length == 7 && uint.TryParse(s[1..], System.Globalization.NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out rgb);
        }

        void ReadBlocks(IEnumerable<XElement> elements, BlockCollection target, int listLevel)
        {
            var wasPageBreak = false;
            // Paragraphs and headings, lists, tables, and sections or indexes are handled; any
            // other element is ignored. Sections and indexes are read inline, preferring the index
            // body when one exists.
            foreach (var e in elements)
            {
                if (e.Name == Text + "p" || e.Name == Text + "h")
                {
                    var p = ReadParagraph(e, out var pagebreakBefore);
                    // A page break before the first block is dropped, so a document or cell never
                    // starts with a break block.
                    if (pagebreakBefore && target.Count > 0)
                        target.Add(FlowFactory.CreatePageBreak());
                    if (wasPageBreak)
                    {
                        target.Add(FlowFactory.CreatePageBreak());
                        wasPageBreak = false;
                    }
                    target.Add(p);
                }
                else if (e.Name == Text + "list") target.Add(ReadList(e, (string?)e.Attribute(Text + "style-name"), 1));
                else if (e.Name == TableNs + "table") target.Add(ReadTable(e));
                else if (e.Name == Text + "section" || e.Name == Text + "index-body" || e.Name.LocalName.EndsWith("-index"))
                    ReadBlocks((e.Element(Text + "index-body") ?? e).Elements(), target, listLevel);
            }
        }

        Paragraph ReadParagraph(XElement e, out bool breakBefore)
        {
            var p = new Paragraph();
            breakBefore = false;
            var styleName = (string?)e.Attribute(Text + "style-name");
            // The chain is ordered from the root style down to the paragraph's own style.
            var chain = Chain(styleName).ToList();
            var outline = e.Name == Text + "h"
                ? ((int?)e.Attribute(Text + "outline-level") ?? chain.Select(c => c.Outline).LastOrDefault(o => o > 0)) : 0;
            // Levels 4 and above all map to Heading4.
            string? standard = outline switch { 1 => "Heading1", 2 => "Heading2", 3 => "Heading3", >= 4 => "Heading4", _ => null };
            if (standard == null)
            {
                var names = chain.Select(c => c.Name).ToList();
                // Without an outline, the chain's style names decide between Title, Subtitle,
                // Quote and Code.
                standard = names.Contains("Title") ? "Title" : names.Contains("Subtitle") ? "Subtitle" :
                    names.Contains("Quotations") ? "Quote" : names.Contains("Preformatted_20_Text") ? "Code" : null;
            }
            // The app style is applied first, so the paragraph properties read below override it.
            if (standard != null) FlowFactory.ApplyStyle(p, FlowFactory.FindStyle(standard), _settings);

            // Absatz-Format aus der Kette (unterste Basis zuerst).
            double spaceBefore = 0, spaceAfter = Units.PointsToDip(8), indL = 0, indR = 0, indent = 0;
            // Spacing starts at 0 before and 8 pt after, and each style in the chain replaces only
            // the values it specifies.
            foreach (var c in chain)
            {
                if (c.Para is not { } pp) continue;
                if ((string?)pp.Attribute(Fo + "text-align") is { } al)
                    p.TextAlignment = al switch { "center" => TextAlignment.Center, "end" or "right" => TextAlignment.Right, "justify" => TextAlignment.Justify, _ => TextAlignment.Left };
                spaceBefore = ParseLength((string?)pp.Attribute(Fo + "margin-top"), spaceBefore);
                spaceAfter = ParseLength((string?)pp.Attribute(Fo + "margin-bottom"), spaceAfter);
                indL = ParseLength((string?)pp.Attribute(Fo + "margin-left"), indL);
                indR = ParseLength((string?)pp.Attribute(Fo + "margin-right"), indR);
                indent = ParseLength((string?)pp.Attribute(Fo + "text-indent"), indent);
                // A page break counts only when it is set on the paragraph's own style, which is
                // the last element of the chain.
                if ((string?)pp.Attribute(Fo + "break-before") == "page" && c == chain[^1])
                    breakBefore = true;
                if ((string?)pp.Attribute(Fo + "background-color") is { } bgc && TryHex(bgc, out var bgv))
                    p.Background = FlowFactory.Brush(bgv);
                if ((string?)pp.Attribute(Fo + "keep-with-next") == "always")
                    p.KeepWithNext = true;
            }
            // Negative margins are clamped to zero, but a negative text indent is kept.
            p.Margin = new Thickness(Math.Max(0, indL), Math.Max(0, spaceBefore), Math.Max(0, indR), Math.Max(0, spaceAfter));
            if (indent != 0) p.TextIndent = indent;
            // Zeichenformat aus der Kette (Basis zuerst); der Standardstil wird nicht zusätzlich angewendet.
            ApplyText(p, chain.Where(c => c.Name is not ("Standard" or "Default")).Select(c => c.TextProps));

            // Inline content is read after the paragraph formatting, so spans can override it.
            ReadInlines(e.Nodes(), p.Inlines);
            return p;
        }

        void ReadInlines(IEnumerable<XNode> nodes, InlineCollection target)
        {
            foreach (var node in nodes)
                switch (node)
                {
                    case XText t:
                        // Any whitespace run, including newlines, collapses to one space, while
                        // explicit spacing comes from text:s. A whitespace-only node still adds a
                        // single-space run.
                        var txt = System.Text.RegularExpressions.Regex.Replace(t.Value, @"\s+", " ");
                        if (txt.Length > 0)
                            target.Add(new Run(txt));
                        break;
                    case XElement el:
                        if (el.Name == Text + "span")
                        {
                            var span = new Span();
                            // A span gets the formatting from its own style chain and nests its
                            // content.
                            ApplyText(span, Chain((string?)el.Attribute(Text + "style-name")).Select(c => c.TextProps));
                            ReadInlines(el.Nodes(), span.Inlines);
                            target.Add(span);
                        }
                        else if (el.Name == Text + "s") target.Add(new Run(new string(' ', Math.Clamp((int?)el.Attribute(Text + "c") ?? 1, 1, 1024))));
                        else if (el.Name == Text + "tab") target.Add(new Run("\t"));
                        else if (el.Name == Text + "line-break") target.Add(new LineBreak());
                        else if (el.Name == Text + "a")
                        {
                            // Only an absolute URI becomes a hyperlink with the fixed link colour
                            // and underline. Otherwise the link's content is added as plain
                            // inlines.
                            var href = (string?)el.Attribute(XLink + "href");
                            if (href != null && Uri.TryCreate(href, UriKind.Absolute, out var uri))
                            {
                                var hl = new Hyperlink { NavigateUri = uri, Foreground = FlowFactory.Brush(0x0563C1),
                                    TextDecorations = TextDecorations.Underline };
                                ReadInlines(el.Nodes(), hl.Inlines);
                                target.Add(hl);
                            }
                            else ReadInlines(el.Nodes(), target);
                        }
                        else if (el.Name == Draw + "frame")
                        {
                            var href = (string?)el.Element(Draw + "image")?.Attribute(XLink + "href");
                            // The href is resolved as a zip entry name after leading dots and
                            // slashes are stripped.
                            var entry = href == null ? null : _zip.GetEntry(href.TrimStart('.', '/'));
                            if (entry != null)
                            {
                                using var s = entry.Open(); using var ms = new MemoryStream(); s.CopyTo(ms);
                                var data = ms.ToArray();
                                // The content type is guessed from the bytes. A missing width or
                                // height parses to 0.
                                target.Add(FlowFactory.CreateImage(data, FlowFactory.GuessContentType(data),
                                    ParseLength((string?)el.Attribute(Svg + "width")), ParseLength((string?)el.Attribute(Svg + "height"))));
                            }
                            else if (el.Element(Draw + "text-box") != null) _warnings.Add("Textrahmen werden nicht angezeigt.");
                        }
                        else if (el.Name == Text + "note") { }
                        else if (el.Name.Namespace == Text && el.Name.LocalName is "page-number" or "date" or "time" or "author-name" or "title")
                            target.Add(new Run(el.Value)); // Feld-Cache
                        else if (el.Name.Namespace != Office)
                            ReadInlines(el.Nodes(), target);
                        // Notes are skipped, and field elements keep their cached text. Any other
                        // element outside the office namespace is unwrapped to its children.
                        break;
                }
        }

        List ReadList(XElement e, string? styleName, int level)
        {
            // Without a matching list style or level, the list uses disc bullets.
            var l = new List { MarkerStyle = TextMarkerStyle.Disc };
            if (styleName != null && _listStyles.TryGetValue(styleName, out var ls))
            {
                // The level style is chosen by the text:level attribute that matches the current
                // nesting depth.
                var lvl = ls.Elements().FirstOrDefault(x => (int?)x.Attribute(Text + "level") == level);
                if (lvl?.Name == Text + "list-level-style-number")
                {
                    // Letter and Roman formats are mapped. An empty format gives no marker, and
                    // any other value gives Decimal.
                    l.MarkerStyle = (string?)lvl.Attribute(Style + "num-format") switch
                    {
                        "a" => TextMarkerStyle.LowerLatin, "A" => TextMarkerStyle.UpperLatin,
                        "i" => TextMarkerStyle.LowerRoman, "I" => TextMarkerStyle.UpperRoman, "" => TextMarkerStyle.None,
                        _ => TextMarkerStyle.Decimal,
                    };
                    // The start value is at least 1.
                    l.StartIndex = Math.Max(1, (int?)lvl.Attribute(Text + "start-value") ?? 1);
                }
                else if (lvl != null)
                    l.MarkerStyle = (string?)lvl.Attribute(Text + "bullet-char") switch
                    {
                        "◦" or "○" => TextMarkerStyle.Circle, "▪" or "■" => TextMarkerStyle.Square, _ => TextMarkerStyle.Disc,
                    };
            }
            // All list headers are read before list items, whatever their order in the file.
            foreach (var li in e.Elements(Text + "list-header").Concat(e.Elements(Text + "list-item")))
            {
                var item = new ListItem();
                foreach (var b in li.Elements())
                {
                    if (b.Name == Text + "p" || b.Name == Text + "h")
                    {
                        var p = ReadParagraph(b, out _);
                        // The left margin is cleared and the bottom margin is capped at 4 DIP,
                        // because the list supplies the indent and spacing.
                        p.Margin = new Thickness(0, p.Margin.Top, p.Margin.Right, Math.Min(p.Margin.Bottom, 4)); // Abstand sitzt an der Liste
                        item.Blocks.Add(p);
                    }
                    else if (b.Name == Text + "list") item.Blocks.Add(ReadList(b, (string?)b.Attribute(Text + "style-name") ?? styleName, level + 1));
                }
                // An item with no readable paragraphs or lists still gets an empty paragraph.
                if (item.Blocks.Count == 0) item.Blocks.Add(new Paragraph());
                l.ListItems.Add(item);
            }
            return l;
        }

        Table ReadTable(XElement e)
        {
            var t = new Table { CellSpacing = 0 };
            // Columns are read when they are direct children or inside table:columns.
            foreach (var c in e.Descendants(TableNs + "table-column").Where(c => c.Parent == e || c.Parent?.Parent == e && c.Parent.Name == TableNs + "table-columns"))
            {
                // A repeat count is clamped to 1–64 columns.
                var rep = Math.Clamp((int?)c.Attribute(TableNs + "number-columns-repeated") ?? 1, 1, 64);
                double width = 0;
                if ((string?)c.Attribute(TableNs + "style-name") is { } styleName && _styles.TryGetValue(styleName, out var cs))
                    width = ParseLength((string?)cs.Source?.Element(Style + "table-column-properties")?.Attribute(Style + "column-width"));
                for (var i = 0; i < rep; i++)
                    t.Columns.Add(new TableColumn { Width = width > 0 ? new GridLength(width) : GridLength.Auto });
            }
            var group = new TableRowGroup();
            t.RowGroups.Add(group);
            // Header rows come first, as they stand before the body rows in the file.
            foreach (var row in e.Elements(TableNs + "table-header-rows").Elements(TableNs + "table-row").Concat(e.Elements(TableNs + "table-row")))
            {
                var tr = new TableRow();
                // Only table-cell elements become cells; covered cells are skipped because the
                // spans on the covering cell fill their place.
                foreach (var c in row.Elements(TableNs + "table-cell"))
                {
                    var cell = new TableCell
                    {
                        ColumnSpan = Math.Max(1, (int?)c.Attribute(TableNs + "number-columns-spanned") ?? 1),
                        RowSpan = Math.Max(1, (int?)c.Attribute(TableNs + "number-rows-spanned") ?? 1),
                        Padding = new Thickness(5, 2, 5, 2), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5),
                    };
                    // Cell content is read like body content, so lists and nested tables are
                    // allowed.
                    ReadBlocks(c.Elements(), cell.Blocks, 0);
                    if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                    // Vertical paragraph margins are cleared so that cell rows stay compact.
                    foreach (var par in cell.Blocks.OfType<Paragraph>()) par.Margin = new Thickness(par.Margin.Left, 0, par.Margin.Right, 0);
                    tr.Cells.Add(cell);
                }
                group.Rows.Add(tr);
            }
            return t;
        }
    }
}

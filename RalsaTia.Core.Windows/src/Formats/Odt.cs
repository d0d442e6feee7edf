/*
 * Converts between a WPF FlowDocument with its DocumentSettings and a zipped OpenDocument Text
 * package, in both directions. The writer first walks the blocks and inlines into content.xml,
 * collecting automatic styles, list styles and embedded pictures as it goes. Only after that pass
 * does it build the zip: styles.xml holds page layout, named paragraph styles and header/footer,
 * meta.xml holds the settings' metadata, and a manifest lists the XML parts and pictures. The
 * reader gathers every named style from styles.xml and content.xml, reads page layout,
 * header/footer and metadata into fresh settings, then rebuilds blocks and inlines by resolving
 * each element's style chain. Both halves share the paragraph Tag names, the header/footer
 * placeholders and the HFL/HFC/HFR alignment styles, and rely on them to round-trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using RalsaTia.Core.Docx;
using RalsaTia.Core.Model;
using WA = System.Windows.Controls;
using W = System.Windows;

namespace RalsaTia.Core.Formats;

/// <summary>OpenDocument-Text (.odt) im ODF-1.3-Kernstil.</summary>
public static class Odt
{
    /// <summary>
    /// The same XNamespace values name elements on both sides, so a reader test such as Text + "p"
    /// only matches elements in exactly these URIs.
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

    /// <summary>
    /// Cm converts DIP through Units.DipToMm divided by 10 and prints up to three decimals in the
    /// invariant culture, so the decimal mark is a dot on any locale; Pt does the same in points
    /// with two decimals.
    /// </summary>
    static string Cm(double dip) => (Units.DipToMm(dip) / 10).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "cm";
    static string Pt(double dip) => Units.DipToPoints(dip).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "pt";
    /// <summary>
    /// Lowercase #rrggbb with the alpha channel dropped, so a half-transparent brush is written as
    /// its opaque colour; R=255, G=0, B=128 gives "#ff0080".
    /// </summary>
    static string Hex(System.Windows.Media.Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

    #region Write

    /// <summary>Liest eine ODF-Längenangabe (cm, mm, in, pt, pc, px) und liefert sie in DIP.</summary>
    internal static double ParseLength(string s, double fallback = 0)
    {
        // Null, empty or blank input returns the fallback, so callers can pass an absent attribute
        // directly and keep their previous value.
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        s = s.Trim();
        // The unit is whatever follows the leading run of digits, signs and dots: for "1.5cm" u is
        // "cm" and s[..^2] leaves "1.5" to parse.
        var u = new string(s.SkipWhile(c => char.IsDigit(c) || c is '+' or '-' or '.').ToArray());
        // An unparsable number also returns the fallback.
        if (!double.TryParse(s[..^u.Length], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v)) return fallback;
        // A bare number has an empty unit and, like "%" or any unlisted unit, yields the fallback
        // rather than being taken as DIP; only "px" passes the value through, and inches use 96
        // DIP each, so "2in" gives 192.
        return u switch
        {
            "cm" => Units.CmToDip(v),
            "mm" => Units.MmToDip(v),
            "in" or "inch" => v * 96,
            "pt" => Units.PointsToDip(v),
            "pc" => Units.PointsToDip(v * 12),
            "px" => v,
            _ => fallback,
        };
    }

    /// <summary>
    /// A new OdtWriter is made per call because it accumulates style names, counters and pictures
    /// during the pass and never resets them.
    /// </summary>
    public static byte[] Write(FlowDocument doc, DocumentSettings s) => new OdtWriter(s).Write(doc);

    /// <summary>
    /// State of one write pass: naming counters, the automatic-style cache and the pictures to
    /// embed, all filled while walking the document.
    /// </summary>
    sealed class OdtWriter(DocumentSettings s)
    {
        readonly DocumentSettings _s = s;
        /// <summary>
        /// _listCount names list styles L1, L2 and so on, _tableCount names tables Tabelle1,
        /// Tabelle2 and so on; both only grow.
        /// </summary>
        int _listCount, _tableCount;
        /// <summary>
        /// Maps a key made of family, parent and the serialized property elements to the generated
        /// style name, so identical formatting shares one automatic style instead of one per
        /// paragraph or run.
        /// </summary>
        readonly Dictionary<string, string> _autoStyles = [];
        /// <summary>
        /// Automatic style elements in creation order, list styles included; they end up under
        /// office:automatic-styles in content.xml.
        /// </summary>
        readonly List<XElement> _autoStyleElements = [];
        /// <summary>
        /// Pictures met while writing, with their zip path and content type; ImageFrame appends,
        /// Write stores them and lists them in the manifest.
        /// </summary>
        readonly List<(string path, byte[] data, string contentType)> _pictures = [];

        public byte[] Write(FlowDocument doc)
        {
            // The body is built before anything else because WriteBlocks fills _autoStyleElements
            // and _pictures, and the automatic-styles element and the zip entries below only
            // contain what that pass collected.
            var body = new XElement(Office + "text");
            WriteBlocks(doc.Blocks, body);

            var content = new XDocument(new XElement(Office + "document-content",
                Namespaces(),
                new XAttribute(Office + "version", "1.3"),
                new XElement(Office + "automatic-styles", _autoStyleElements),
                new XElement(Office + "body", body)));

            // The archive is opened with leaveOpen true so the MemoryStream survives disposing it;
            // disposing the ZipArchive at the end of the inner using block completes the zip
            // before ms.ToArray reads the bytes.
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // mimetype muss erster Eintrag und unkomprimiert sein.
                var mime = zip.CreateEntry("mimetype", CompressionLevel.NoCompression);
                // UTF-8 without a byte order mark, so the entry contains only the media type text.
                using (var w = new StreamWriter(mime.Open(), new UTF8Encoding(false)))
                    w.Write("application/vnd.oasis.opendocument.text");

                // StylesXml and MetaXml read only the settings, so their order relative to the
                // body pass does not matter; only mimetype has to come first.
                Save(zip, "content.xml", content);
                Save(zip, "styles.xml", StylesXml());
                Save(zip, "meta.xml", MetaXml());
                foreach (var pic in _pictures)
                {
                    // Picture bytes are stored uncompressed under the Pictures/ path chosen in
                    // ImageFrame, the same path the draw:image href and the manifest line use.
                    using var en = zip.CreateEntry(pic.path, CompressionLevel.NoCompression).Open();
                    en.Write(pic.data);
                }

                // Lists the package root with the text media type, the three XML parts and one
                // line per picture with its content type; mimetype and the manifest itself are not
                // listed.
                var mf = new XElement(Manifest + "manifest",
                    new XAttribute(XNamespace.Xmlns + "manifest", Manifest),
                    new XAttribute(Manifest + "version", "1.3"),
                    new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "/"), new XAttribute(Manifest + "version", "1.3"),
                        new XAttribute(Manifest + "media-type", "application/vnd.oasis.opendocument.text")),
                    new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "content.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
                    new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "styles.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
                    new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "meta.xml"), new XAttribute(Manifest + "media-type", "text/xml")),
                    _pictures.Select(p => new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", p.path),
                        new XAttribute(Manifest + "media-type", p.contentType))));
                Save(zip, "META-INF/manifest.xml", new XDocument(mf));
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Shared prefix declarations for content, styles and meta, so all three serialize with the
        /// usual office:, style:, text: and other prefixes instead of generated ones.
        /// </summary>
        static object[] Namespaces() =>
        [
            new XAttribute(XNamespace.Xmlns + "office", Office),
            new XAttribute(XNamespace.Xmlns + "style", Style),
            new XAttribute(XNamespace.Xmlns + "text", Text),
            new XAttribute(XNamespace.Xmlns + "table", TableNs),
            new XAttribute(XNamespace.Xmlns + "draw", Draw),
            new XAttribute(XNamespace.Xmlns + "fo", Fo),
            new XAttribute(XNamespace.Xmlns + "xlink", XLink),
            new XAttribute(XNamespace.Xmlns + "svg", Svg),
            new XAttribute(XNamespace.Xmlns + "meta", Meta),
            new XAttribute(XNamespace.Xmlns + "dc", Dc),
        ];

        /// <summary>
        /// Each XML part is written with BOM-free UTF-8 and normal compression; the using
        /// declarations close the entry stream before the next entry is created, which a ZipArchive
        /// in Create mode needs since it allows only one open entry.
        /// </summary>
        static void Save(ZipArchive zip, string name, XDocument doc)
        {
            using var en = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            using var xw = XmlWriter.Create(en, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            doc.Save(xw);
        }

        /// <summary>
        /// Returns the automatic style name for these properties, creating the style on first use.
        /// The key joins the XML text of each property element (null adds nothing), so calls with
        /// equal attributes in equal order share a style. New names are a family prefix plus the
        /// cache size across all families: a first paragraph style is P1, a following text style
        /// T2, then a cell style C3. An empty parent means no parent-style-name attribute.
        /// </summary>
        string AutoStyle(string family, string parent, XElement paraProps, XElement textProps, XElement cellProps = null)
        {
            string key = family + "|" + parent + "|" + paraProps + "|" + textProps + "|" + cellProps;
            if (_autoStyles.TryGetValue(key, out string name)) return name;
            name = (family switch { "paragraph" => "P", "text" => "T", "table-cell" => "C", "table-column" => "co", _ => "S" }) + (_autoStyles.Count + 1);
            var st = new XElement(Style + "style", new XAttribute(Style + "name", name), new XAttribute(Style + "family", family));
            if (parent.Length > 0) st.Add(new XAttribute(Style + "parent-style-name", parent));
            if (paraProps != null) st.Add(paraProps);
            if (textProps != null) st.Add(textProps);
            if (cellProps != null) st.Add(cellProps);
            _autoStyleElements.Add(st);
            _autoStyles[key] = name;
            return name;
        }

        /// <summary>
        /// Maps the paragraph's Tag to a named style defined in StylesXml, falling back to Standard
        /// for any other Tag or none; ReadParagraph looks for these same names to restore Title,
        /// Subtitle, Quote and Code.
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
            _ => "Standard"
        };

        /// <summary>
        /// Appends ODF elements for each block in order; used both for the body and for table cell
        /// contents.
        /// </summary>
        void WriteBlocks(IEnumerable<Block> blocks, XElement target)
        {
            foreach (var block in blocks)
                switch (block)
                {
                    case Paragraph p:
                        target.Add(WriteParagraph(p));
                        break;
                    case List l:
                        target.Add(WriteList(l, null));
                        break;
                    case Table t:
                        target.Add(WriteTable(t));
                        break;
                    // Sections have no element of their own here; their blocks are written
                    // straight into the same target.
                    case Section sec:
                        WriteBlocks(sec.Blocks, target);
                        break;
                    case BlockUIContainer b:
                        // A page-break container emits nothing and only sets _breakNext; block
                        // images become a centred paragraph holding an inline frame; any other UI
                        // container is skipped.
                        if (FlowFactory.IsPageBreak(b))
                            _breakNext = true;
                        else if (b.Child is WA.Image im)
                        {
                            var pp = new XElement(Text + "p", new XAttribute(Text + "style-name",
                                AutoStyle("paragraph", "Standard", new XElement(Style + "paragraph-properties",
                                new XAttribute(Fo + "text-align", "center")), null)));
                            pp.Add(ImageFrame(im));
                            target.Add(pp);
                        }
                        break;
                }
        }

        /// <summary>
        /// Pending page break from a preceding page-break block; the next WriteParagraph consumes
        /// and clears it, even when that paragraph sits inside a list item or table cell.
        /// </summary>
        bool _breakNext;

        /// <summary>
        /// Gathers paragraph properties and the effective text properties into one automatic
        /// paragraph style whose parent is the Tag's named style, then writes the inlines into a
        /// text:h or text:p.
        /// </summary>
        XElement WriteParagraph(Paragraph p)
        {
            var pp = new XElement(Style + "paragraph-properties");
            // Left alignment is omitted so it is inherited; Right becomes "end", Center "center",
            // and any other value, in practice Justify, "justify".
            if (p.TextAlignment != TextAlignment.Left)
                pp.Add(new XAttribute(Fo + "text-align", p.TextAlignment switch
                { TextAlignment.Right => "end", TextAlignment.Center => "center", _ => "justify" }));
            double OrZero(double value) => double.IsNaN(value) ? 0 : value;
            // Top and bottom margins are always written, so a reader gets explicit values whatever
            // the parent style says; a NaN top becomes 0 and a NaN bottom 10.67 DIP.
            pp.Add(new XAttribute(Fo + "margin-top", Cm(OrZero(p.Margin.Top))),
                   new XAttribute(Fo + "margin-bottom", Cm(double.IsNaN(p.Margin.Bottom) ? 10.67 : p.Margin.Bottom)));
            // Left and right margins appear only when positive and the indent only when non-zero,
            // which keeps the cache key, and so the style count, small for plain paragraphs.
            if (OrZero(p.Margin.Left) > 0) pp.Add(new XAttribute(Fo + "margin-left", Cm(p.Margin.Left)));
            if (OrZero(p.Margin.Right) > 0) pp.Add(new XAttribute(Fo + "margin-right", Cm(p.Margin.Right)));
            if (OrZero(p.TextIndent) != 0) pp.Add(new XAttribute(Fo + "text-indent", Cm(p.TextIndent)));
            if (p.Background is System.Windows.Media.SolidColorBrush pbg)
                pp.Add(new XAttribute(Fo + "background-color", Hex(pbg.Color)));
            // The pending flag from a page-break block is merged with BreakPageBefore; it is
            // cleared below whether or not it applied here.
            if (p.BreakPageBefore || _breakNext)
                pp.Add(new XAttribute(Fo + "break-before", "page"));
            if (p.KeepWithNext)
                pp.Add(new XAttribute(Fo + "keep-with-next", "always"));
            _breakNext = false;
            // includeInherited is true, so the effective font, size, weight, style and colour are
            // written even when they come from the document; runs later write only what they set
            // locally.
            var tp = TextProps(p, true);
            string sn = AutoStyle("paragraph", ParentStyle(p), pp, tp);

            // Heading tags become text:h with an outline level, which ReadParagraph turns back
            // into Heading1 to Heading4.
            int outline = (p.Tag as string) switch { "Heading1" => 1, "Heading2" => 2, "Heading3" => 3, "Heading4" => 4, _ => 0 };
            XElement el = outline > 0
                ? new XElement(Text + "h", new XAttribute(Text + "style-name", sn), new XAttribute(Text + "outline-level", outline))
                : new XElement(Text + "p", new XAttribute(Text + "style-name", sn));
            WriteInlines(p.Inlines, el, p);
            return el;
        }

        /// <summary>
        /// Builds style:text-properties for an element. With includeInherited false, a property is
        /// written only when it has a local value on the element itself; with true, every effective
        /// value is written. Null is returned when nothing was added, which callers read as no span
        /// and no text properties.
        /// </summary>
        XElement TextProps(System.Windows.Documents.TextElement e, bool includeInherited)
        {
            bool Local(DependencyProperty dp) => includeInherited || e.ReadLocalValue(dp) != DependencyProperty.UnsetValue;
            var tp = new XElement(Style + "text-properties");
            // Only the first name of a family list is written: "Segoe UI, Arial" gives "Segoe UI".
            if (Local(System.Windows.Documents.TextElement.FontFamilyProperty) && e.FontFamily != null)
            {
                string font = e.FontFamily.Source.Split(',')[0].Trim();
                tp.Add(new XAttribute(Style + "font-name", font), new XAttribute(Fo + "font-family", font));
            }
            if (Local(System.Windows.Documents.TextElement.FontSizeProperty) && !double.IsNaN(e.FontSize))
                tp.Add(new XAttribute(Fo + "font-size", Pt(e.FontSize)));
            // SemiBold and heavier are written as bold, lighter weights as normal; numeric ODF
            // weights are never produced.
            if (Local(System.Windows.Documents.TextElement.FontWeightProperty))
                tp.Add(new XAttribute(Fo + "font-weight", e.FontWeight >= FontWeights.SemiBold ? "bold" : "normal"));
            // Any style other than Normal, Oblique included, is written as italic.
            if (Local(System.Windows.Documents.TextElement.FontStyleProperty))
                tp.Add(new XAttribute(Fo + "font-style", e.FontStyle != FontStyles.Normal ? "italic" : "normal"));
            if (Local(System.Windows.Documents.TextElement.ForegroundProperty) && e.Foreground is System.Windows.Media.SolidColorBrush fb)
                tp.Add(new XAttribute(Fo + "color", Hex(fb.Color)));
            // Decorations, baseline shift and background are inline properties, so paragraphs
            // never get them from here.
            if (e is Inline inl)
            {
                if (inl.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true)
                    tp.Add(new XAttribute(Style + "text-underline-style", "solid"),
                        new XAttribute(Style + "text-underline-width", "auto"),
                        new XAttribute(Style + "text-underline-color", "font-color"));
                if (inl.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true)
                    tp.Add(new XAttribute(Style + "text-line-through-style", "solid"));
                // Super- and subscript use a fixed "super 58%" or "sub 58%"; ApplyText only looks
                // at the leading word when reading them back.
                if (inl.BaselineAlignment == BaselineAlignment.Superscript) tp.Add(new XAttribute(Style + "text-position", "super 58%"));
                if (inl.BaselineAlignment == BaselineAlignment.Subscript) tp.Add(new XAttribute(Style + "text-position", "sub 58%"));
                if (inl.Background is System.Windows.Media.SolidColorBrush ibg)
                    tp.Add(new XAttribute(Fo + "background-color", Hex(ibg.Color)));
            }
            return tp.HasAttributes ? tp : null;
        }

        /// <summary>
        /// Appends inline content to target, recursing into links and spans; para is handed down
        /// unchanged.
        /// </summary>
        void WriteInlines(InlineCollection inlines, XElement target, Paragraph para)
        {
            foreach (var inline in inlines)
                switch (inline)
                {
                    // A run gets its own span only if it has local formatting or sits inside Bold,
                    // Italic or Underline; otherwise its text goes directly into target and
                    // inherits the paragraph style.
                    case Run r:
                    {
                        var tp = TextProps(r, false);
                        tp = MergeParents(r, tp);
                        var tgt = target;
                        if (tp != null)
                        {
                            var span = new XElement(Text + "span", new XAttribute(Text + "style-name", AutoStyle("text", "", null, tp)));
                            target.Add(span);
                            tgt = span;
                        }
                        AddText(tgt, r.Text);
                        break;
                    }
                    case LineBreak:
                        target.Add(new XElement(Text + "line-break"));
                        break;
                    // Hyperlink is matched before Span because it derives from Span; a link
                    // without NavigateUri is still written, with an empty href, and its inlines go
                    // inside text:a.
                    case Hyperlink h:
                    {
                        var a = new XElement(Text + "a",
                            new XAttribute(XLink + "type", "simple"),
                            new XAttribute(XLink + "href", h.NavigateUri?.ToString() ?? ""));
                        WriteInlines(h.Inlines, a, para);
                        target.Add(a);
                        break;
                    }
                    // Other spans, Bold, Italic and Underline included, are flattened: their
                    // children are written into the same target, and MergeParents carries their
                    // effect down to each run.
                    case Span sp:
                        WriteInlines(sp.Inlines, target, para);
                        break;
                    // From inline UI containers only images are written; any other child produces
                    // nothing.
                    case InlineUIContainer io when io.Child is WA.Image im:
                        target.Add(ImageFrame(im));
                        break;
                }
        }

        /// <summary>
        /// Walks up the run's parents while they are spans, noting Bold, Italic and Underline
        /// wrappers at any depth, also past a Hyperlink. The flags only fill attributes the run did
        /// not set locally, so a run with a local normal weight inside Bold stays normal.
        /// </summary>
        XElement MergeParents(Run r, XElement tp)
        {
            bool b = false, i = false, u = false;
            W.DependencyObject p = r.Parent;
            while (p is Span sp)
            {
                if (sp is Bold) b = true;
                if (sp is Italic) i = true;
                if (sp is System.Windows.Documents.Underline) u = true;
                p = sp.Parent;
            }
            if (!b && !i && !u) return tp;
            // A run with no local properties gets a fresh element here, so the wrapper formatting
            // alone still produces a span.
            tp ??= new XElement(Style + "text-properties");
            if (b && tp.Attribute(Fo + "font-weight") == null) tp.Add(new XAttribute(Fo + "font-weight", "bold"));
            if (i && tp.Attribute(Fo + "font-style") == null) tp.Add(new XAttribute(Fo + "font-style", "italic"));
            if (u && tp.Attribute(Style + "text-underline-style") == null)
                tp.Add(new XAttribute(Style + "text-underline-style", "solid"),
                       new XAttribute(Style + "text-underline-width", "auto"),
                       new XAttribute(Style + "text-underline-color", "font-color"));
            return tp;
        }

        /// <summary>
        /// Writes text into target, turning tabs into text:tab and newlines into text:line-break
        /// and dropping carriage returns. In a run of spaces the first stays as text and the rest
        /// become one text:s with their count, since ODF collapses repeated spaces in paragraph
        /// text, as ReadInlines does. Example: "a   b" gives "a ", text:s with c=2, then "b"; a
        /// single space stays ordinary text.
        /// </summary>
        static void AddText(XElement target, string text)
        {
            var sb = new StringBuilder();
            void Flush() { if (sb.Length > 0) { target.Add(new XText(sb.ToString())); sb.Clear(); } }
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\t') { Flush(); target.Add(new XElement(Text + "tab")); }
                else if (c == '\n') { Flush(); target.Add(new XElement(Text + "line-break")); }
                else if (c == ' ' && i + 1 < text.Length && text[i + 1] == ' ')
                {
                    int n = 0;
                    // Leaves i on the last space of the run, so the for loop continues with the
                    // character after it.
                    while (i + 1 < text.Length && text[i + 1] == ' ') { i++; n++; }
                    sb.Append(' '); Flush();
                    target.Add(new XElement(Text + "s", new XAttribute(Text + "c", n)));
                }
                else if (c != '\r') sb.Append(c);
            }
            Flush();
        }

        /// <summary>
        /// Registers the image's bytes as a package picture and returns an inline frame pointing to
        /// it; if FlowFactory.GetImageData yields null, an empty span is returned so callers can
        /// add the result without checking.
        /// </summary>
        XElement ImageFrame(WA.Image img)
        {
            var data = FlowFactory.GetImageData(img);
            if (data is null) return new XElement(Text + "span");
            // Extension from the content type; anything not listed, PNG included, gets "png",
            // while the manifest keeps the original content type.
            string ext = data.ContentType switch
            {
                "image/jpeg" => "jpg",
                "image/gif" => "gif",
                "image/bmp" => "bmp",
                _ => "png"
            };
            // The file number and the frame name match: Count + 1 before the Add equals Count
            // after it, so the third picture is Pictures/bild3 with name Bild3.
            string path = $"Pictures/bild{_pictures.Count + 1}.{ext}";
            _pictures.Add((path, data.Bytes, data.ContentType));

            // Anchored as a character so the frame flows inside the text line; its size comes from
            // the Image element's Width and Height.
            return new XElement(Draw + "frame",
                new XAttribute(Draw + "name", "Bild" + _pictures.Count),
                new XAttribute(Text + "anchor-type", "as-char"),
                new XAttribute(Svg + "width", Cm(img.Width)),
                new XAttribute(Svg + "height", Cm(img.Height)),
                new XElement(Draw + "image",
                    new XAttribute(XLink + "href", path),
                    new XAttribute(XLink + "type", "simple"),
                    new XAttribute(XLink + "show", "embed"),
                    new XAttribute(XLink + "actuate", "onLoad")));
        }

        /// <summary>
        /// Each top-level list gets its own list style, L1, L2 and so on, describing every nesting
        /// level; nested lists are written without a style name and take their level from this
        /// outer style.
        /// </summary>
        XElement WriteList(List l, XElement styleHolder)
        {
            string styleName = "L" + (++_listCount);
            var listStyle = new XElement(Text + "list-style", new XAttribute(Style + "name", styleName));
            CollectListLevels(l, listStyle, 1);
            _autoStyleElements.Add(listStyle);
            return WriteListContent(l, styleName);
        }

        /// <summary>
        /// Adds one level definition per nesting depth, recursing into lists found directly in list
        /// items. A depth that is already defined is skipped, so when sibling sublists differ in
        /// marker style the first one visited decides that level; depths above 10 are ignored.
        /// </summary>
        static void CollectListLevels(List l, XElement listStyle, int level)
        {
            if (level > 10 || listStyle.Elements().Any(e => (int?)e.Attribute(Text + "level") == level)) return;
            // Only the five numbering marker styles yield a numbered level; Disc, Circle, Square,
            // Box, None and any other style get a bullet.
            bool numbered = l.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin
                or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman;
            // Label-alignment mode: tab stop and left margin both sit at 24 DIP per level plus 12,
            // so level 1 is at 36 DIP and level 2 at 60, and the fixed negative text indent pulls
            // the label back to the left of the text.
            var props = new XElement(Style + "list-level-properties",
                new XAttribute(Text + "list-level-position-and-space-mode", "label-alignment"),
                new XElement(Style + "list-level-label-alignment",
                    new XAttribute(Text + "label-followed-by", "listtab"),
                    new XAttribute(Text + "list-tab-stop-position", Cm(24 * level + 12)),
                    new XAttribute(Fo + "text-indent", "-0.635cm"),
                    new XAttribute(Fo + "margin-left", Cm(24 * level + 12))));
            // Numbered levels put "." after the number, map the letter formats and fall back to
            // "1", and use StartIndex but never below 1; bullet levels use ◦ for Circle, ▪ for
            // Square and Box, and • for everything else.
            XElement def = numbered
                ? new XElement(Text + "list-level-style-number",
                    new XAttribute(Text + "level", level),
                    new XAttribute(Style + "num-suffix", "."),
                    new XAttribute(Style + "num-format", l.MarkerStyle switch
                    {
                        TextMarkerStyle.LowerLatin => "a",
                        TextMarkerStyle.UpperLatin => "A",
                        TextMarkerStyle.LowerRoman => "i",
                        TextMarkerStyle.UpperRoman => "I",
                        _ => "1"
                    }),
                    new XAttribute(Text + "start-value", Math.Max(1, l.StartIndex)),
                    props)
                : new XElement(Text + "list-level-style-bullet",
                    new XAttribute(Text + "level", level),
                    new XAttribute(Text + "bullet-char", l.MarkerStyle switch
                    {
                        TextMarkerStyle.Circle => "◦",
                        TextMarkerStyle.Square or TextMarkerStyle.Box => "▪",
                        _ => "•"
                    }),
                    props);
            listStyle.Add(def);
            foreach (var li in l.ListItems)
                foreach (var nested in li.Blocks.OfType<List>())
                    CollectListLevels(nested, listStyle, level + 1);
        }

        /// <summary>
        /// Writes the items of a list; styleName is non-null only for the outermost list. Only
        /// paragraphs and nested lists in an item are written; other block types inside items
        /// produce nothing.
        /// </summary>
        XElement WriteListContent(List l, string styleName)
        {
            var list = new XElement(Text + "list");
            if (styleName != null) list.Add(new XAttribute(Text + "style-name", styleName));
            foreach (var li in l.ListItems)
            {
                var item = new XElement(Text + "list-item");
                foreach (var b in li.Blocks)
                    switch (b)
                    {
                        case Paragraph p:
                            item.Add(WriteParagraph(p));
                            break;
                        case List nested:
                            item.Add(WriteListContent(nested, null));
                            break;
                    }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Writes a table with one table-column per column and, for each row, exactly one cell
        /// element per column, filling positions taken by spans with covered cells so every row has
        /// the same width.
        /// </summary>
        XElement WriteTable(Table t)
        {
            string name = "Tabelle" + (++_tableCount);
            var table = new XElement(TableNs + "table", new XAttribute(TableNs + "name", name));
            // The column count is the larger of the declared columns and the widest row, counting
            // each cell as its span but at least 1; a table without rows gets one column. Example:
            // 2 declared columns and a row with spans 1 and 2 give 3.
            int cols = Math.Max(t.Columns.Count, t.RowGroups.SelectMany(g => g.Rows).Select(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(1).Max());
            // Columns without an absolute width share the text width between the page margins
            // equally, so 600 DIP over 3 columns gives 200 DIP each; absolute widths are taken as
            // they are.
            double tableWidth = _s.PageWidth - _s.MarginLeft - _s.MarginRight;
            for (int i = 0; i < cols; i++)
            {
                double w = i < t.Columns.Count && t.Columns[i].Width.IsAbsolute ? t.Columns[i].Width.Value : tableWidth / cols;
                string cs = AutoStyle("table-column", "", null, null, new XElement(Style + "table-column-properties", new XAttribute(Style + "column-width", Cm(w))));
                table.Add(new XElement(TableNs + "table-column", new XAttribute(TableNs + "style-name", cs)));
            }
            // Grid positions (row index, column index) that an earlier cell's row or column span
            // occupies.
            var cover = new HashSet<(int, int)>();
            int r0 = 0;
            foreach (var row in t.RowGroups.SelectMany(g => g.Rows))
            {
                var er = new XElement(TableNs + "table-row");
                int col = 0;
                var cells = row.Cells.ToList();
                int ci = 0;
                // Each pass emits one element and moves col by one: a covered position gets
                // covered-table-cell, and once the row's cells run out an empty cell fills the
                // rest of the width.
                while (col < cols)
                {
                    if (cover.Contains((r0, col))) { er.Add(new XElement(TableNs + "covered-table-cell")); col++; continue; }
                    if (ci >= cells.Count) { er.Add(new XElement(TableNs + "table-cell", new XElement(Text + "p"))); col++; continue; }
                    var cell = cells[ci++];
                    var cp = new XElement(Style + "table-cell-properties", new XAttribute(Fo + "padding", "0.097cm"));
                    // A border is written only when some side is non-zero, taking the top
                    // thickness with a floor of 0.5 DIP for all four sides and black when the
                    // brush is not a solid colour; padding is always a fixed 0.097cm.
                    if (cell.BorderThickness != default)
                        cp.Add(new XAttribute(Fo + "border", Pt(Math.Max(0.5, cell.BorderThickness.Top)) + " solid " + (cell.BorderBrush is System.Windows.Media.SolidColorBrush b ? Hex(b.Color) : "#000000")));
                    if (cell.Background is System.Windows.Media.SolidColorBrush cbg) cp.Add(new XAttribute(Fo + "background-color", Hex(cbg.Color)));
                    string cs = AutoStyle("table-cell", "", null, null, cp);
                    // Spans are only written as counts here; the positions they cover are recorded
                    // below and filled on later passes.
                    var tc = new XElement(TableNs + "table-cell", new XAttribute(TableNs + "style-name", cs), new XAttribute(Office + "value-type", "string"));
                    if (cell.ColumnSpan > 1) tc.Add(new XAttribute(TableNs + "number-columns-spanned", cell.ColumnSpan));
                    if (cell.RowSpan > 1) tc.Add(new XAttribute(TableNs + "number-rows-spanned", cell.RowSpan));
                    // Cell content goes through WriteBlocks like the body, and a cell that stays
                    // empty gets an empty text:p.
                    WriteBlocks(cell.Blocks, tc);
                    if (!tc.Elements().Any()) tc.Add(new XElement(Text + "p"));
                    er.Add(tc);
                    // Marks every position of the span except its origin: a cell at (0,0) with
                    // ColumnSpan 2 and RowSpan 2 covers (0,1), (1,0) and (1,1), so row 0 emits one
                    // covered cell after it and row 1 starts with two.
                    for (int rr = 0; rr < Math.Max(1, cell.RowSpan); rr++)
                        for (int cc = 0; cc < Math.Max(1, cell.ColumnSpan); cc++)
                            if (rr > 0 || cc > 0) cover.Add((r0 + rr, col + cc));
                    col++;
                }
                table.Add(er);
                r0++;
            }
            return table;
        }

        #endregion

        #region Konfiguration

        /// <summary>
        /// Builds styles.xml: a default paragraph style from the settings' font and size, the named
        /// styles ParentStyle refers to plus Header and Footer, the single page layout pm1, and one
        /// master page named Standard that uses it.
        /// </summary>
        XDocument StylesXml()
        {
            // The default language is fixed to de-DE; ParagraphStyle takes sizes and spacing in
            // points, so the settings' DIP font sizes are converted first.
            var commonStyles = new XElement(Office + "styles",
                new XElement(Style + "default-style",
                    new XAttribute(Style + "family", "paragraph"),
                    new XElement(Style + "text-properties",
                        new XAttribute(Style + "font-name", _s.DefaultFont),
                        new XAttribute(Fo + "font-family", _s.DefaultFont),
                        new XAttribute(Fo + "font-size", Pt(_s.DefaultFontSize)),
                        new XAttribute(Fo + "language", "de"),
                        new XAttribute(Fo + "country", "DE"))),
                ParagraphStyle("Standard", "Standard", null, Units.DipToPoints(_s.DefaultFontSize), false, false, "#000000", 0, 8),
                ParagraphStyle("Title", "Titel", "Standard", 28, false, false, "#1f2a44", 0, 4, 0, "Calibri Light"),
                ParagraphStyle("Subtitle", "Untertitel", "Standard", 15, false, false, "#5a5a5a", 0, 8),
                ParagraphStyle("Heading_20_1", "Überschrift 1", "Standard", 16, false, false, "#2f5496", 12, 4, 1, "Calibri Light"),
                ParagraphStyle("Heading_20_2", "Überschrift 2", "Standard", 13, false, false, "#2f5496", 6, 3, 2, "Calibri Light"),
                ParagraphStyle("Heading_20_3", "Überschrift 3", "Standard", 12, false, false, "#1f3763", 4, 2, 3, "Calibri Light"),
                ParagraphStyle("Heading_20_4", "Überschrift 4", "Standard", 11, false, true, "#2f5496", 4, 2, 4, "Calibri Light"),
                ParagraphStyle("Quotations", "Zitat", "Standard", 11, false, true, "#404040", 10, 8),
                ParagraphStyle("Preformatted_20_Text", "Code", "Standard", 10, false, false, "#1e293b", 2, 2, 0, "Consolas"),
                ParagraphStyle("Header", "Kopfzeile", "Standard", Units.DipToPoints(_s.HeaderFooterFontSize), false, false, "#404040", 0, 0),
                ParagraphStyle("Footer", "Fußzeile", "Standard", Units.DipToPoints(_s.HeaderFooterFontSize), false, false, "#404040", 0, 0));

            // Page size and margins are DIP values in the settings, written as cm; ReadPageLayout
            // finds this layout again through the master page's page-layout-name.
            var pageLayout = new XElement(Style + "page-layout", new XAttribute(Style + "name", "pm1"),
                new XElement(Style + "page-layout-properties",
                    new XAttribute(Fo + "page-width", Cm(_s.PageWidth)),
                    new XAttribute(Fo + "page-height", Cm(_s.PageHeight)),
                    new XAttribute(Style + "print-orientation", _s.Landscape ? "landscape" : "portrait"),
                    new XAttribute(Fo + "margin-top", Cm(_s.MarginTop)),
                    new XAttribute(Fo + "margin-bottom", Cm(_s.MarginBottom)),
                    new XAttribute(Fo + "margin-left", Cm(_s.MarginLeft)),
                    new XAttribute(Fo + "margin-right", Cm(_s.MarginRight))));

            var master = new XElement(Style + "master-page", new XAttribute(Style + "name", "Standard"),
                new XAttribute(Style + "page-layout-name", "pm1"));
            // Header and footer are added only for non-blank text; when they are missing,
            // HeaderFooterText returns an empty string on reading.
            if (_s.HeaderText.Trim().Length > 0)
                master.Add(new XElement(Style + "header", HeaderFooter(_s.HeaderText, _s.HeaderAlign, "Header")));
            if (_s.FooterText.Trim().Length > 0)
                master.Add(new XElement(Style + "footer", HeaderFooter(_s.FooterText, _s.FooterAlign, "Footer")));

            // HFL, HFC and HFR add only an alignment to the Header style; HeaderFooter picks one
            // per alignment, and HeaderFooterAlignment reads the text-align back to restore the
            // setting.
            var autoStyles = new XElement(Office + "automatic-styles", pageLayout,
                new XElement(Style + "style", new XAttribute(Style + "name", "HFL"), new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Header"), new XElement(Style + "paragraph-properties", new XAttribute(Fo + "text-align", "start"))),
                new XElement(Style + "style", new XAttribute(Style + "name", "HFC"), new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Header"), new XElement(Style + "paragraph-properties", new XAttribute(Fo + "text-align", "center"))),
                new XElement(Style + "style", new XAttribute(Style + "name", "HFR"), new XAttribute(Style + "family", "paragraph"), new XAttribute(Style + "parent-style-name", "Header"), new XElement(Style + "paragraph-properties", new XAttribute(Fo + "text-align", "end"))));

            return new XDocument(new XElement(Office + "document-styles",
                Namespaces(),
                new XAttribute(Office + "version", "1.3"),
                commonStyles,
                autoStyles,
                new XElement(Office + "master-styles", master)));
        }

        /// <summary>
        /// Yields one paragraph per line, with \r removed before splitting on \n. The placeholders
        /// {SEITE}, {SEITEN}, {DATUM} and {DATEI} are matched without regard to case and become ODF
        /// fields, with the text between them kept plain. Example: "Seite {seite} von {SEITEN}"
        /// gives "Seite ", a page-number field, " von " and a page-count field. The text inside
        /// each field is only a shown value; the date is today's at write time.
        /// </summary>
        IEnumerable<XElement> HeaderFooter(string text, HeaderFooterAlign align, string kind)
        {
            string style = align switch { HeaderFooterAlign.Center => "HFC", HeaderFooterAlign.Right => "HFR", _ => "HFL" };
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                var p = new XElement(Text + "p", new XAttribute(Text + "style-name", style));
                int pos = 0;
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                    line, @"\{(SEITE|SEITEN|DATUM|DATEI)\}", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    if (m.Index > pos) p.Add(new XText(line[pos..m.Index]));
                    p.Add(m.Groups[1].Value.ToUpperInvariant() switch
                    {
                        "SEITE" => new XElement(Text + "page-number", new XAttribute(Text + "select-page", "current"), "1"),
                        "SEITEN" => new XElement(Text + "page-count", "1"),
                        "DATUM" => new XElement(Text + "date", DateTime.Today.ToString("dd.MM.yyyy")),
                        _ => new XElement(Text + "file-name", "Datei"),
                    });
                    // pos moves past the match so the next plain slice starts after it; any text
                    // after the last match is added after the loop.
                    pos = m.Index + m.Length;
                }
                if (pos < line.Length) p.Add(new XText(line[pos..]));
                yield return p;
            }
        }

        /// <summary>
        /// Builds meta.xml from the settings; dc:date is the current UTC time written without an
        /// offset suffix.
        /// </summary>
        XDocument MetaXml() => new(new XElement(Office + "document-meta",
            Namespaces(),
            new XAttribute(Office + "version", "1.3"),
            new XElement(Office + "meta",
                new XElement(Meta + "generator", "RalsaTia"),
                new XElement(Dc + "title", _s.Title),
                new XElement(Dc + "subject", _s.Subject),
                new XElement(Meta + "initial-creator", _s.Author),
                new XElement(Dc + "creator", _s.Author),
                new XElement(Meta + "keyword", _s.Keywords),
                new XElement(Dc + "date", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss")))));

        /// <summary>
        /// Builds a named paragraph style with top and bottom spacing and font size given in
        /// points, plus an optional outline level and font.
        /// </summary>
        internal static XElement ParagraphStyle(string name, string display, string parent, double sizePt, bool bold, bool italic, string color, double before, double after, int outline = 0, string font = null)
        {
            var st = new XElement(Style + "style",
                new XAttribute(Style + "name", name), new XAttribute(Style + "display-name", display), new XAttribute(Style + "family", "paragraph"));
            // Only Standard is built without a parent; every other named style inherits from it.
            if (parent != null) st.Add(new XAttribute(Style + "parent-style-name", parent));
            if (outline > 0) st.Add(new XAttribute(Style + "default-outline-level", outline));
            st.Add(new XElement(Style + "paragraph-properties",
                new XAttribute(Fo + "margin-top", before.ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt"),
                new XAttribute(Fo + "margin-bottom", after.ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt")));
            var tp = new XElement(Style + "text-properties",
                new XAttribute(Fo + "font-size", sizePt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt"),
                new XAttribute(Fo + "color", color));
            if (bold) tp.Add(new XAttribute(Fo + "font-weight", "bold"));
            if (italic) tp.Add(new XAttribute(Fo + "font-style", "italic"));
            if (font != null) tp.Add(new XAttribute(Style + "font-name", font), new XAttribute(Fo + "font-family", font));
            st.Add(tp);
            return st;
        }

        #endregion
    }

    #region Read

    /// <summary>
    /// The archive is disposed once OdtReader returns, so anything needed from it, such as image
    /// bytes, has to be copied out during Read.
    /// </summary>
    public static DocumentReadResult Read(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        return new OdtReader(zip).Read();
    }

    /// <summary>
    /// Parsed view of one style:style: the parent name for chain walking, the raw element for other
    /// property groups such as table-column-properties, and its paragraph and text properties.
    /// </summary>
    sealed class StyleInfo
    {
        public string Name = "", Parent;
        public XElement Source, Para, TextProps;
        public int Outline;
    }

    /// <summary>
    /// One reader per package; all styles are collected before any content is converted, because
    /// paragraph and span conversion looks names up in them.
    /// </summary>
    sealed class OdtReader(ZipArchive zip)
    {
        readonly ZipArchive _zip = zip;
        /// <summary>
        /// Every named style:style from the collected containers, a later definition replacing an
        /// earlier one of the same name.
        /// </summary>
        readonly Dictionary<string, StyleInfo> _styles = [];
        /// <summary>
        /// text:list-style elements by name; ReadList picks the definition for each nesting level
        /// from them.
        /// </summary>
        readonly Dictionary<string, XElement> _listStyles = [];
        /// <summary>
        /// Fresh settings filled while reading and returned with the document.
        /// </summary>
        readonly DocumentSettings _settings = new();
        readonly List<string> _warnings = [];

        /// <summary>
        /// Returns null for a missing entry so the optional styles.xml and meta.xml can be skipped;
        /// the XML is fully loaded before the entry stream closes.
        /// </summary>
        XDocument Load(string name)
        {
            var e = _zip.GetEntry(name);
            if (e == null) return null;
            using var s = e.Open();
            return XDocument.Load(s);
        }

        public DocumentReadResult Read()
        {
            // Only content.xml is required; without it reading fails with InvalidDataException.
            var styles = Load("styles.xml");
            var content = Load("content.xml") ?? throw new InvalidDataException("Die Datei ist kein gültiges OpenDocument (content.xml fehlt).");
            if (styles != null)
            {
                // Order matters: common styles, then styles.xml automatic styles, then content.xml
                // automatic styles, so a later definition with the same name wins in _styles.
                CollectStyles(styles.Root?.Element(Office + "styles"));
                CollectStyles(styles.Root?.Element(Office + "automatic-styles"));
                ReadPageLayout(styles);
                var def = styles.Root?.Element(Office + "styles")?.Elements(Style + "default-style")
                    .FirstOrDefault(e => (string)e.Attribute(Style + "family") == "paragraph");
                var tp = def?.Element(Style + "text-properties");
                // Default font and size come from the default paragraph style; a missing or
                // unparsable size keeps the settings' current value.
                if ((string)tp?.Attribute(Style + "font-name") is { } fn) _settings.DefaultFont = fn;
                if ((string)tp?.Attribute(Fo + "font-size") is { } fs) _settings.DefaultFontSize = ParseLength(fs, _settings.DefaultFontSize);
            }
            CollectStyles(content.Root?.Element(Office + "automatic-styles"));
            var meta = Load("meta.xml")?.Root?.Element(Office + "meta");
            _settings.Title = (string)meta?.Element(Dc + "title") ?? "";
            // Author prefers dc:creator and falls back to meta:initial-creator; any missing
            // metadata becomes an empty string.
            _settings.Author = (string)meta?.Element(Dc + "creator") ?? (string)meta?.Element(Meta + "initial-creator") ?? "";
            _settings.Subject = (string)meta?.Element(Dc + "subject") ?? "";
            _settings.Keywords = (string)meta?.Element(Meta + "keyword") ?? "";

            // FlowFactory builds the document from the read settings, but its initial blocks are
            // cleared so only the file's content remains; an empty body still ends up with one
            // paragraph.
            var doc = FlowFactory.CreateDocument(_settings);
            doc.Blocks.Clear();
            var body = content.Root?.Element(Office + "body")?.Element(Office + "text");
            if (body != null)
                ReadBlocks(body.Elements(), doc.Blocks, 0);
            if (doc.Blocks.Count == 0)
                doc.Blocks.Add(FlowFactory.CreateParagraph(_settings));

            // Warnings gathered while reading, such as skipped text boxes, are returned with the
            // document.
            var res = new DocumentReadResult { Document = doc, Settings = _settings };
            res.Warnings.AddRange(_warnings);
            return res;
        }

        /// <summary>
        /// Registers each style:style and each text:list-style by name, overwriting earlier ones;
        /// elements without a name are skipped.
        /// </summary>
        void CollectStyles(XElement container)
        {
            if (container == null) return;
            foreach (var e in container.Elements(Style + "style"))
            {
                string name = (string)e.Attribute(Style + "name");
                if (name == null) continue;
                _styles[name] = new StyleInfo
                {
                    Name = name,
                    Parent = (string)e.Attribute(Style + "parent-style-name"),
                    Source = e,
                    Para = e.Element(Style + "paragraph-properties"),
                    TextProps = e.Element(Style + "text-properties"),
                    Outline = (int?)e.Attribute(Style + "default-outline-level") ?? 0,
                };
            }
            foreach (var e in container.Elements(Text + "list-style"))
            {
                string name = (string)e.Attribute(Style + "name");
                if (name != null) _listStyles[name] = e;
            }
        }

        /// <summary>
        /// Reads page size and margins from the layout named by the first master page, searching
        /// only the automatic styles of styles.xml. Each value keeps the settings' default when
        /// absent or unparsable, through ParseLength's fallback.
        /// </summary>
        void ReadPageLayout(XDocument styles)
        {
            var master = styles.Root?.Element(Office + "master-styles")?.Elements(Style + "master-page").FirstOrDefault();
            string layoutName = (string)master?.Attribute(Style + "page-layout-name");
            var layout = styles.Root?.Element(Office + "automatic-styles")?.Elements(Style + "page-layout")
                .FirstOrDefault(l => (string)l.Attribute(Style + "name") == layoutName);
            var props = layout?.Element(Style + "page-layout-properties");
            if (props != null)
            {
                _settings.PageWidth = ParseLength((string)props.Attribute(Fo + "page-width"), _settings.PageWidth);
                _settings.PageHeight = ParseLength((string)props.Attribute(Fo + "page-height"), _settings.PageHeight);
                _settings.MarginTop = ParseLength((string)props.Attribute(Fo + "margin-top"), _settings.MarginTop);
                _settings.MarginBottom = ParseLength((string)props.Attribute(Fo + "margin-bottom"), _settings.MarginBottom);
                _settings.MarginLeft = ParseLength((string)props.Attribute(Fo + "margin-left"), _settings.MarginLeft);
                _settings.MarginRight = ParseLength((string)props.Attribute(Fo + "margin-right"), _settings.MarginRight);
            }
            _settings.HeaderText = HeaderFooterText(master?.Element(Style + "header"));
            _settings.FooterText = HeaderFooterText(master?.Element(Style + "footer"));
            _settings.HeaderAlign = HeaderFooterAlignment(master?.Element(Style + "header"), _settings.HeaderAlign);
            _settings.FooterAlign = HeaderFooterAlignment(master?.Element(Style + "footer"), _settings.FooterAlign);
        }

        /// <summary>The inverse of HFL/HFC/HFR: the alignment of the first paragraph's style.</summary>
        HeaderFooterAlign HeaderFooterAlignment(XElement el, HeaderFooterAlign current) =>
            (string)el?.Element(Text + "p")?.Attribute(Text + "style-name") is { } name && _styles.TryGetValue(name, out var st)
                ? (string)st.Para?.Attribute(Fo + "text-align") switch
                {
                    "start" or "left" => HeaderFooterAlign.Left, "center" => HeaderFooterAlign.Center, "end" or "right" => HeaderFooterAlign.Right, _ => current,
                }
                : current;

        /// <summary>
        /// Turns header or footer paragraphs back into the text HeaderFooter expands: fields become
        /// {SEITE}, {SEITEN}, {DATUM} or {DATEI}, other elements give their text, and paragraphs
        /// are joined with \n. A null element gives "".
        /// </summary>
        internal static string HeaderFooterText(XElement el) => el == null ? "" : string.Join("\n",
            el.Elements(Text + "p").Select(p => string.Concat(p.Nodes().Select(n => n is XText t ? t.Value
                : n is XElement e ? e.Name == Text + "page-number" ? "{SEITE}" : e.Name == Text + "page-count" ? "{SEITEN}"
                : e.Name == Text + "date" ? "{DATUM}" : e.Name == Text + "file-name" ? "{DATEI}" : e.Value : ""))));

        /// <summary>
        /// Returns the style and its ancestors root first, so callers applying them in order let
        /// the most specific style win. Example: P3 with parent Heading_20_1, whose parent is
        /// Standard, gives Standard, Heading_20_1, P3. The seen set ends a parent loop, and an
        /// unknown or null name ends the chain, so an unknown starting name gives an empty list.
        /// </summary>
        IEnumerable<StyleInfo> Chain(string name)
        {
            var res = new List<StyleInfo>();
            var seen = new HashSet<string>();
            while (name != null && seen.Add(name) && _styles.TryGetValue(name, out var s))
            {
                res.Insert(0, s);
                name = s.Parent;
            }
            return res;
        }

        /// <summary>
        /// Applies each text-properties element in order, so later entries of a chain overwrite
        /// earlier values; null entries from styles without text properties are skipped.
        /// </summary>
        void ApplyText(System.Windows.Documents.TextElement el, IEnumerable<XElement> props)
        {
            foreach (var tp in props)
            {
                if (tp == null) continue;
                // Surrounding single quotes are trimmed and Calibri and Arial appended as fallback
                // families.
                if (((string)tp.Attribute(Style + "font-name") ?? (string)tp.Attribute(Fo + "font-family")) is { } fn)
                    el.FontFamily = new System.Windows.Media.FontFamily(fn.Trim('\'') + ", Calibri, Arial");
                // Percentage sizes are ignored because ParseLength cannot resolve them; the result
                // is at least 1 DIP, and an unparsable size keeps the current one.
                if ((string)tp.Attribute(Fo + "font-size") is { } fs && !fs.EndsWith('%')) el.FontSize = Math.Max(1, ParseLength(fs, el.FontSize));
                // Only "bold" and the numeric weights 600 to 900 give bold; any other value, "500"
                // included, resets to normal.
                if ((string)tp.Attribute(Fo + "font-weight") is { } fw)
                    el.FontWeight = fw == "bold" || fw == "600" || fw == "700" || fw == "800" || fw == "900" ? FontWeights.Bold : FontWeights.Normal;
                if ((string)tp.Attribute(Fo + "font-style") is { } fst)
                    el.FontStyle = fst == "italic" || fst == "oblique" ? FontStyles.Italic : FontStyles.Normal;
                if ((string)tp.Attribute(Fo + "color") is { } fc && TryHex(fc, out uint rgb))
                    el.Foreground = FlowFactory.Brush(rgb);
                if (el is Inline il)
                {
                    // Decorations build on the element's existing ones, so an underline from a
                    // parent style stays when a child style adds a line-through, and a "none"
                    // value does not remove one already present.
                    var td = il.TextDecorations?.Clone() ?? new TextDecorationCollection();
                    if ((string)tp.Attribute(Style + "text-underline-style") is { } us && us != "none")
                        foreach (var d in TextDecorations.Underline) td.Add(d);
                    if ((string)tp.Attribute(Style + "text-line-through-style") is { } ls && ls != "none")
                        foreach (var d in TextDecorations.Strikethrough) td.Add(d);
                    if (td.Count > 0) il.TextDecorations = td;
                    if ((string)tp.Attribute(Style + "text-position") is { } tpo)
                    {
                        // Only the leading keyword or sign is checked: "super 58%" gives
                        // superscript, "sub 58%" or a negative offset such as "-33% 58%" gives
                        // subscript, anything else leaves the baseline as it is.
                        if (tpo.StartsWith("super")) il.BaselineAlignment = BaselineAlignment.Superscript;
                        else if (tpo.StartsWith("sub") || tpo.StartsWith("-")) il.BaselineAlignment = BaselineAlignment.Subscript;
                    }
                    if ((string)tp.Attribute(Fo + "background-color") is { } bgc && TryHex(bgc, out uint bg))
                        il.Background = FlowFactory.Brush(bg);
                }
            }
        }

        /// <summary>
        /// Accepts only #rrggbb with exactly seven characters; short forms like "#fff" and colour
        /// names fail, leaving rgb at 0.
        /// </summary>
        static bool TryHex(string s, out uint rgb)
        {
            rgb = 0;
            return s.StartsWith('#') && s.Length == 7 && uint.TryParse(s[1..], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out rgb);
        }

        /// <summary>
        /// Converts block-level ODF elements into target: paragraphs and headings, lists, tables,
        /// and containers whose content is flattened; any other element is skipped together with
        /// its content.
        /// </summary>
        void ReadBlocks(IEnumerable<XElement> elements, BlockCollection target, int listLevel)
        {
            foreach (var e in elements)
                if (e.Name == Text + "p" || e.Name == Text + "h")
                {
                    var p = ReadParagraph(e, out bool brk);
                    // A paragraph whose own style asks for a page break gets a page-break block
                    // before it, unless target is still empty.
                    if (brk && target.Count > 0)
                        target.Add(FlowFactory.CreatePageBreak());
                    target.Add(p);
                }
                else if (e.Name == Text + "list")
                {
                    // Every list read from here starts at level 1 with its own style name, which
                    // ReadList hands down to nested lists that have none.
                    target.Add(ReadList(e, (string)e.Attribute(Text + "style-name"), 1));
                }
                else if (e.Name == TableNs + "table")
                {
                    target.Add(ReadTable(e));
                }
                else if (e.Name == Text + "section" || e.Name == Text + "index-body" || e.Name.LocalName.EndsWith("-index"))
                {
                    // For an element whose name ends in "-index", its text:index-body child is
                    // read if present; sections and bare index bodies are read directly.
                    var inner = e.Element(Text + "index-body") ?? e;
                    ReadBlocks(inner.Elements(), target, listLevel);
                }
        }

        /// <summary>
        /// Builds a paragraph from text:p or text:h. A heading's level comes from its outline-level
        /// attribute or else the last positive default outline level in its chain, and maps to
        /// Heading1 to Heading4, deeper levels all becoming Heading4. Without a level, the chain's
        /// style names decide Title, Subtitle, Quote or Code, matching what ParentStyle writes.
        /// That app style is applied first, and the chain's own properties then override it.
        /// </summary>
        Paragraph ReadParagraph(XElement e, out bool breakBefore)
        {
            var p = new Paragraph();
            breakBefore = false;
            string sn = (string)e.Attribute(Text + "style-name");
            var chain = Chain(sn).ToList();
            int outline = e.Name == Text + "h"
                ? (int?)e.Attribute(Text + "outline-level") ?? chain.Select(c => c.Outline).LastOrDefault(o => o > 0)
                : 0;
            string styleName = outline switch { 1 => "Heading1", 2 => "Heading2", 3 => "Heading3", >= 4 => "Heading4", _ => null };
            if (styleName == null && chain.Select(c => c.Name).ToList() is { } names)
            {
                if (names.Contains("Title")) styleName = "Title";
                else if (names.Contains("Subtitle")) styleName = "Subtitle";
                else if (names.Contains("Quotations")) styleName = "Quote";
                else if (names.Contains("Preformatted_20_Text")) styleName = "Code";
            }
            if (styleName != null) FlowFactory.ApplyStyle(p, FlowFactory.FindStyle(styleName), _settings);

            // Defaults before the chain: no margins except 8pt below. Each style in the chain may
            // replace a value, root first, so the paragraph's own style decides last.
            double top = 0, bottom = Units.PointsToDip(8), left = 0, right = 0, indent = 0;
            foreach (var c in chain)
            {
                var pp = c.Para;
                if (pp == null) continue;
                if ((string)pp.Attribute(Fo + "text-align") is { } al)
                    p.TextAlignment = al switch { "center" => TextAlignment.Center, "end" or "right" => TextAlignment.Right, "justify" => TextAlignment.Justify, _ => TextAlignment.Left };
                top = ParseLength((string)pp.Attribute(Fo + "margin-top"), top);
                bottom = ParseLength((string)pp.Attribute(Fo + "margin-bottom"), bottom);
                left = ParseLength((string)pp.Attribute(Fo + "margin-left"), left);
                right = ParseLength((string)pp.Attribute(Fo + "margin-right"), right);
                indent = ParseLength((string)pp.Attribute(Fo + "text-indent"), indent);
                // Only the last style in the chain, the one the paragraph names, can request a
                // break, so a break-before on a named parent style does not add breaks to every
                // paragraph based on it.
                if ((string)pp.Attribute(Fo + "break-before") == "page" && c == chain[^1]) breakBefore = true;
                if ((string)pp.Attribute(Fo + "background-color") is { } bgc && TryHex(bgc, out uint bg))
                    p.Background = FlowFactory.Brush(bg);
                if ((string)pp.Attribute(Fo + "keep-with-next") == "always") p.KeepWithNext = true;
            }
            // Negative margins are clamped to 0; a negative first-line indent is kept as
            // TextIndent.
            p.Margin = new Thickness(Math.Max(0, left), Math.Max(0, top), Math.Max(0, right), Math.Max(0, bottom));
            if (indent != 0) p.TextIndent = indent;
            // Text properties of styles named Standard or Default are skipped, so their font and
            // size are not set locally on every paragraph.
            var directTp = chain.Where(c => c.Name is not ("Standard" or "Default")).Select(c => c.TextProps);
            ApplyText(p, directTp);
            ReadInlines(e.Nodes(), p.Inlines);
            return p;
        }

        /// <summary>
        /// Converts inline nodes in order into target, recursing through spans, links and unknown
        /// wrappers.
        /// </summary>
        void ReadInlines(IEnumerable<XNode> nodes, InlineCollection target)
        {
            foreach (var n in nodes)
                switch (n)
                {
                    // Whitespace runs, newlines included, collapse to one space per text node, as
                    // ODF treats plain paragraph text; real breaks, tabs and repeated spaces
                    // arrive as elements.
                    case XText t:
                        {
                            string s = System.Text.RegularExpressions.Regex.Replace(t.Value, @"\s+", " ");
                            if (s.Length > 0) target.Add(new Run(s));
                            break;
                        }
                    // Spans become Span with their style chain applied, text:s becomes 1 to 1024
                    // spaces (default 1), text:tab a tab run and text:line-break a LineBreak.
                    // Notes are dropped, the page-number, date, time, author-name and title fields
                    // become plain runs of their shown value, and any other element outside the
                    // office namespace is unwrapped so its text is kept.
                    case XElement e:
                        if (e.Name == Text + "span")
                        {
                            var sp = new Span();
                            ApplyText(sp, Chain((string)e.Attribute(Text + "style-name")).Select(c => c.TextProps));
                            ReadInlines(e.Nodes(), sp.Inlines);
                            target.Add(sp);
                        }
                        else if (e.Name == Text + "s")
                            target.Add(new Run(new string(' ', Math.Clamp((int?)e.Attribute(Text + "c") ?? 1, 1, 1024))));
                        else if (e.Name == Text + "tab")
                            target.Add(new Run("\t"));
                        else if (e.Name == Text + "line-break")
                            target.Add(new LineBreak());
                        else if (e.Name == Text + "a")
                        {
                            // Only absolute URIs become hyperlinks, shown in a fixed blue with
                            // underline; for relative or empty links the content is kept as plain
                            // inlines.
                            string href = (string)e.Attribute(XLink + "href");
                            if (Uri.TryCreate(href, UriKind.Absolute, out var uri))
                            {
                                var h = new Hyperlink { NavigateUri = uri };
                                h.Foreground = FlowFactory.Brush(0x0563C1);
                                h.TextDecorations = TextDecorations.Underline;
                                ReadInlines(e.Nodes(), h.Inlines);
                                target.Add(h);
                            }
                            else ReadInlines(e.Nodes(), target);
                        }
                        else if (e.Name == Draw + "frame")
                        {
                            // The image is looked up by href with leading dots and slashes
                            // removed, so "./Pictures/x.png" and "Pictures/x.png" both resolve;
                            // the bytes are copied out while the archive is open and the content
                            // type guessed from them. Frames whose image is not in the package are
                            // dropped, and a text box only adds a warning.
                            string href = (string)e.Element(Draw + "image")?.Attribute(XLink + "href");
                            var entry = href != null ? _zip.GetEntry(href.TrimStart('.', '/')) : null;
                            if (entry != null)
                            {
                                using var s = entry.Open();
                                using var ms = new MemoryStream();
                                s.CopyTo(ms);
                                byte[] data = ms.ToArray();
                                target.Add(FlowFactory.CreateImage(data, FlowFactory.GuessContentType(data),
                                    ParseLength((string)e.Attribute(Svg + "width"), 0), ParseLength((string)e.Attribute(Svg + "height"), 0)));
                            }
                            else if (e.Element(Draw + "text-box") != null)
                                _warnings.Add("Textrahmen werden nicht angezeigt.");
                        }
                        else if (e.Name == Text + "note")
                        { /* Fuß-/Endnoten werden nicht dargestellt */ }
                        else if (e.Name.Namespace == Text && e.Name.LocalName is "page-number" or "date" or "time" or "author-name" or "title")
                            target.Add(new Run(e.Value));
                        else if (e.Name.Namespace != Office)
                            ReadInlines(e.Nodes(), target);
                        break;
                }
        }

        System.Windows.Documents.List ReadList(XElement e, string styleName, int level)
        {
            var list = new System.Windows.Documents.List { MarkerStyle = TextMarkerStyle.Disc };
            if (styleName != null && _listStyles.TryGetValue(styleName, out var ls))
            {
                var def = ls.Elements().FirstOrDefault(x => (int?)x.Attribute(Text + "level") == level);
                if (def?.Name == Text + "list-level-style-number")
                {
                    list.MarkerStyle = (string)def.Attribute(Style + "num-format") switch
                    {
                        "a" => TextMarkerStyle.LowerLatin,
                        "A" => TextMarkerStyle.UpperLatin,
                        "i" => TextMarkerStyle.LowerRoman,
                        "I" => TextMarkerStyle.UpperRoman,
                        "" => TextMarkerStyle.None,
                        _ => TextMarkerStyle.Decimal
                    };
                    list.StartIndex = Math.Max(1, (int?)def.Attribute(Text + "start-value") ?? 1);
                }
                else if (def != null)
                {
                    string ch = (string)def.Attribute(Text + "bullet-char");
                    list.MarkerStyle = ch switch { "◦" or "○" => TextMarkerStyle.Circle, "▪" or "■" => TextMarkerStyle.Square, _ => TextMarkerStyle.Disc };
                }
            }
            // The list header comes first, as it stands before the list items in the file.
            foreach (var li in e.Elements(Text + "list-header").Concat(e.Elements(Text + "list-item")))
            {
                var item = new ListItem();
                foreach (var c in li.Elements())
                {
                    // Only paragraphs, headings and nested lists are read from an item; a nested
                    // list without its own style name continues with the enclosing style one level
                    // deeper, matching how the writer leaves inner lists unnamed.
                    if (c.Name == Text + "p" || c.Name == Text + "h")
                    {
                        // Page-break requests from paragraphs inside lists are discarded.
                        var p = ReadParagraph(c, out _);
                        // Left margin is set to 0 and the bottom margin capped at 4 DIP, so a
                        // paragraph with 8pt below ends up with 4 DIP.
                        p.Margin = new Thickness(0, p.Margin.Top, p.Margin.Right, Math.Min(p.Margin.Bottom, 4));
                        item.Blocks.Add(p);
                    }
                    else if (c.Name == Text + "list")
                        item.Blocks.Add(ReadList(c, (string)c.Attribute(Text + "style-name") ?? styleName, level + 1));
                }
                // An item with no readable blocks still gets an empty paragraph so it shows its
                // marker.
                if (item.Blocks.Count == 0) item.Blocks.Add(new Paragraph());
                list.ListItems.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Builds a WPF table without cell spacing. Columns come from table-column elements
        /// directly in the table or inside table-columns; repeats are clamped to 1..64, and widths
        /// come from the column's style, becoming Auto when absent or zero.
        /// </summary>
        Table ReadTable(XElement e)
        {
            var table = new Table { CellSpacing = 0 };
            foreach (var col in e.Descendants(TableNs + "table-column").Where(c => c.Parent == e || c.Parent?.Parent == e && c.Parent.Name == TableNs + "table-columns"))
            {
                int rep = Math.Clamp((int?)col.Attribute(TableNs + "number-columns-repeated") ?? 1, 1, 64);
                double width = 0;
                if ((string)col.Attribute(TableNs + "style-name") is { } cs && _styles.TryGetValue(cs, out var st))
                {
                    var cp = st.Source?.Element(Style + "table-column-properties");
                    width = ParseLength((string)cp?.Attribute(Style + "column-width"));
                }
                for (int i = 0; i < rep; i++)
                    table.Columns.Add(new TableColumn { Width = width > 0 ? new GridLength(width) : GridLength.Auto });
            }
            // All rows go into a single row group.
            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            // Header rows come first, as they stand before the body rows in the file.
            foreach (var er in e.Elements(TableNs + "table-header-rows").Elements(TableNs + "table-row").Concat(e.Elements(TableNs + "table-row")))
            {
                var row = new TableRow();
                // Only table-cell elements are read; covered-table-cell placeholders are skipped
                // because WPF derives covered positions from ColumnSpan and RowSpan. Every cell
                // gets the same padding and a thin black border; cell styles from the file are not
                // read.
                foreach (var ec in er.Elements(TableNs + "table-cell"))
                {
                    var cell = new TableCell
                    {
                        ColumnSpan = Math.Max(1, (int?)ec.Attribute(TableNs + "number-columns-spanned") ?? 1),
                        RowSpan = Math.Max(1, (int?)ec.Attribute(TableNs + "number-rows-spanned") ?? 1),
                        Padding = new Thickness(5, 2, 5, 2),
                        BorderBrush = System.Windows.Media.Brushes.Black,
                        BorderThickness = new Thickness(0.5),
                    };
                    // Cell content is read like the body; an empty cell gets one paragraph, and
                    // cell paragraphs lose their top and bottom margins.
                    ReadBlocks(ec.Elements(), cell.Blocks, 0);
                    if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                    foreach (var p in cell.Blocks.OfType<Paragraph>())
                        p.Margin = new Thickness(p.Margin.Left, 0, p.Margin.Right, 0);
                    row.Cells.Add(cell);
                }
                group.Rows.Add(row);
            }
            return table;
        }
    }

    #endregion
}

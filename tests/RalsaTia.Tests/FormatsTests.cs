/*
 * Round-trips documents through DocumentIO as DOCX, ODT, RTF, HTML, plain text and Markdown, and
 * reads hand-written ODT, RTF and HTML input. Sample builds one document with a heading, a page
 * break, character formats, an image, a list and a table. Inlines flattens span nesting so that
 * runs inside spans are found, and Decorated accepts a decoration on the inline or on any
 * enclosing inline. Assertions differ by format where the formats keep different things, and RTF
 * is checked for list markers written as text instead of a style and a List.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;
using Xunit;

namespace RalsaTia.Tests;

public class FormatsTests
{
    /// <summary>
    /// Fixed PNG bytes that Sample inserts as an image and that the tests compare byte for byte
    /// with the image data read back.
    /// </summary>
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>A heading, a page break, a paragraph with bold, italic, underlined+struck text and
    /// an image, a bulleted list and a 2×2 table.</summary>
    static FlowDocument Sample(DocumentSettings settings)
    {
        var doc = FlowFactory.CreateDocument(settings);
        doc.Blocks.Clear();
        var heading = new Paragraph(new Run("Kapitel"));
        FlowFactory.ApplyStyle(heading, FlowFactory.FindStyle("Heading1"), settings);
        // One collection holds both underline and strikethrough, so every format must keep two
        // decorations on the same run.
        var deco = new TextDecorationCollection();
        deco.Add(new TextDecoration { Location = TextDecorationLocation.Underline });
        deco.Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough });
        var body = new Paragraph(new Run("Normal "));
        body.Inlines.Add(new Run("fett") { FontWeight = FontWeights.Bold });
        body.Inlines.Add(new Run(" und "));
        body.Inlines.Add(new Run("kursiv") { FontStyle = FontStyles.Italic });
        body.Inlines.Add(new Run(" und "));
        body.Inlines.Add(new Run("markiert") { TextDecorations = deco });
        body.Inlines.Add(FlowFactory.CreateImage(Png, "image/png", 0, 0));
        var list = new List { MarkerStyle = TextMarkerStyle.Disc };
        list.ListItems.Add(new ListItem(new Paragraph(new Run("Eins"))));
        list.ListItems.Add(new ListItem(new Paragraph(new Run("Zwei"))));
        var table = new Table();
        var group = new TableRowGroup();
        foreach (var r in new[] { "1", "2" })
        {
            var row = new TableRow();
            foreach (var c in new[] { "A", "B" }) row.Cells.Add(new TableCell(new Paragraph(new Run(c + r))));
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(heading);
        doc.Blocks.Add(FlowFactory.CreatePageBreak());
        doc.Blocks.Add(body);
        doc.Blocks.Add(list);
        doc.Blocks.Add(table);
        return doc;
    }

    /// <summary>
    /// Flattening is depth-first, with a Span listed before its own children. For example,
    /// Italic(Run) yields the Italic and then the Run, so both the span and the run are returned.
    /// </summary>
    static IEnumerable<Inline> Inlines(IEnumerable<Inline> inlines) =>
        inlines.SelectMany(i => i is Span s ? Inlines(s.Inlines).Prepend(i) : [i]);

    static string Text(Paragraph p) => string.Concat(Inlines(p.Inlines).OfType<Run>().Select(r => r.Text));

    static bool Decorated(Inline inline, TextDecorationLocation where)
    {
        // Walks from the inline up through its parent inlines and stops at the first parent that
        // is not an inline, such as the paragraph. A decoration set on an enclosing span therefore
        // counts for the run.
        for (DependencyObject o = inline; o is Inline i; o = i.Parent)
            if (i.TextDecorations?.Any(d => d.Location == where) == true) return true;
        return false;
    }

    [Theory]
    [InlineData("Bericht.docx")]
    [InlineData("Bericht.odt")]
    [InlineData("Bericht.rtf")]
    public void SavedDocumentOpensWithTextFormattingListTableAndImage(string name)
    {
        // Each case writes into a new temp directory of its own, so the three formats never share
        // a file.
        var path = Path.Combine(Directory.CreateTempSubdirectory("ralsatia").FullName, name);
        var settings = new DocumentSettings();
        DocumentIO.Save(Sample(settings), settings, path);
        var doc = DocumentIO.Open(path).Document;

        var paras = DocumentIO.Walk(doc.Blocks).OfType<Paragraph>().ToList();
        var runs = paras.SelectMany(p => Inlines(p.Inlines)).OfType<Run>().ToList();
        Assert.Contains(runs, r => r.Text.Contains("fett") && r.FontWeight == FontWeights.Bold);
        Assert.Contains(runs, r => r.Text.Contains("kursiv") && r.FontStyle == FontStyles.Italic);
        Assert.Contains(runs, r => r.Text.Contains("markiert") && Decorated(r, TextDecorationLocation.Underline) && Decorated(r, TextDecorationLocation.Strikethrough));
        var heading = paras.First(p => Text(p) == "Kapitel");
        // Heading1 must come back at 16 pt, compared in DIP within a tolerance of 1.
        Assert.Equal(Units.PointsToDip(16), Inlines(heading.Inlines).OfType<Run>().First().FontSize, 1);
        var image = paras.SelectMany(p => Inlines(p.Inlines)).OfType<InlineUIContainer>().Single().Child as Image;
        Assert.Equal(Png, FlowFactory.GetImageData(image)!.Bytes);
        // The page break must come back as a top-level block placed directly after the heading
        // paragraph.
        var pageBreak = doc.Blocks.First(FlowFactory.IsPageBreak);
        Assert.Equal("Kapitel", Text((Paragraph)pageBreak.PreviousBlock));
        var table = DocumentIO.Walk(doc.Blocks).OfType<Table>().Single();
        Assert.Equal(["A1", "B1", "A2", "B2"], table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells)
            .Select(c => string.Concat(c.Blocks.OfType<Paragraph>().Select(Text))));
        if (name.EndsWith(".rtf"))
        {
            // RTF keeps the heading's look but no style, and writes list markers as text.
            Assert.Contains(paras, p => Text(p) == "•\tEins");
            return;
        }
        // For DOCX and ODT, the style name survives as the paragraph Tag, and the list comes back
        // as a real List with Disc markers and both items.
        Assert.Equal("Heading1", heading.Tag);
        var list = DocumentIO.Walk(doc.Blocks).OfType<List>().Single();
        Assert.Equal(TextMarkerStyle.Disc, list.MarkerStyle);
        Assert.Equal(2, list.ListItems.Count);
    }

    [Fact]
    public void NumberedParagraphWithAPageBreakBeforeStaysInItsList()
    {
        var settings = new DocumentSettings();
        var doc = FlowFactory.CreateDocument(settings);
        doc.Blocks.Clear();
        var list = new List { MarkerStyle = TextMarkerStyle.Decimal };
        list.ListItems.Add(new ListItem(new Paragraph(new Run("Eins"))));
        list.ListItems.Add(new ListItem(new Paragraph(new Run("Zwei")) { BreakPageBefore = true }));
        doc.Blocks.Add(list);
        // Write and Read work on byte arrays, with the name choosing the format. The item with
        // BreakPageBefore must still read back as a ListItem's paragraph.
        var back = DocumentIO.Read(DocumentIO.Write(doc, settings, "Liste.docx"), "Liste.docx").Document;
        Assert.IsType<ListItem>(DocumentIO.Walk(back.Blocks).OfType<Paragraph>().Single(p => Text(p) == "Zwei").Parent);
    }

    [Fact]
    public void OdtTableHeaderRowsStayOnTop_HeaderAlignmentIsReadBack()
    {
        var settings = new DocumentSettings { HeaderText = "Kopfzeile", HeaderAlign = HeaderFooterAlign.Right };
        // The first part checks that a right-aligned header written to ODT reads back with Right
        // alignment.
        var written = DocumentIO.Read(DocumentIO.Write(FlowFactory.CreateDocument(settings), settings, "Kopf.odt"), "Kopf.odt");
        Assert.Equal(HeaderFooterAlign.Right, written.Settings.HeaderAlign);

        // The second part builds an ODT by hand as a zip holding only content.xml. Its table puts
        // "Monat" in table-header-rows before the body row "Januar", and the reader must keep that
        // order in the first row group. leaveOpen true keeps the MemoryStream usable after the
        // archive is disposed.
        var content = new MemoryStream();
        using (var zip = new ZipArchive(content, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            w.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" " +
                "xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\"><office:body><office:text><table:table>" +
                "<table:table-header-rows><table:table-row><table:table-cell><text:p>Monat</text:p></table:table-cell></table:table-row></table:table-header-rows>" +
                "<table:table-row><table:table-cell><text:p>Januar</text:p></table:table-cell></table:table-row></table:table></office:text></office:body></office:document-content>");
        var table = DocumentIO.Walk(DocumentIO.Read(content.ToArray(), "Tabelle.odt").Document.Blocks).OfType<Table>().Single();
        Assert.Equal(["Monat", "Januar"], table.RowGroups[0].Rows.Select(r => Text((Paragraph)r.Cells[0].Blocks.FirstBlock)));
    }

    [Fact]
    public void RtfKeepsFormattingUpToAPlainReset_AndOnlyTheBodysPicture()
    {
        // A header picture and Word's {\nonshppict} twin of a {\*\shppict} picture are not body text.
        var pict = "{\\pict\\pngblip " + Convert.ToHexString(Png) + "}";
        // "fett" sits in a bold group that \plain ends, and the first space after \plain only
        // closes the control word, so the next run is " normal" without bold. The same picture
        // appears in the header, in \*\shppict and in \nonshppict, yet the body paragraph must
        // receive exactly one InlineUIContainer.
        var rtf = "{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}{\\header Kopf " + pict + "}{\\b fett\\plain  normal}" +
            "{\\*\\shppict" + pict + "}{\\nonshppict" + pict + "}\\par}";
        var p = (Paragraph)DocumentIO.Read(Encoding.ASCII.GetBytes(rtf), "Brief.rtf").Document.Blocks.FirstBlock;
        var runs = Inlines(p.Inlines).OfType<Run>().ToList();
        Assert.Equal(FontWeights.Bold, runs.Single(r => r.Text == "fett").FontWeight);
        Assert.Equal(FontWeights.Normal, runs.Single(r => r.Text == " normal").FontWeight);
        Assert.Single(Inlines(p.Inlines).OfType<InlineUIContainer>());
    }

    [Fact]
    public void HtmlFontSizesKeepTheirDecimalPointUnderAGermanCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal separator, and the former culture is restored in
        // finally so that later tests are not affected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The sizes 10.5, 9.5 and 8.5 pt are set on the document, the paragraph and the run,
            // and each must appear in the CSS with a decimal point.
            var settings = new DocumentSettings { DefaultFontSize = Units.PointsToDip(10.5) };
            var doc = FlowFactory.CreateDocument(settings);
            doc.Blocks.Clear();
            doc.Blocks.Add(new Paragraph(new Run("klein") { FontSize = Units.PointsToDip(8.5) }) { FontSize = Units.PointsToDip(9.5) });
            var html = Encoding.UTF8.GetString(DocumentIO.Write(doc, settings, "Seite.html"));
            Assert.Contains("body{font-family:'Calibri',Calibri,Arial,sans-serif;font-size:10.5pt;", html);
            Assert.Contains("font-size:9.5pt;", html);
            Assert.Contains("font-size:8.5pt;", html);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void HtmlIsWrittenWithHeadingDecorationsListTableAndImage()
    {
        var settings = new DocumentSettings();
        var html = Encoding.UTF8.GetString(DocumentIO.Write(Sample(settings), settings, "Seite.html"));
        // Heading1 must become h1, bold and decorations must become inline span styles, the list
        // ul and li, the cells td, and the image a base64 data URI of the same bytes.
        Assert.Contains(">Kapitel</h1>", html);
        Assert.Contains("font-weight:bold;\">fett</span>", html);
        Assert.Contains("text-decoration:underline line-through;\">markiert</span>", html);
        Assert.Matches("<ul>\\s*<li><p[^>]*>Eins</p>", html);
        Assert.Matches("<td><p[^>]*>B2</p>", html);
        Assert.Contains("src=\"data:image/png;base64," + Convert.ToBase64String(Png), html);
    }

    [Fact]
    public void PlainTextAndWebPagesAreReadLineByLine_TextIsWrittenBack()
    {
        // The input starts with a UTF-8 BOM and uses CRLF, and it must read as two paragraphs.
        // Writing it to .md must give the lines joined by a bare \n, and the exact comparison also
        // rules out a BOM in the output.
        var read = DocumentIO.Read(Encoding.UTF8.GetBytes("\uFEFFErste Zeile\r\nZweite Zeile"), "Notiz.txt");
        Assert.Equal(2, read.Document.Blocks.Count);
        Assert.Equal("Erste Zeile\nZweite Zeile", Encoding.UTF8.GetString(DocumentIO.Write(read.Document, read.Settings, "Notiz.md")));

        // Entities are decoded, h1 and p become paragraphs, and br splits "Ein Text" from
        // "weiter". The title text does not appear in PlainText, which joins paragraphs with \n.
        var page = DocumentIO.Read(Encoding.UTF8.GetBytes("<html><head><title>T</title></head><body><h1>Gr&uuml;&szlig;e</h1>\n<p>Ein <b>Text</b><br>weiter</p></body></html>"), "Seite.htm");
        Assert.Equal("Grüße\nEin Text\nweiter", DocumentIO.PlainText(page.Document));
    }

    [Fact]
    public void UnknownFileTypeIsRefused()
    {
        // Unknown extensions throw NotSupportedException on read, and so does writing .dotx.
        // CanSaveNatively is false for .docm and ignores case, as "Brief.ODT" shows.
        Assert.Throws<NotSupportedException>(() => DocumentIO.Read([1, 2, 3], "Bild.xyz"));
        Assert.Throws<NotSupportedException>(() => DocumentIO.Write(new FlowDocument(), new DocumentSettings(), "Vorlage.dotx"));
        Assert.False(DocumentIO.CanSaveNatively("Makros.docm"));
        Assert.True(DocumentIO.CanSaveNatively("Brief.ODT"));
    }
}

/*
 * Builds a new FlowDocument for a named template kind and also writes page setup into the
 * DocumentSettings passed in, such as margins, title, header and footer, so the caller sees those
 * changes. Each case appends blocks in reading order. Para builds a paragraph directly from text,
 * Styled applies a named style from FlowFactory, and InfoTable and TaskTable size their columns
 * from the text width. That width is read at call time, so a case must change the margins before
 * it builds any table. An unknown kind yields one empty default paragraph.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RalsaTia.Core.Model;

namespace RalsaTia;

/// <summary>
/// Vorgefertigte Vorlagen:
/// Brief, Bericht mit Kopf-/Fußzeile, Meeting-Protokoll, Lebenslauf.
/// </summary>
internal static class Templates
{
    public static FlowDocument Create(string kind, DocumentSettings s, string author)
    {
        var doc = FlowFactory.CreateDocument(s);
        // Any blocks that CreateDocument already added are dropped, so each template starts from
        // an empty body.
        doc.Blocks.Clear();
        // The culture is fixed to de-DE, so the date shows the day, the full German month name and
        // a four-digit year whatever the UI culture is.
        string today = DateTime.Today.ToString("d. MMMM yyyy", CultureInfo.GetCultureInfo("de-DE"));

        switch (kind)
        {
            case "letter":
                // Margins are given in centimetres and converted to DIP. The letter case builds no
                // tables, so these values only affect page layout.
                s.MarginTop = Units.CmToDip(4.5); s.MarginLeft = Units.CmToDip(2.5); s.MarginRight = Units.CmToDip(2.0);
                s.Title = "Brief";
                Add(doc, s, Para("[Ihr Name] · [Straße Nr.] · [PLZ Ort]", 8, 0x606060, align: TextAlignment.Left, after: 12));
                Add(doc, s, Para("[Empfänger]\n[Firma]\n[Straße Nr.]\n[PLZ Ort]", after: 36));
                Add(doc, s, Para("[Ort], " + today, align: TextAlignment.Right, after: 24));
                Add(doc, s, Para("[Betreff]", bold: true, after: 18));
                Add(doc, s, Para("Sehr geehrte Damen und Herren,", after: 8));
                Add(doc, s, Para("[Hier beginnt Ihr Text.]", after: 8));
                Add(doc, s, Para("[Weiterer Absatz.]", after: 18));
                Add(doc, s, Para("Mit freundlichen Grüßen", after: 36));
                // An empty author string falls back to the bracketed placeholder. The same rule is
                // used in the minutes and CV cases.
                Add(doc, s, Para(author.Length > 0 ? author : "[Ihr Name]", after: 8));
                s.FooterText = "[Bankverbindung] · [Telefon] · [E-Mail]"; s.FooterAlign = HeaderFooterAlign.Center;
                break;

            case "report":
                s.Title = "Bericht";
                Add(doc, s, Styled("Title", "[Titel des Berichts]", s));
                Add(doc, s, Styled("Subtitle", "[Untertitel] · " + today, s));
                Add(doc, s, Styled("Heading1", "1. Einleitung", s));
                Add(doc, s, Para("[Ausgangslage und Ziel des Berichts.]", after: 8));
                Add(doc, s, Styled("Heading1", "2. Ergebnisse", s));
                Add(doc, s, Para("[Wichtigste Ergebnisse.]", after: 8));
                var list = new List { MarkerStyle = TextMarkerStyle.Disc };
                foreach (var item in new[] { "[Punkt 1]", "[Punkt 2]", "[Punkt 3]" })
                    list.ListItems.Add(new ListItem(Para(item, after: 2)));
                // Lists and tables are not Paragraphs, so they go straight into doc.Blocks instead
                // of through Add.
                doc.Blocks.Add(list);
                Add(doc, s, Styled("Heading1", "3. Fazit", s));
                Add(doc, s, Para("[Zusammenfassung und nächste Schritte.]", after: 8));
                // The braced tokens are stored literally in the footer text. Nothing here replaces
                // them with page numbers.
                s.FooterText = "Seite {SEITE} von {SEITEN}";
                s.HeaderText = "[Titel des Berichts]"; s.HeaderAlign = HeaderFooterAlign.Right;
                break;

            case "minutes":
                s.Title = "Protokoll";
                Add(doc, s, Styled("Title", "Protokoll", s));
                // Each tuple becomes one row, with a bold label in the narrow left column and the
                // value on the right.
                doc.Blocks.Add(InfoTable(s,
                    ("Datum", today), ("Ort", "[Ort / Online]"), ("Leitung", "[Name]"),
                    ("Protokoll", author.Length > 0 ? author : "[Name]"),
                    ("Teilnehmende", "[Namen]")));
                Add(doc, s, Styled("Heading1", "Tagesordnung", s));
                var ol = new List { MarkerStyle = TextMarkerStyle.Decimal };
                foreach (var item in new[] { "[Thema 1]", "[Thema 2]", "Verschiedenes" })
                    ol.ListItems.Add(new ListItem(Para(item, after: 2)));
                doc.Blocks.Add(ol);
                Add(doc, s, Styled("Heading1", "Beschlüsse und Aufgaben", s));
                doc.Blocks.Add(TaskTable(s));
                s.FooterText = "Protokoll vom {DATUM} · Seite {SEITE}";
                break;

            case "cv":
                s.Title = "Lebenslauf";
                Add(doc, s, Styled("Title", author.Length > 0 ? author : "[Vorname Nachname]", s));
                Add(doc, s, Styled("Subtitle", "[Adresse] · [Telefon] · [E-Mail]", s));
                Add(doc, s, Styled("Heading1", "Berufserfahrung", s));
                doc.Blocks.Add(InfoTable(s, ("[MM/JJJJ] – heute", "[Position], [Firma]\n[Aufgaben und Erfolge]"),
                                            ("[MM/JJJJ] – [MM/JJJJ]", "[Position], [Firma]")));
                Add(doc, s, Styled("Heading1", "Ausbildung", s));
                doc.Blocks.Add(InfoTable(s, ("[JJJJ] – [JJJJ]", "[Abschluss], [Hochschule/Schule]")));
                Add(doc, s, Styled("Heading1", "Kenntnisse", s));
                doc.Blocks.Add(InfoTable(s, ("Sprachen", "[Deutsch (Muttersprache), Englisch (fließend)]"), ("EDV", "[Programme]")));
                Add(doc, s, Para("[Ort], " + today, after: 0));
                break;

            // The default case also covers null or misspelled kinds, which produce an empty
            // document instead of an error.
            default:
                // Leeres Dokument
                doc.Blocks.Add(FlowFactory.CreateParagraph(s));
                break;
        }
        return doc;
    }

    /// <summary>
    /// The settings parameter is not used. The helper only appends the paragraph.
    /// </summary>
    private static void Add(FlowDocument doc, DocumentSettings s, Paragraph p) => doc.Blocks.Add(p);

    private static Paragraph Para(string text, double? size = null, uint? color = null, bool bold = false,
        TextAlignment align = TextAlignment.Left, double after = 8)
    {
        // The spacing after the paragraph is given in points and becomes the bottom margin in DIP.
        // The top margin is 0, so only this value separates one paragraph from the next.
        var p = new Paragraph { Margin = new Thickness(0, 0, 0, Units.PointsToDip(after)), TextAlignment = align };
        // The text "[Empfänger]\n[Firma]" becomes Run, LineBreak, Run. The lines then share one
        // paragraph and its single bottom spacing.
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) p.Inlines.Add(new LineBreak());
            p.Inlines.Add(new Run(lines[i]));
        }
        // When no size or colour is passed, none is set here, so the paragraph keeps whatever it
        // would get from the document.
        if (size.HasValue) p.FontSize = Units.PointsToDip(size.Value);
        if (color.HasValue) p.Foreground = FlowFactory.Brush(color.Value);
        if (bold) p.FontWeight = FontWeights.Bold;
        return p;
    }

    private static Paragraph Styled(string style, string text, DocumentSettings s)
    {
        var p = new Paragraph(new Run(text));
        FlowFactory.ApplyStyle(p, FlowFactory.FindStyle(style), s);
        return p;
    }

    private static Table InfoTable(DocumentSettings s, params (string label, string value)[] rows)
    {
        // With PageWidth 800 and 100 for each side margin, textWidth is 600. The columns then get
        // 180 and 420, which fill the text area exactly.
        double textWidth = s.PageWidth - s.MarginLeft - s.MarginRight;
        var t = new Table { CellSpacing = 0 };
        t.Columns.Add(new TableColumn { Width = new GridLength(textWidth * 0.30) });
        t.Columns.Add(new TableColumn { Width = new GridLength(textWidth * 0.70) });

        var tg = new TableRowGroup();
        foreach (var (label, value) in rows)
        {
            var row = new TableRow();
            // The 8-unit right padding keeps the label text away from the value column.
            row.Cells.Add(new TableCell(Para(label, bold: true, color: 0x404040, after: 4)) { Padding = new Thickness(0, 2, 8, 2) });
            row.Cells.Add(new TableCell(Para(value, after: 4)) { Padding = new Thickness(0, 2, 0, 2) });
            tg.Rows.Add(row);
        }
        t.RowGroups.Add(tg);
        return t;
    }

    private static Table TaskTable(DocumentSettings s)
    {
        double textWidth = s.PageWidth - s.MarginLeft - s.MarginRight;
        var t = new Table { CellSpacing = 0 };
        // The fractions add up to 1.0, so the three columns span the full text width, for example
        // 330, 150 and 120 when textWidth is 600.
        foreach (double f in new[] { 0.55, 0.25, 0.20 })
            t.Columns.Add(new TableColumn { Width = new GridLength(textWidth * f) });

        var tg = new TableRowGroup();
        // The local function adds each row to the shared row group tg, so rows appear in the order
        // of the calls below.
        void Row(bool header, string[] cells)
        {
            var row = new TableRow();
            foreach (string c in cells)
            {
                var cell = new TableCell(Para(c, bold: header, after: 0))
                {
                    BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(5, 2, 5, 2),
                };
                // Only header cells get the background fill. Every cell gets the thin black
                // border.
                if (header) cell.Background = FlowFactory.Brush(0xD9E2F3);
                row.Cells.Add(cell);
            }
            tg.Rows.Add(row);
        }
        Row(true, new[] { "Aufgabe / Beschluss", "Verantwortlich", "Termin" });
        Row(false, new[] { "[Aufgabe]", "[Name]", "[Datum]" });
        Row(false, new[] { "[Aufgabe]", "[Name]", "[Datum]" });
        t.RowGroups.Add(tg);
        return t;
    }
}

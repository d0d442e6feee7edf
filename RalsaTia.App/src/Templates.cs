/*
 * Builds a WPF FlowDocument for a template kind ("letter", "report", "minutes" or "cv") with
 * bracketed placeholders, today's date in German long form, and the author name when it is
 * non-empty. Create starts from FlowFactory.CreateDocument and clears its blocks. It then appends
 * paragraphs from Para (plain text split on newlines) and Styled (a named document style), plus
 * lists and tables sized to the text width. It also writes the title, margins, header and footer
 * into the given DocumentSettings, so the caller's settings object changes as a side effect. Any
 * unknown kind gets a single paragraph from FlowFactory.CreateParagraph.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RalsaTia.Core.Model;

namespace RalsaTia
{
    /// <summary>Eingebaute Dokumentvorlagen (Brief, Bericht, Protokoll, Lebenslauf)
    /// mit Beispieltext und Ausfüllfeldern.</summary>
    static class Templates
    {
        /// <summary>Erstellt ein Dokument der gewählten Art. <paramref name="author"/> wird
        /// bevorzugt als Name genommen (sonst ein Ausfüllfeld).</summary>
        public static FlowDocument Create(string kind, DocumentSettings s, string author)
        {
            var doc = FlowFactory.CreateDocument(s);
            // Clearing the blocks makes the template content replace whatever the factory document
            // started with.
            doc.Blocks.Clear();
            // The date is always in German form (day, dot, German month name, four-digit year),
            // whatever the current culture.
            var date = DateTime.Today.ToString("d. MMMM yyyy",
                System.Globalization.CultureInfo.GetCultureInfo("de-DE"));

            switch (kind)
            {
                case "letter":
                    // Letters change only the top, left and right margins of s (4.5, 2.5 and 2 cm
                    // converted to device-independent units). The bottom margin keeps its value.
                    s.MarginTop = Units.CmToDip(4.5);
                    s.MarginLeft = Units.CmToDip(2.5);
                    s.MarginRight = Units.CmToDip(2);
                    s.Title = "Brief";
                    // The sender line is 8 pt in color 0x606060, with 12 pt of space after it.
                    Add(doc, s, Para("[Ihr Name] · [Straße Nr.] · [PLZ Ort]", 8, 0x606060, after: 12));
                    // Each '\n' becomes a LineBreak, so the recipient block is one paragraph with
                    // four lines.
                    Add(doc, s, Para("[Empfänger]\n[Firma]\n[Straße Nr.]\n[PLZ Ort]", after: 36));
                    Add(doc, s, Para("[Ort], " + date, after: 24,
                        align: TextAlignment.Right));
                    Add(doc, s, Para("[Betreff]", bold: true, after: 18));
                    Add(doc, s, Para("Sehr geehrte Damen und Herren,", after: 8));
                    Add(doc, s, Para("[Hier beginnt Ihr Text.]", after: 8));
                    Add(doc, s, Para("[Weiterer Absatz.]", after: 18));
                    Add(doc, s, Para("Mit freundlichen Grüßen", after: 36));
                    // author must be non-null here because its Length is read. An empty author
                    // yields the placeholder.
                    Add(doc, s, Para(author.Length > 0 ? author : "[Ihr Name]", after: 8));
                    s.FooterText = "[Bankverbindung] · [Telefon] · [E-Mail]";
                    s.FooterAlign = HeaderFooterAlign.Left;
                    break;
                case "report":
                    s.Title = "Bericht";
                    Add(doc, s, Styled("Title", "[Titel des Berichts]", s));
                    Add(doc, s, Styled("Subtitle", "[Untertitel] · " + date, s));
                    Add(doc, s, Styled("Heading1", "1. Einleitung", s));
                    Add(doc, s, Para("[Ausgangslage und Ziel des Berichts.]"));
                    Add(doc, s, Styled("Heading1", "2. Ergebnisse", s));
                    Add(doc, s, Para("[Wichtigste Ergebnisse.]"));
                    // Lists and tables go straight into doc.Blocks because Add accepts only a
                    // Paragraph.
                    var list = new List { MarkerStyle = TextMarkerStyle.Disc };
                    foreach (var point in new[] { "[Punkt 1]", "[Punkt 2]", "[Punkt 3]" })
                        list.ListItems.Add(new ListItem(Para(point, after: 2)));
                    doc.Blocks.Add(list);
                    Add(doc, s, Styled("Heading1", "3. Fazit", s));
                    Add(doc, s, Para("[Zusammenfassung und nächste Schritte.]"));
                    // {SEITE} and {SEITEN} stay as literal tokens in the footer text, and this
                    // method does not expand them.
                    s.FooterText = "Seite {SEITE} von {SEITEN}";
                    s.HeaderText = "[Titel des Berichts]";
                    s.HeaderAlign = HeaderFooterAlign.Right;
                    break;
                case "minutes":
                    s.Title = "Protokoll";
                    Add(doc, s, Styled("Title", "Protokoll", s));
                    doc.Blocks.Add(InfoTable(s,
                        ("Datum", date),
                        ("Ort", "[Ort / Online]"),
                        ("Leitung", "[Name]"),
                        ("Protokoll", author.Length > 0 ? author : "[Name]"),
                        ("Teilnehmende", "[Namen]")));
                    Add(doc, s, Styled("Heading1", "Tagesordnung", s));
                    var agenda = new List { MarkerStyle = TextMarkerStyle.Decimal };
                    foreach (var item in new[] { "[Thema 1]", "[Thema 2]", "Verschiedenes" })
                        agenda.ListItems.Add(new ListItem(Para(item, after: 2)));
                    doc.Blocks.Add(agenda);
                    Add(doc, s, Styled("Heading1", "Beschlüsse und Aufgaben", s));
                    doc.Blocks.Add(TaskTable(s));
                    // {DATUM} is likewise stored unexpanded in the footer, unlike the date already
                    // written into the body.
                    s.FooterText = "Protokoll vom {DATUM} · Seite {SEITE}";
                    break;
                case "cv":
                    s.Title = "Lebenslauf";
                    Add(doc, s, Styled("Title", author.Length > 0 ? author : "[Vorname Nachname]", s));
                    Add(doc, s, Styled("Subtitle", "[Adresse] · [Telefon] · [E-Mail]", s));
                    Add(doc, s, Styled("Heading1", "Berufserfahrung", s));
                    doc.Blocks.Add(InfoTable(s,
                        ("[MM/JJJJ] – heute", "[Position], [Firma]\n[Aufgaben und Erfolge]"),
                        ("[MM/JJJJ] – [MM/JJJJ]", "[Position], [Firma]")));
                    Add(doc, s, Styled("Heading1", "Ausbildung", s));
                    doc.Blocks.Add(InfoTable(s,
                        ("[JJJJ] – [JJJJ]", "[Abschluss], [Hochschule/Schule]")));
                    Add(doc, s, Styled("Heading1", "Kenntnisse", s));
                    doc.Blocks.Add(InfoTable(s,
                        ("Sprachen", "[Deutsch (Muttersprache), Englisch (fließend)]"),
                        ("EDV", "[Programme]")));
                    Add(doc, s, Para("[Ort], " + date, after: 0));
                    break;
                default:
                    doc.Blocks.Add(FlowFactory.CreateParagraph(s));
                    break;
            }
            return doc;
        }

        static void Add(FlowDocument doc, DocumentSettings s, Paragraph p)
            => doc.Blocks.Add(p);

        /// <summary>
        /// size and after are in points and are converted to device-independent units. The
        /// paragraph has no top margin and 8 pt after it by default. A null size or color keeps the
        /// document's inherited value.
        /// </summary>
        static Paragraph Para(string text, double? size = null, uint? color = null,
                              bool bold = false, TextAlignment align = TextAlignment.Left,
                              double after = 8)
        {
            var p = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, Units.PointsToDip(after)),
                TextAlignment = align,
            };
            // Each line becomes a Run, with a LineBreak before every line except the first, so
            // "a\nb" gives Run a, LineBreak, Run b.
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0) p.Inlines.Add(new LineBreak());
                p.Inlines.Add(new Run(lines[i]));
            }
            if (size is { } sz) p.FontSize = Units.PointsToDip(sz);
            if (color is { } c) p.Foreground = FlowFactory.Brush(c);
            if (bold) p.FontWeight = FontWeights.Bold;
            return p;
        }

        static Paragraph Styled(string style, string text, DocumentSettings s)
        {
            var p = new Paragraph(new Run(text));
            // The formatting comes from the style found by name, applied together with the
            // document settings s.
            FlowFactory.ApplyStyle(p, FlowFactory.FindStyle(style), s);
            return p;
        }

        /// <summary>Zweispaltige Tabelle (30/70) für Bezeichnung und Wert.</summary>
        static Table InfoTable(DocumentSettings s, params (string Left, string Right)[] rows)
        {
            // Text width is the page width minus the left and right margins. For example, 794 - 96
            // - 76 = 622 gives columns of 186.6 and 435.4.
            var pageWidth = s.PageWidth - s.MarginLeft - s.MarginRight;
            // Zero cell spacing makes the cells touch, with gaps coming only from padding.
            var table = new Table { CellSpacing = 0 };
            table.Columns.Add(new TableColumn { Width = new GridLength(pageWidth * 0.3) });
            table.Columns.Add(new TableColumn { Width = new GridLength(pageWidth * 0.7) });
            var group = new TableRowGroup();
            foreach (var (left, right) in rows)
            {
                var row = new TableRow();
                // The label cell is bold in 0x404040 and has 8 units of right padding to separate
                // it from the value.
                row.Cells.Add(new TableCell(Para(left, bold: true, color: 0x404040, after: 4))
                {
                    Padding = new Thickness(0, 2, 8, 2),
                });
                row.Cells.Add(new TableCell(Para(right, after: 4))
                {
                    Padding = new Thickness(0, 2, 0, 2),
                });
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>Beschlüsse-Tabelle mit drei Spalten (Aufgabe, Verantwortlich, Termin).</summary>
        static Table TaskTable(DocumentSettings s)
        {
            var pageWidth = s.PageWidth - s.MarginLeft - s.MarginRight;
            var table = new Table { CellSpacing = 0 };
            // The fractions add up to 1.0, so the three columns fill the text width (55%, 25%,
            // 20%).
            foreach (var w in new[] { 0.55, 0.25, 0.2 })
                table.Columns.Add(new TableColumn { Width = new GridLength(pageWidth * w) });
            var group = new TableRowGroup();
            // The local Row function adds its row to the shared group. Header cells are bold with
            // background 0xD9E2F3.
            void Row(bool header, string[] cells)
            {
                var row = new TableRow();
                foreach (var text in cells)
                {
                    // Cells use zero space after the paragraph and rely on the cell padding for
                    // spacing.
                    var cell = new TableCell(Para(text, bold: header, after: 0))
                    {
                        BorderBrush = Brushes.Black,
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(5, 2, 5, 2),
                    };
                    if (header) cell.Background = FlowFactory.Brush(0xD9E2F3);
                    row.Cells.Add(cell);
                }
                group.Rows.Add(row);
            }
            // The header row comes first, followed by two empty placeholder rows.
            Row(true, ["Aufgabe / Beschluss", "Verantwortlich", "Termin"]);
            Row(false, ["[Aufgabe]", "[Name]", "[Datum]"]);
            Row(false, ["[Aufgabe]", "[Name]", "[Datum]"]);
            table.RowGroups.Add(group);
            return table;
        }
    }
}

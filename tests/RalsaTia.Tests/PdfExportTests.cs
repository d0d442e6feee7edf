using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using Avalonia.Headless.XUnit;
using RalsaTia.App;
using RalsaTia.App.Editor;
using RalsaTia.Core.Model;
using SkiaSharp;
using Xunit;

namespace RalsaTia.Tests;

public class PdfExportTests
{
    [AvaloniaFact]
    public async Task ExportsEachPageAsTextAtThePageSizeOfTheSettings()
    {
        // A5: 148 x 210 mm, so the page size cannot come from the A4 default. Skia rounds it to whole points.
        var settings = new DocumentSettings { PageWidth = Units.MmToDip(148), PageHeight = Units.MmToDip(210), Title = "Bericht", Author = "Erika Muster" };
        var title = new Paragraph(new Run("Quartalsbericht"));
        FlowFactory.ApplyStyle(title, FlowFactory.FindStyle("Heading1"), settings);
        var row = new TableRow();
        row.Cells.Add(new TableCell(new Paragraph(new Run("Umsatz"))));
        row.Cells.Add(new TableCell(new Paragraph(new Run("4711"))));
        var table = new Table();
        table.RowGroups.Add(new TableRowGroup());
        table.RowGroups[0].Rows.Add(row);
        using var bitmap = new SKBitmap(8, 8);
        bitmap.Erase(SKColors.Red);
        var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        var doc = FlowFactory.CreateDocument(settings);
        doc.Blocks.Clear();
        doc.Blocks.Add(title);
        // "ti" is one ligature glyph in Carlito; its letters must stay in the PDF.
        doc.Blocks.Add(new Paragraph(new Run("Die Umsätze stiegen stark.")));
        doc.Blocks.Add(table);
        doc.Blocks.Add(new Paragraph(FlowFactory.CreateImage(png, "image/png", 64, 64)));
        doc.Blocks.Add(FlowFactory.CreatePageBreak());
        doc.Blocks.Add(new Paragraph(new Run("Zweite Seite")));
        var editor = new DocumentEditor();
        editor.Load(doc, settings, "bericht.docx");

        var path = Path.Combine(Path.GetTempPath(), $"pdfexport-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, await PdfExport.ExportAsync(editor));
        var html = Run("pdftotext", "-bbox", path, "-");
        var images = Run("pdfimages", "-list", path);
        File.Delete(path);

        Assert.Contains("<title>Bericht</title>", html);
        Assert.Contains("<meta name=\"Author\" content=\"Erika Muster\"/>", html);
        var pages = html.Split("<page width=\"420.000000\" height=\"595.000000\">");
        Assert.Equal(3, pages.Length);
        // Text is placed in points: the heading starts at the left margin (94.49 DIP = 70.87 pt).
        var heading = Regex.Match(pages[1], "xMin=\"([0-9.]+)\"[^>]*>Quartalsbericht<");
        Assert.Equal(settings.MarginLeft * 0.75, double.Parse(heading.Groups[1].Value, CultureInfo.InvariantCulture), 0.5);
        foreach (var word in new[] { ">Umsatz<", ">4711<", ">stiegen<" }) Assert.Contains(word, pages[1]);
        Assert.Contains(">Zweite<", pages[2]);
        // The 8 x 8 PNG is in the PDF and kept lossless (encoding "image", not "jpeg").
        Assert.Matches(" image +8 +8 +rgb +3 +8 +image ", images);
    }

    private static string Run(string tool, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}

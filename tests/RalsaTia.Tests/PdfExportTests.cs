using System.Diagnostics;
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
        var heading = new Paragraph(new Run("Quartalsbericht"));
        FlowFactory.ApplyStyle(heading, FlowFactory.FindStyle("Heading1"), settings);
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
        doc.Blocks.Add(heading);
        doc.Blocks.Add(table);
        doc.Blocks.Add(new Paragraph(FlowFactory.CreateImage(png, "image/png", 64, 64)));
        doc.Blocks.Add(FlowFactory.CreatePageBreak());
        doc.Blocks.Add(new Paragraph(new Run("Zweite Seite")));
        var editor = new DocumentEditor();
        editor.Load(doc, settings, "bericht.docx");

        var path = Path.Combine(Path.GetTempPath(), $"pdfexport-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, await PdfExport.ExportAsync(editor));
        var info = Run("pdfinfo", path);
        var pages = Run("pdftotext", "-layout", path, "-").Split('\f');
        var images = Run("pdfimages", "-list", path);
        File.Delete(path);

        Assert.Contains("Pages:           2", info);
        Assert.Contains("Page size:       420 x 595 pts", info);
        Assert.Contains("Title:           Bericht", info);
        Assert.Contains("Author:          Erika Muster", info);
        Assert.Contains("Quartalsbericht", pages[0]);
        Assert.Matches("Umsatz +4711", pages[0]);
        Assert.Contains("Zweite Seite", pages[1]);
        Assert.Contains(" image ", images);
    }

    private static string Run(string tool, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}

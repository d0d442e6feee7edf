using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Skia.Helpers;
using RalsaTia.App.Editor;
using RalsaTia.Core.Model;
using SkiaSharp;

namespace RalsaTia.App;

/// <summary>
/// PDF-Export: jede Seite so, wie der Editor sie zeigt, über Skias PDF-Ausgabe. Schrift bleibt
/// Text (durchsuchbar), Titel, Autor, Thema und Stichwörter kommen aus den Dokumenteinstellungen.
/// </summary>
public static class PdfExport
{
    public static async Task<byte[]> ExportAsync(DocumentEditor editor)
    {
        var s = editor.Settings;
        using var stream = new MemoryStream();
        // Der Konstruktor setzt Raster-DPI und Bildqualität auf Skias Vorgaben (verlustfrei);
        // ohne ihn stünden beide auf 0 und Bilder würden zu grobem JPEG.
        using (var pdf = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata(SKDocument.DefaultRasterDpi)
               {
                   Title = s.Title, Author = s.Author, Subject = s.Subject, Keywords = s.Keywords, Creator = "RalsaTia",
               }))
        {
            var size = new Size(s.PageWidth, s.PageHeight);
            for (int i = 0; i < editor.PageCount; i++)
            {
                var canvas = pdf.BeginPage((float)Units.DipToPoints(s.PageWidth), (float)Units.DipToPoints(s.PageHeight));
                var page = new PageVisual(editor, i);
                page.Measure(size);
                page.Arrange(new Rect(size));
                await DrawingContextHelper.RenderAsync(canvas, page);
                pdf.EndPage();
            }
            pdf.Close();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Eine Seite des Editors als Visual, damit Avalonia sie auf die PDF-Fläche zeichnet. Avalonia
    /// setzt die Matrix der Fläche selbst, daher steht die Umrechnung DIP → Punkt hier.
    /// </summary>
    private sealed class PageVisual(DocumentEditor editor, int index) : Control
    {
        public override void Render(DrawingContext context)
        {
            using (context.PushTransform(Matrix.CreateScale(1 / Units.DipPerPoint, 1 / Units.DipPerPoint)))
                editor.RenderPage(context, index);
        }
    }
}

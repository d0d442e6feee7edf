/*
 * Builds a print-ready copy of an editor FlowDocument and wraps its paginator so header and footer
 * text is drawn over each page. Prepare gives the copy the page size, margins as padding and a
 * single fixed-width column. CreatePaginator sizes the copy's own paginator to the same page and
 * wraps it in HeaderFooterPaginator, which forwards page count and size and overlays the text in
 * GetPage. PdfExporter calls CreatePaginator on the result of Prepare with the same settings.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RalsaTia.Core.Docx;
using RalsaTia.Core.Model;

namespace RalsaTia.Core.Export;

// Page splitting. So that the editor's document keeps its state, page width, margins and
// header/footer are only ever set on a copy loaded anew through a DocX round trip.
public static class PagedDocument
{
    public static FlowDocument Prepare(FlowDocument editorDocument, DocumentSettings s)
    {
        var docxBytes = DocxWriter.Write(editorDocument, s);
        var copy = DocxReader.Read(docxBytes, true).Document;
        copy.PageWidth = s.PageWidth;
        copy.PageHeight = s.PageHeight;
        copy.PagePadding = new Thickness(s.MarginLeft, s.MarginTop, s.MarginRight, s.MarginBottom);
        // A column as wide as the whole page, with no gap and no flexing, leaves room for only one
        // column, so the padding alone sets the text area.
        copy.ColumnWidth = s.PageWidth;
        copy.ColumnGap = 0;
        copy.IsColumnWidthFlexible = false;
        copy.Background = Brushes.White;
        return copy;
    }

    public static DocumentPaginator CreatePaginator(FlowDocument printDocument, DocumentSettings s, string fileName)
    {
        var inner = ((IDocumentPaginatorSource)printDocument).DocumentPaginator;
        // Uses the same width and height as Prepare, so the pages break where the copy's layout
        // expects.
        inner.PageSize = new Size(s.PageWidth, s.PageHeight);
        return new HeaderFooterPaginator(inner, s, fileName);
    }

    private sealed class HeaderFooterPaginator : DocumentPaginator
    {
        private readonly DocumentPaginator _inner;
        private readonly DocumentSettings _s;
        private readonly string _fileName;

        public HeaderFooterPaginator(DocumentPaginator inner, DocumentSettings s, string fileName)
        {
            _inner = inner; _s = s; _fileName = fileName;
            // Computing the count here makes PageCount valid before the first GetPage call;
            // PdfExporter reads PageCount to drive its loop.
            _inner.ComputePageCount();
        }

        public override bool IsPageCountValid => _inner.IsPageCountValid;
        public override int PageCount => _inner.PageCount;
        public override Size PageSize
        {
            get => _inner.PageSize;
            set => _inner.PageSize = value;
        }
        public override IDocumentPaginatorSource Source => _inner.Source;

        public override DocumentPage GetPage(int pageNumber)
        {
            var page = _inner.GetPage(pageNumber);
            // When both texts are empty or whitespace, the inner page is returned as is, with no
            // extra visuals.
            if (_s.HeaderText.Trim().Length == 0 && _s.FooterText.Trim().Length == 0) return page;

            // The page's visual is added first and the text visual second, so the header and
            // footer draw on top of the page content.
            var cv = new ContainerVisual();
            cv.Children.Add(page.Visual);

            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                if (_s.HeaderText.Trim().Length > 0)
                    DrawText(dc, DocumentSettings.ExpandPlaceholders(_s.HeaderText, pageNumber + 1, PageCount, _fileName), _s.HeaderAlign, top: true);
                if (_s.FooterText.Trim().Length > 0)
                    DrawText(dc, DocumentSettings.ExpandPlaceholders(_s.FooterText, pageNumber + 1, PageCount, _fileName), _s.FooterAlign, top: false);
            }
            cv.Children.Add(dv);
            // The new page keeps the inner page's size, bleed box and content box; only its visual
            // changes.
            return new DocumentPage(cv, page.Size, page.BleedBox, page.ContentBox);
        }

        private void DrawText(DrawingContext dc, string text, HeaderFooterAlign align, bool top)
        {
            // The family string names the configured font, then Calibri and Arial, which WPF tries
            // in order when the earlier ones are missing.
            var tf = new FormattedText(text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily(_s.HeaderFooterFont + ", Calibri, Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                _s.HeaderFooterFontSize, new SolidColorBrush(Color.FromRgb(64, 64, 64)), 1.0)
            {
                // Text wraps within the space between the side margins, at least 10 units wide,
                // and is aligned across it; for example, an 816-wide page with 96 on each side
                // gives 624.
                MaxTextWidth = Math.Max(10, _s.PageWidth - _s.MarginLeft - _s.MarginRight),
                TextAlignment = align switch
                {
                    HeaderFooterAlign.Center => System.Windows.TextAlignment.Center,
                    HeaderFooterAlign.Right => System.Windows.TextAlignment.Right,
                    _ => System.Windows.TextAlignment.Left
                }
            };
            // Centres the text in its margin but keeps it at least 12 from the page edge. With a
            // 96 top margin and 16-high text, the header y is 48 - 8 = 40. On a 1056-high page,
            // the footer y is 1056 - (48 + 8) = 1000.
            double y = top
                ? Math.Max(12, _s.MarginTop / 2 - tf.Height / 2)
                : _s.PageHeight - Math.Max(12, _s.MarginBottom / 2 + tf.Height / 2);
            dc.DrawText(tf, new Point(_s.MarginLeft, y));
        }
    }
}

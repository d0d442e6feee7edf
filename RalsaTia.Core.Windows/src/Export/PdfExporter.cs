/*
 * Exports a FlowDocument to PDF bytes by paging it through PagedDocument and redrawing each page's
 * visual tree with PdfSharp. Export fills in the document metadata, adds one PDF page per
 * paginator page and hands each page visual to a new VisualRenderer. VisualRenderer recurses
 * through visuals and drawings. It pushes each offset, transform and clip onto the XGraphics state
 * and restores it afterwards. Glyph runs, geometries and bitmaps become PdfSharp text, rectangles,
 * paths and images. Non-solid brushes are reduced to one colour or dropped.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RalsaTia.Core.Docx;
using RalsaTia.Core.Model;

namespace RalsaTia.Core.Export;

// Writes the rendered tree (each page's Visual) into the PDF in WPF coordinates as they are.
public static class PdfExporter
{
    public static byte[] Export(FlowDocument editorDocument, DocumentSettings s, string fileName)
    {
        // Runs before any page is rendered, ahead of the XFont creation in FontFor, which resolves
        // names through SystemFontResolver.Instance.
        SystemFontResolver.Install();
        var paginator = PagedDocument.CreatePaginator(PagedDocument.Prepare(editorDocument, s), s, fileName);

        var pdf = new PdfDocument();
        // An empty title falls back to the file name without its extension, so "Report.docx" gives
        // "Report".
        pdf.Info.Title = s.Title.Length > 0 ? s.Title : Path.GetFileNameWithoutExtension(fileName);
        pdf.Info.Author = s.Author;
        pdf.Info.Subject = s.Subject;
        pdf.Info.Keywords = s.Keywords;
        pdf.Info.Creator = "RalsaTia";

        for (int p = 0; p < paginator.PageCount; p++)
        {
            var page = paginator.GetPage(p);
            var pg = pdf.AddPage();
            // An 816 by 1056 page in WPF units becomes a 612 by 792 point PDF page.
            pg.Width = XUnit.FromPoint(s.PageWidth * 0.75);
            pg.Height = XUnit.FromPoint(s.PageHeight * 0.75);
            using var gfx = XGraphics.FromPdfPage(pg);
            // The tree is laid out in WPF units (1/96"), so a scale of 0.75 brings it to points (1/72").
            gfx.ScaleTransform(0.75);
            // A new renderer per page means the font cache in VisualRenderer is not shared between
            // pages.
            var renderer = new VisualRenderer(gfx);
            renderer.RenderVisual(page.Visual);
        }

        using var ms = new MemoryStream();
        // Passing false leaves the stream open, so ToArray can still read it afterwards.
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    private sealed class VisualRenderer
    {
        private readonly XGraphics _g;
        private readonly Dictionary<(string family, bool bold, bool italic, double size), XFont> _fonts = new();

        public VisualRenderer(XGraphics g) => _g = g;

        public void RenderVisual(Visual v)
        {
            // Save and Restore keep this visual's offset, transform and clip confined to it and
            // its descendants. The clip is applied after the transforms, so it is read in the
            // visual's local coordinates. Children are rendered after this visual's own drawing,
            // so they paint on top.
            var state = _g.Save();
            Vector offset = VisualTreeHelper.GetOffset(v);
            if (offset.X != 0 || offset.Y != 0) _g.TranslateTransform(offset.X, offset.Y);
            if (VisualTreeHelper.GetTransform(v) is { } t && !t.Value.IsIdentity) _g.MultiplyTransform(ToX(t.Value));
            if (VisualTreeHelper.GetClip(v) is { } clip) Clip(clip);

            // The opacity is read per visual and passed only to this visual's drawing; child
            // visuals read their own.
            double opacity = VisualTreeHelper.GetOpacity(v);
            if (VisualTreeHelper.GetDrawing(v) is { } drawing) RenderDrawing(drawing, opacity);

            int children = VisualTreeHelper.GetChildrenCount(v);
            for (int i = 0; i < children; i++)
                if (VisualTreeHelper.GetChild(v, i) is Visual c) RenderVisual(c);

            _g.Restore(state);
        }

        /// <summary>
        /// WPF Matrix and XMatrix take the same six values in the same order.
        /// </summary>
        private static XMatrix ToX(Matrix m) => new(m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY);

        private void Clip(Geometry clip)
        {
            // Axis-aligned rectangles clip directly, and an empty one adds no clip. Other shapes
            // are flattened through ToPath, and a shape with no figures adds no clip either.
            if (clip is RectangleGeometry r && (r.Transform is null || r.Transform.Value.IsIdentity))
            {
                if (r.Rect.IsEmpty) return;
                _g.IntersectClip(new XRect(r.Rect.X, r.Rect.Y, r.Rect.Width, r.Rect.Height));
            }
            else if (ToPath(clip) is { } path)
            {
                _g.IntersectClip(path);
            }
        }

        private void RenderDrawing(Drawing d, double opacity)
        {
            switch (d)
            {
                case DrawingGroup g:
                    var gs = _g.Save();
                    if (g.Transform is { } t && !t.Value.IsIdentity) _g.MultiplyTransform(ToX(t.Value));
                    if (g.ClipGeometry is { } cg) Clip(cg);
                    // Group opacity multiplies down the tree: a drawing at 0.5 inside a group at
                    // 0.5 draws at 0.25. Drawing types not listed in this switch are skipped.
                    foreach (var child in g.Children) RenderDrawing(child, opacity * g.Opacity);
                    _g.Restore(gs);
                    break;
                case GlyphRunDrawing grd:
                    RenderGlyphRun(grd.GlyphRun, grd.ForegroundBrush, opacity);
                    break;
                case GeometryDrawing gd:
                    RenderGeometry(gd, opacity);
                    break;
                case ImageDrawing id:
                    RenderImage(id.ImageSource, id.Rect, opacity);
                    break;
            }
        }

        /// <summary>
        /// The alpha is scaled by the clamped opacity and rounded; for example, 255 at 0.5 is
        /// 127.5, which rounds to 128.
        /// </summary>
        private static XColor ToXColor(Color c, double opacity)
            => XColor.FromArgb((int)Math.Round(c.A * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B);

        /// <summary>
        /// A solid brush also folds in its own Opacity. A gradient becomes a solid fill in its
        /// first stop's colour. Any other brush gives null, and the caller then skips drawing.
        /// </summary>
        private static XBrush? ToBrush(Brush? b, double opacity) => b switch
        {
            SolidColorBrush s => new XSolidBrush(ToXColor(s.Color, opacity * s.Opacity)),
            GradientBrush gb when gb.GradientStops.Count > 0 => new XSolidBrush(ToXColor(gb.GradientStops[0].Color, opacity)),
            _ => null
        };

        // The WPF family name is resolved through SystemFontResolver, then the XFont is made and cached.
        private XFont FontFor(GlyphTypeface tf, double size)
        {
            // Prefers the en-US family name, then any listed name, then Arial.
            string family = tf.FamilyNames.TryGetValue(CultureInfo.GetCultureInfo("en-US"), out var name)
                ? name : tf.FamilyNames.Values.FirstOrDefault() ?? "Arial";
            // Weights of 600 (SemiBold) and above count as bold; any non-normal style, oblique
            // included, counts as italic.
            bool bold = tf.Weight.ToOpenTypeWeight() >= 600;
            bool italic = tf.Style != FontStyles.Normal;
            // Sizes are rounded to two decimals for the key, so 11.001 and 11.004 share the font
            // created for whichever came first.
            var key = (family, bold, italic, Math.Round(size, 2));
            if (!_fonts.TryGetValue(key, out var font))
            {
                string resolved = SystemFontResolver.Instance.ResolveFamily(family);
                var style = XFontStyleEx.Regular;
                if (bold) style |= XFontStyleEx.Bold;
                if (italic) style |= XFontStyleEx.Italic;
                font = new XFont(resolved, size, style, new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
                _fonts[key] = font;
            }
            return font;
        }

        private void RenderGlyphRun(GlyphRun run, Brush? brush, double opacity)
        {
            var xb = ToBrush(brush, opacity);
            // Nothing is drawn when the brush can't be converted or the run has no characters.
            if (xb is null || run.Characters is null || run.Characters.Count == 0) return;

            XFont font = FontFor(run.GlyphTypeface, run.FontRenderingEmSize);
            Point origin = run.BaselineOrigin;
            var chars = run.Characters;

            // The run is split at each space and drawn word by word.
            int i = 0;
            int segStart = 0;
            // ClusterMap maps a character index to a glyph cluster index. Looking up advances by UTF-16
            // length would shift the x position of later characters after a surrogate pair or a
            // combined cluster.
            var glyphX = new double[run.GlyphIndices.Count + 1];
            double CharX(int charIndex)
            {
                // Without a cluster map entry, the character index is used as the glyph index,
                // capped at the last entry.
                int cluster = run.ClusterMap is not null && charIndex < run.ClusterMap.Count
                    ? run.ClusterMap[charIndex]
                    : Math.Min(charIndex, glyphX.Length - 1);
                return glyphX[Math.Clamp(cluster, 0, glyphX.Length - 1)];
            }
            for (int j = 0; j < run.AdvanceWidths.Count; j++)
                glyphX[j + 1] = glyphX[j] + run.AdvanceWidths[j];
            // The loop runs one past the end, so the final word is flushed. The i == chars.Count
            // test comes first, so chars is never read out of range. For "ab cd", "ab" is drawn at
            // CharX(0), and at i = 5 "cd" is drawn at CharX(3). Each word starts at its
            // WPF-computed x, so width differences in the PDF font only shift text within a word.
            for (; i <= chars.Count; i++)
            {
                if (i == chars.Count || char.IsWhiteSpace(chars[i]))
                {
                    if (i > segStart)
                    {
                        string text = new string(chars.Skip(segStart).Take(i - segStart).ToArray());
                        // Consecutive spaces give empty segments, which the i > segStart check
                        // skips; whitespace-only segments are skipped here.
                        if (text.Trim().Length > 0)
                        {
                            _g.DrawString(text, font, xb, origin.X + CharX(segStart), origin.Y,
                                XStringFormats.BaseLineLeft);
                        }
                    }
                    segStart = i + 1;
                }
            }
        }

        private void RenderGeometry(GeometryDrawing gd, double opacity)
        {
            if (gd.Geometry is null) return;
            XBrush? fill = ToBrush(gd.Brush, opacity);
            XPen? pen = null;
            // Only solid-colour pens with a positive thickness are kept, and any dash pattern
            // becomes PdfSharp's standard dash, not the WPF dash lengths.
            if (gd.Pen?.Brush is SolidColorBrush pb && gd.Pen.Thickness > 0)
            {
                pen = new XPen(ToXColor(pb.Color, opacity * pb.Opacity), gd.Pen.Thickness);
                if (gd.Pen.DashStyle is { Dashes.Count: > 0 }) pen.DashStyle = XDashStyle.Dash;
            }
            if (fill is null && pen is null) return;

            // Plain rectangles (underlines, table cells, run backgrounds) are drawn as rectangles, not paths.
            if (gd.Geometry is RectangleGeometry { RadiusX: 0 } rect
                && (rect.Transform is null || rect.Transform.Value.IsIdentity))
            {
                if (rect.Rect.IsEmpty) return;
                var r = new XRect(rect.Rect.X, rect.Rect.Y, rect.Rect.Width, rect.Rect.Height);
                // The overload depends on which of fill and pen is present; pen is non-null in the
                // final branch because the case with neither has already returned.
                if (fill is not null && pen is not null) _g.DrawRectangle(pen, fill, r);
                else if (fill is not null) _g.DrawRectangle(fill, r);
                else _g.DrawRectangle(pen, r);
                return;
            }

            var path = ToPath(gd.Geometry);
            if (path is null) return;
            if (fill is not null && pen is not null) _g.DrawPath(pen, fill, path);
            else if (fill is not null) _g.DrawPath(fill, path);
            else _g.DrawPath(pen, path);
        }

        // Flattens a WPF Geometry into a PdfSharp XGraphicsPath (approximated by line segments).
        private static XGraphicsPath? ToPath(Geometry geometry)
        {
            // A tolerance of 0.1 WPF units (1/960 inch) reduces every curve to line and polyline
            // segments, the only kinds handled below.
            var flat = geometry.GetFlattenedPathGeometry(0.1, ToleranceType.Absolute);
            if (flat.Figures.Count == 0) return null;
            var path = new XGraphicsPath
            {
                FillMode = flat.FillRule == FillRule.Nonzero ? XFillMode.Winding : XFillMode.Alternate
            };
            foreach (var fig in flat.Figures)
            {
                var points = new List<XPoint> { new XPoint(fig.StartPoint.X, fig.StartPoint.Y) };
                foreach (var seg in fig.Segments)
                {
                    switch (seg)
                    {
                        case LineSegment l:
                            points.Add(new XPoint(l.Point.X, l.Point.Y));
                            break;
                        case PolyLineSegment pl:
                            points.AddRange(pl.Points.Select(p => new XPoint(p.X, p.Y)));
                            break;
                    }
                }
                // A figure with only its start point adds no lines. StartFigure after an open
                // figure keeps the next figure from being joined to it.
                if (points.Count > 1) path.AddLines(points.ToArray());
                if (fig.IsClosed) path.CloseFigure();
                else path.StartFigure();
            }
            return path;
        }

        private void RenderImage(ImageSource source, Rect rect, double opacity)
        {
            // Only bitmaps with a non-empty rectangle are drawn. Each bitmap is re-encoded to PNG
            // in memory so PdfSharp can load it.
            if (source is not BitmapSource bs || rect.IsEmpty) return;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bs));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            // Saving leaves the stream at its end, so it is rewound before XImage reads it.
            ms.Position = 0;
            using var xi = XImage.FromStream(ms);
            _g.DrawImage(xi, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}

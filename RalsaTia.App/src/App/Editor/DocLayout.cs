/*
 * Lays out a flow document as pages of positioned text lines and decorations, and answers caret,
 * hit-test and selection queries against that layout. Measure formats one paragraph into line
 * boxes with the Avalonia text formatter and caches the result per paragraph and width. Build
 * flattens paragraphs, lists, tables, sections and page breaks into a flat list of items. Update
 * stacks those items onto pages, places lines and table rows with their fills, borders and
 * markers, then adds header and footer text. The query methods read Pages, Order, OrderIndex,
 * ByPara and AllLines, which only the latest Update fills, so changes from Reset or Invalidate
 * appear only after Update runs again.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Documents;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed class DocLayout
{
    /// <summary>
    /// Weak keys let an entry go away with its paragraph. Measure reuses an entry only when the
    /// paragraph is not dirty and the width matches within 0.01.
    /// </summary>
    private readonly ConditionalWeakTable<Paragraph, ParaLayout> _cache = new();
    /// <summary>
    /// Paragraphs whose next Measure must reformat even if a cached layout of the same width
    /// exists; Measure takes each one out of the set as it uses it.
    /// </summary>
    private readonly HashSet<Paragraph> _dirty = [];

    public List<PageLayout> Pages { get; } = [];
    /// <summary>
    /// Paragraphs in the order Build visits them, including those nested in lists, table cells and
    /// sections; SelectionRects walks this range.
    /// </summary>
    public List<Paragraph> Order { get; } = [];
    public Dictionary<Paragraph, int> OrderIndex { get; } = [];
    /// <summary>
    /// Placed lines of each paragraph, sorted by line index at the end of Update.
    /// </summary>
    public Dictionary<Paragraph, List<PlacedLine>> ByPara { get; } = [];
    /// <summary>
    /// Every placed line, ordered by the paragraph's position in Order and then by line index.
    /// </summary>
    public List<PlacedLine> AllLines { get; } = [];
    /// <summary>
    /// Passed to placeholder expansion in header and footer text.
    /// </summary>
    public string FileName { get; set; } = "";
    /// <summary>
    /// When true, page breaks draw a marker and table cells without a border get a thin guide
    /// outline.
    /// </summary>
    public bool ShowBreaks { get; set; } = true;

    public DocLayout(FlowDocument doc, DocumentSettings settings)
    {
        Document = doc;
        Settings = settings;
    }

    public FlowDocument Document { get; private set; }
    public DocumentSettings Settings { get; private set; }

    public double PageWidth => Settings.PageWidth;
    public double PageHeight => Settings.PageHeight;
    /// <summary>
    /// Floored at 60 so extreme margins still leave room for layout; a 600 wide page with margins
    /// of 300 and 300 gives 60, not 0.
    /// </summary>
    public double ContentWidth => Math.Max(60, Settings.PageWidth - Settings.MarginLeft - Settings.MarginRight);
    public double ContentHeight => Math.Max(60, Settings.PageHeight - Settings.MarginTop - Settings.MarginBottom);

    /// <summary>
    /// Swaps in a new document and settings and drops all cached measurements; the old Pages stay
    /// until the next Update.
    /// </summary>
    public void Reset(FlowDocument doc, DocumentSettings settings)
    {
        Document = doc;
        Settings = settings;
        _cache.Clear();
        _dirty.Clear();
    }

    public void Invalidate(Paragraph p) => _dirty.Add(p);
    /// <summary>
    /// Clears the cache but not the dirty set, so paragraphs marked dirty still consume their flag
    /// on the next Measure.
    /// </summary>
    public void InvalidateAll() => _cache.Clear();

    /// <summary>
    /// Unset thickness values can be NaN; this turns NaN and infinities into 0 before they reach
    /// sums.
    /// </summary>
    private static double Finite(double d) => double.IsNaN(d) || double.IsInfinity(d) ? 0 : d;

    /// <summary>
    /// Formats one paragraph for an outer width into a ParaLayout: margins, border and padding give
    /// the text column, then lines are formatted one after another, each starting where the
    /// previous ended and carrying its break state.
    /// </summary>
    public ParaLayout Measure(Paragraph p, double width)
    {
        // Remove runs first, so the dirty flag is used up by this call even though the layout is
        // then rebuilt.
        if (!_dirty.Remove(p) && _cache.TryGetValue(p, out var hit) && Math.Abs(hit.Width - width) < 0.01)
            return hit;

        var margin = p.Margin;
        var padding = p.Padding;
        // Border thickness counts only when a border brush exists; otherwise it is zero on every
        // side.
        var border = p.BorderBrush is null ? default : p.BorderThickness;
        bool hasBox = border != default || (p.Background is System.Windows.Media.SolidColorBrush sb && sb.Color.A > 0);
        double marginLeft = Math.Max(0, Finite(margin.Left));
        double marginRight = Math.Max(0, Finite(margin.Right));
        double boxLeft = marginLeft;
        // The box spans from the left margin to the width minus the right margin, while the text
        // column also excludes border and padding.
        double boxRight = width - Math.Max(0, Finite(margin.Right));
        double textLeft = marginLeft + border.Left + padding.Left;
        double right = marginRight + border.Right + padding.Right;
        // Example: width 400, margins 10, border 1 and padding 4 on each side give textLeft 15,
        // right 15 and textWidth 370; the floor of 20 keeps narrow columns usable.
        double textWidth = Math.Max(20, width - textLeft - right);

        var src = new ParagraphSource(p, textWidth);
        // Justify is formatted as left-aligned and stretched per line afterwards by Justify.
        var align = p.TextAlignment == System.Windows.TextAlignment.Right ? TextAlignment.Right :
                    p.TextAlignment == System.Windows.TextAlignment.Center ? TextAlignment.Center : TextAlignment.Left;
        bool justify = p.TextAlignment == System.Windows.TextAlignment.Justify;
        var ppProps = new NeoParagraphProperties(src.DefaultProps, align);

        // The first-line indent may not pull text left of the paragraph's outer edge nor leave
        // under 20 units; with textLeft 15 an indent of -30 becomes -15.
        double firstIndent = Math.Clamp(Finite(p.TextIndent), -textLeft, textWidth - 20);
        var layout = new ParaLayout
        {
            Para = p,
            Source = src,
            Width = width,
            SpaceBefore = Math.Max(0, Finite(margin.Top)),
            SpaceAfter = double.IsNaN(margin.Bottom) ? Units.PointsToDip(8) : Math.Max(0, margin.Bottom),
            PadTop = border.Top + padding.Top,
            PadBottom = border.Bottom + padding.Bottom,
            BoxLeft = boxLeft, BoxRight = boxRight, HasBox = hasBox,
        };

        int pos = 0;
        double y = 0;
        TextLineBreak? prevBreak = null;
        bool firstLine = true;
        // Allowing pos to equal src.Length formats the position just past the text, so an empty
        // paragraph or one ending in a break still gets a line; guard caps the loop at 100000
        // lines.
        for (int guard = 0; pos <= src.Length && guard++ < 100_000; firstLine = false)
        {
            // Only the first line loses width to the indent; the result is never below 10.
            double available = Math.Max(10, textWidth - (firstLine ? firstIndent : 0));
            var line = TextFormatter.Current.FormatLine(src, pos, available, ppProps, prevBreak);
            // The loop ends when the formatter returns no line or an empty one.
            if (line is null || line.Length == 0) break;
            // A line reaching past the source end is the paragraph's last line, which stays
            // unjustified; lines ending in an explicit LineBreak are skipped too.
            bool hard = pos + line.Length > src.Length;
            if (justify && !hard)
            {
                var last = src.LeafAt(pos + line.Length - 1);
                if (last?.Inline is not LineBreak) Justify(line, available);
            }
            var lineHeight = p.LineHeight;
            // With no usable LineHeight the advance is the line's own height; otherwise LineHeight
            // sets it, at least 1.
            double advance = double.IsNaN(lineHeight) || lineHeight <= 0 ? line.Height : Math.Max(1, lineHeight);
            // Text much taller than a fixed line height takes over: LineHeight 12 with a 16 high
            // line gives 16 because 16 > 15, while a 14 high line keeps 12.
            if (line.Height > advance * 1.25) advance = line.Height;
            // TextTop puts the text at the bottom of its slot; it goes negative when the text is
            // taller than the advance.
            layout.Lines.Add(new LineBox
            {
                Line = line, Start = pos, Length = line.Length,
                X = textLeft + (firstLine ? firstIndent : 0),
                Y = y, Advance = advance, TextTop = advance - line.Height,
            });
            y += advance;
            pos += line.Length;
            prevBreak = line.TextLineBreak;
        }
        _cache.AddOrUpdate(p, layout);
        return layout;
    }

    /// <summary>
    /// Looks up the inter-word justification type by name with a one-double constructor; if it is
    /// not found this is null and Justify does nothing.
    /// </summary>
    private static readonly ConstructorInfo? JustifyCtor =
        typeof(JustificationProperties).Assembly
            .GetType("Avalonia.Media.TextFormatting.InterWordJustification")?
            .GetConstructor([typeof(double)]);

    private static void Justify(TextLine line, double width)
    {
        if (JustifyCtor?.Invoke([width]) is JustificationProperties jp) line.Justify(jp);
    }

    /// <summary>
    /// Base of the flattened layout units. X is the offset from the container's left edge; the gap
    /// between two items is the first's SpaceAfter plus the second's SpaceBefore.
    /// </summary>
    private abstract class Item
    {
        public double X, SpaceBefore, SpaceAfter, Height;
    }

    /// <summary>
    /// One line of a paragraph, indexing ParaLayout.Lines. BreakBefore is set only on the first
    /// line; KeepWithNext is copied to every line but Update reads it only at index 0.
    /// </summary>
    private sealed class LineItem : Item
    {
        public required ParaLayout P;
        public int Index;
        public bool BreakBefore, KeepWithNext;
        public Marker? Marker;
    }

    /// <summary>
    /// List bullet or number; Right is a negative offset from the line's text start to the marker's
    /// right edge.
    /// </summary>
    private sealed class Marker
    {
        public required string Text;
        public required RunFormat Format;
        public double Right;
    }

    /// <summary>
    /// Explicit page break; it has no height and stacking loops skip it.
    /// </summary>
    private sealed class BreakItem : Item;

    /// <summary>
    /// A run of rows tied together by row spans; Update places it as one item, so it is not split
    /// across pages.
    /// </summary>
    private sealed class RowGroupItem : Item
    {
        public required TableLayout Table;
        public int FirstRow, Count;
    }

    private sealed class TableLayout
    {
        public required Table Table;
        public double Width;
        public List<RowLayout> Rows { get; } = [];
    }

    private sealed class RowLayout
    {
        public double Height;
        public List<CellLayout> Cells { get; } = [];
    }

    /// <summary>
    /// X and W are relative to the table's left edge; the Pad values include border thickness, and
    /// ContentHeight includes them.
    /// </summary>
    private sealed class CellLayout
    {
        public required TableCell Cell;
        public int Row, RowSpan;
        public double X, W, PadL, PadT, PadR, PadB, ContentHeight;
        public List<Item> Items = [];
    }

    /// <summary>
    /// Turns blocks into items at the given width, recursing into sections, list items and table
    /// cells. Paragraphs are appended to Order as a side effect, so Order follows this visiting
    /// order.
    /// </summary>
    private List<Item> Build(IEnumerable<Block> blocks, double width)
    {
        var items = new List<Item>();
        foreach (var block in blocks)
        {
            if (block is Paragraph para) AddParagraph(items, para, width);
            else if (block is System.Windows.Documents.List list) AddList(items, list, width);
            else if (block is Table table) AddTable(items, table, width);
            else if (block is Section s)
            {
                int mark = items.Count;
                // Section content is laid out narrower by both margins and then shifted right by
                // the left margin; nested sections add up their offsets.
                items.AddRange(Build(s.Blocks, width - Finite(s.Margin.Left) - Finite(s.Margin.Right)));
                for (int i = mark; i < items.Count; i++) items[i].X += Finite(s.Margin.Left);
            }
            else if (block is BlockUIContainer && FlowFactory.IsPageBreak(block))
                items.Add(new BreakItem());
        }
        return items;
    }

    /// <summary>
    /// Emits one LineItem per measured line. SpaceBefore and top padding go only on the first item,
    /// SpaceAfter and bottom padding only on the last, so a one-line paragraph gets all four.
    /// </summary>
    private void AddParagraph(List<Item> items, Paragraph p, double width)
    {
        Order.Add(p);
        var l = Measure(p, width);
        for (int i = 0; i < l.Lines.Count; i++)
        {
            bool first = i == 0, lastLine = i == l.Lines.Count - 1;
            items.Add(new LineItem
            {
                P = l, Index = i,
                SpaceBefore = first ? l.SpaceBefore : 0,
                SpaceAfter = lastLine ? l.SpaceAfter : 0,
                Height = l.Lines[i].Advance + (first ? l.PadTop : 0) + (lastLine ? l.PadBottom : 0),
                BreakBefore = first && p.BreakPageBefore,
                KeepWithNext = p.KeepWithNext,
            });
        }
    }

    private void AddList(List<Item> items, System.Windows.Documents.List l, double width)
    {
        // Marker gutter: left margin plus padding, with padding at least 12, so a list with NaN
        // margin and zero padding is indented by 12.
        double lmargin = Math.Max(0, Finite(l.Margin.Left)) + Math.Max(12, Finite(l.Padding.Left));
        double avail = Math.Max(40, width - lmargin);
        // Numbering starts at StartIndex and advances once per list item, even when the item
        // yields no line.
        int n = l.StartIndex;
        int mark = items.Count;
        foreach (var li in l.ListItems)
        {
            int before = items.Count;
            items.AddRange(Build(li.Blocks, avail));
            // The marker goes on the first line that starts a paragraph among this item's output,
            // nested content included; an item with no such line gets no marker.
            if (items.Skip(before).OfType<LineItem>().FirstOrDefault(x => x.Index == 0) is { } first && l.MarkerStyle != System.Windows.TextMarkerStyle.None)
            {
                // The marker takes the font of the paragraph's first leaf, or of the paragraph,
                // minus underline, strike, highlight, link and offset baseline, and uses the
                // paragraph's own foreground.
                var run = first.P.Source.Leaves is { Count: > 0 } leaves ? ParaModel.Format(leaves[0].Inline!) : ParaModel.Format(first.P.Para);
                run = run with { Underline = false, Strike = false, Background = null, Link = null, Baseline = System.Windows.BaselineAlignment.Baseline, Foreground = ParaModel.Format(first.P.Para).Foreground };
                // Right is at least 4 or 0.35 of the font size to the left; size 20 gives -7.
                first.Marker = new Marker { Text = RalsaTia.Core.Formats.DocumentIO.ListMarker(l.MarkerStyle, n), Format = run, Right = -Math.Max(4, run.Size * .35) };
            }
            // Everything from this item, nested lists included, shifts by the gutter; nested lists
            // then add their own.
            for (int i = before; i < items.Count; i++) items[i].X += lmargin;
            n++;
        }
        // The list's top and bottom margins are added to its first and last items.
        if (items.Count > mark)
        {
            items[mark].SpaceBefore += Math.Max(0, Finite(l.Margin.Top));
            items[^1].SpaceAfter += Math.Max(0, Finite(l.Margin.Bottom));
        }
    }

    /// <summary>
    /// Measures the table at its margin-reduced width and emits one RowGroupItem per block of rows
    /// that row spans keep together; an empty table adds nothing.
    /// </summary>
    private void AddTable(List<Item> items, Table t, double width)
    {
        double left = Math.Max(0, Finite(t.Margin.Left));
        var layout = MeasureTable(t, Math.Max(40, width - left - Math.Max(0, Finite(t.Margin.Right))));
        if (layout.Rows.Count == 0) return;
        int row = 0;
        bool firstGroup = true;
        while (row < layout.Rows.Count)
        {
            // The end grows while any cell in the group spans past it, and the loop re-reads next,
            // so spans from added rows extend the group: a 2-row span in row 0 and another in row
            // 1 give rows 0 to 2.
            int next = row + 1;
            for (int r = row; r < next && r < layout.Rows.Count; r++)
                foreach (var c in layout.Rows[r].Cells) next = Math.Max(next, Math.Min(layout.Rows.Count, r + c.RowSpan));
            var group = new RowGroupItem { Table = layout, FirstRow = row, Count = next - row, X = left };
            for (int r = row; r < next; r++) group.Height += layout.Rows[r].Height;
            if (firstGroup) group.SpaceBefore = Math.Max(0, Finite(t.Margin.Top));
            firstGroup = false;
            items.Add(group);
            row = next;
        }
        // NaN bottom margin gives the default 8 point gap after the last group.
        items[^1].SpaceAfter = double.IsNaN(t.Margin.Bottom) ? Units.PointsToDip(8) : Math.Max(0, t.Margin.Bottom);
    }

    /// <summary>
    /// Fixes column edges, places cells on a grid while honouring row and column spans, lays out
    /// each cell's content, then derives row heights.
    /// </summary>
    private TableLayout MeasureTable(Table t, double available)
    {
        var layout = new TableLayout { Table = t };
        var rows = t.RowGroups.SelectMany(g => g.Rows).ToList();
        // Column count is the larger of the declared columns and the widest row's sum of column
        // spans, at least 1.
        int cols = Math.Max(t.Columns.Count, rows.Select(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(1).Max());
        cols = Math.Max(1, cols);
        // Absolute column widths are kept; every other column is marked -1 as auto.
        var w = Enumerable.Range(0, cols).Select(i => i < t.Columns.Count && t.Columns[i].Width.IsAbsolute ? t.Columns[i].Width.Value : -1d).ToArray();
        double fixedW = w.Where(x => x > 0).Sum();
        int auto = w.Count(x => x <= 0);
        // Auto columns share what fixed columns leave, at least 24 each.
        double share = auto > 0 ? Math.Max(24, (available - fixedW) / auto) : 0;
        for (int i = 0; i < cols; i++) if (w[i] <= 0) w[i] = share;
        // Too wide a table scales every column by available/total; fixed 290 plus two auto columns
        // of 24 in 300 gives 338, each scaled by 300/338.
        double total = w.Sum(); if (total > available && total > 0) for (int i = 0; i < cols; i++) w[i] *= available / total;
        // Prefix sums of widths give the column edges; xs[cols] is the table width.
        var xs = new double[cols + 1]; for (int i = 0; i < cols; i++) xs[i + 1] = xs[i] + w[i];
        layout.Width = xs[cols];
        // Per column, how many rows from this one on are still covered by a cell above; placement
        // skips such columns.
        var rowSpans = new int[cols];
        for (int ri = 0; ri < rows.Count; ri++)
        {
            var row = new RowLayout(); layout.Rows.Add(row);
            int col = 0;
            foreach (var c in rows[ri].Cells)
            {
                while (col < cols && rowSpans[col] > 0) col++;
                // Cells that do not fit in the remaining columns of the row are dropped.
                if (col >= cols) break;
                int span = Math.Clamp(c.ColumnSpan, 1, cols - col);
                int rs = Math.Clamp(c.RowSpan, 1, rows.Count - ri);
                var pad = c.Padding; var bd = c.BorderThickness;
                var cell = new CellLayout
                {
                    Cell = c, Row = ri, RowSpan = rs, X = xs[col], W = xs[col + span] - xs[col],
                    PadL = pad.Left + bd.Left, PadT = pad.Top + bd.Top, PadR = pad.Right + bd.Right, PadB = pad.Bottom + bd.Bottom,
                };
                cell.Items = Build(c.Blocks, Math.Max(10, cell.W - cell.PadL - cell.PadR));
                cell.ContentHeight = StackHeight(cell.Items) + cell.PadT + cell.PadB;
                row.Cells.Add(cell);
                // Marks the columns as covered for this row and the span's later rows; the
                // decrement at the end of each row frees them, so a span of 1 frees them at once.
                for (int k = 0; k < span; k++) rowSpans[col + k] = rs;
                col += span;
            }
            for (int k = 0; k < cols; k++) if (rowSpans[k] > 0) rowSpans[k]--;
        }
        // Row heights come only from cells spanning one row, with 8 as floor and for rows without
        // such cells.
        foreach (var r in layout.Rows) r.Height = Math.Max(8, r.Cells.Where(c => c.RowSpan == 1).Select(c => c.ContentHeight).DefaultIfEmpty(8).Max());
        // A spanning cell taller than its rows adds the shortfall to its last row: rows of 20 and
        // 20 with content 50 make the second row 30.
        for (int r = 0; r < layout.Rows.Count; r++)
            foreach (var c in layout.Rows[r].Cells.Where(c => c.RowSpan > 1))
            {
                double h = 0; for (int i = r; i < r + c.RowSpan; i++) h += layout.Rows[i].Height;
                if (c.ContentHeight > h) layout.Rows[r + c.RowSpan - 1].Height += c.ContentHeight - h;
            }
        return layout;
    }

    /// <summary>
    /// Height of a stack with the same spacing rule as placement: the first item's SpaceBefore and
    /// the last item's SpaceAfter are not counted, and break items are skipped.
    /// </summary>
    private static double StackHeight(List<Item> items)
    {
        double h = 0, after = 0; bool first = true;
        foreach (var it in items)
        {
            if (it is BreakItem) continue;
            h += (first ? 0 : after) + (first ? 0 : it.SpaceBefore) + it.Height;
            after = it.SpaceAfter;
            first = false;
        }
        return h;
    }

    /// <summary>
    /// Rebuilds the whole layout: flattens the document, moves items down pages, starts new pages
    /// on breaks, forced breaks, keep-with-next and overflow, then numbers lines and adds headers
    /// and footers.
    /// </summary>
    public void Update()
    {
        // Fill merge state refers to the pages about to be discarded.
        _boxes.Clear();
        Pages.Clear(); Order.Clear(); OrderIndex.Clear(); ByPara.Clear(); AllLines.Clear();
        var items = Build(Document.Blocks, ContentWidth);
        // OrderIndex is built after Build because Build fills Order.
        for (int i = 0; i < Order.Count; i++) OrderIndex[Order[i]] = i;
        var page = NewPage();
        double y = 0, after = 0;
        // At the top of a page an item gets no leading space and skips the overflow test, so an
        // item taller than the page is still placed there.
        bool fresh = true;
        double cap = ContentHeight;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (it is BreakItem)
            {
                // The break marker sits just below the last content, using at most 6 of the
                // pending space after.
                if (ShowBreaks) page.Over.Add(new BreakDeco(Settings.MarginTop + y + Math.Min(after, 6) + 4, Settings.MarginLeft, Settings.MarginLeft + ContentWidth));
                page = NewPage(); y = 0; after = 0; fresh = true;
                continue;
            }
            if (it is LineItem { BreakBefore: true } && !fresh) { page = NewPage(); y = 0; after = 0; fresh = true; }
            double before = fresh ? 0 : after + it.SpaceBefore;
            double need = it.Height;
            // A paragraph that keeps with the next needs room for all its lines plus the next
            // item; the need is capped at a page so keeping cannot push it on forever.
            if (it is LineItem { Index: 0, KeepWithNext: true } li && !fresh)
            {
                need = 0; int j = i;
                while (j < items.Count && items[j] is LineItem o && ReferenceEquals(o.P, li.P)) need += items[j++].Height;
                if (j < items.Count && items[j] is not BreakItem) need += items[j].SpaceBefore + items[j].Height;
                need = Math.Min(need, cap);
            }
            // Moving to a new page drops the leading space.
            if (!fresh && y + before + need > cap) { page = NewPage(); y = 0; before = 0; }
            Place(it, page, Settings.MarginLeft + it.X, Settings.MarginTop + y + before);
            y += before + it.Height; after = it.SpaceAfter; fresh = false;
        }
        // Numbers lines in page and placement order across all pages.
        int order = 0; foreach (var p in Pages) foreach (var l in p.Lines) l.Order = order++;
        // Lines are added in placement order; sorting by index keeps each paragraph's list in line
        // order.
        foreach (var list in ByPara.Values) list.Sort((a, b) => a.Index.CompareTo(b.Index));
        AllLines.AddRange(ByPara.SelectMany(kv => kv.Value).OrderBy(l => OrderIndex.TryGetValue(l.Para.Para, out var i) ? i : int.MaxValue).ThenBy(l => l.Index));
        AddHeaderFooter();
    }

    private PageLayout NewPage() { var p = new PageLayout { Index = Pages.Count }; Pages.Add(p); return p; }

    /// <summary>
    /// Break items place nothing.
    /// </summary>
    private void Place(Item it, PageLayout page, double x, double y)
    {
        if (it is LineItem li) PlaceLine(li, page, x, y);
        else if (it is RowGroupItem rg) PlaceRows(rg, page, x, y);
    }

    /// <summary>
    /// Adds the placed line to its page and ByPara, then draws the paragraph box slice and the list
    /// marker for this line.
    /// </summary>
    private void PlaceLine(LineItem li, PageLayout page, double x, double y)
    {
        var pl = li.P;
        var box = pl.Lines[li.Index];
        bool first = li.Index == 0, last = li.Index == pl.Lines.Count - 1;
        // The line's top lies below the top padding only on the first line.
        double top = y + (first ? pl.PadTop : 0);
        var pb = new PlacedLine { Para = pl, Box = box, Index = li.Index, Page = page.Index, X = x, Y = top };
        page.Lines.Add(pb);
        if (!ByPara.TryGetValue(pl.Para, out var list)) ByPara[pl.Para] = list = [];
        list.Add(pb);
        if (pl.HasBox)
        {
            // The slice covers the item's full height, padding included, from BoxLeft to BoxRight.
            var rect = new Avalonia.Rect(x + pl.BoxLeft, y, Math.Max(1, pl.BoxRight - pl.BoxLeft), li.Height);
            var para = pl.Para;
            // Fills of adjacent lines on one page are merged so the background is drawn as one
            // rectangle.
            if (para.Background is System.Windows.Media.SolidColorBrush bg && bg.Color.A > 0) MergeDeco(page.Under, pl, rect, r => new FillDeco(r, bg.Color.Rgb));
            if (para.BorderBrush is not null && para.BorderThickness != default)
            {
                // Top border only on the first line and bottom only on the last, so a paragraph's
                // lines draw one frame.
                var mask = new System.Windows.Thickness(para.BorderThickness.Left, first ? para.BorderThickness.Top : 0,
                    para.BorderThickness.Right, last ? para.BorderThickness.Bottom : 0);
                page.Over.Add(new BorderDeco(rect, mask, ParaModel.Rgb(para.BorderBrush)));
            }
        }
        if (li.Marker is { } mk)
        {
            var t = MarkerLine(mk);
            // The marker ends Right units left of the text start.
            double mx = x + box.X + mk.Right - t.WidthIncludingTrailingWhitespace;
            // The marker's baseline is aligned with the line's baseline.
            double baseline = top + box.TextTop + box.Line.Baseline;
            page.Over.Add(new TextDeco(t, new Avalonia.Point(mx, baseline - t.Baseline)));
        }
    }

    /// <summary>
    /// For each paragraph, the list and index of its last fill, used to grow it with the next line.
    /// </summary>
    private readonly Dictionary<ParaLayout, (List<Deco> List, int Index)> _boxes = [];

    /// <summary>
    /// Grows the previous fill when it is in the same list, its bottom meets the new top within 0.5
    /// and it starts at the same x; otherwise adds a new fill and remembers it.
    /// </summary>
    private void MergeDeco(List<Deco> list, ParaLayout pl, Avalonia.Rect rect, Func<Avalonia.Rect, Deco> make)
    {
        if (_boxes.TryGetValue(pl, out var last) && ReferenceEquals(last.List, list) && last.Index < list.Count
            && list[last.Index] is FillDeco f && Math.Abs(f.Rect.Bottom - rect.Top) < .5 && Math.Abs(f.Rect.X - rect.X) < .5)
            list[last.Index] = make(f.Rect.Union(rect));
        else
        {
            list.Add(make(rect));
            _boxes[pl] = (list, list.Count - 1);
        }
    }

    /// <summary>
    /// Formats the marker text as a single line up to 500 wide.
    /// </summary>
    private static TextLine MarkerLine(Marker mk)
    {
        var props = Paint.Props(mk.Format);
        var src = new SimpleSource(mk.Text, props);
        return TextFormatter.Current.FormatLine(src, 0, 500, new NeoParagraphProperties(props, TextAlignment.Left), null);
    }

    /// <summary>
    /// Places a row group: computes row tops, draws cell fills and borders, then stacks each cell's
    /// items with the same spacing rule as StackHeight.
    /// </summary>
    private void PlaceRows(RowGroupItem rg, PageLayout page, double x, double y)
    {
        var t = rg.Table;
        double top = y;
        // Indexed by absolute row number; only rows in this group and the edge after it are set.
        var rows = new double[t.Rows.Count + 1];
        for (int r = rg.FirstRow; r < rg.FirstRow + rg.Count; r++) { rows[r] = top; top += t.Rows[r].Height; }
        rows[rg.FirstRow + rg.Count] = top;
        for (int r = rg.FirstRow; r < rg.FirstRow + rg.Count; r++)
            foreach (var c in t.Rows[r].Cells)
            {
                // Cell height sums the rows it spans; the grouping in AddTable keeps those rows
                // inside this group.
                double h = 0; for (int i = r; i < r + c.RowSpan && i < t.Rows.Count; i++) h += t.Rows[i].Height;
                var rect = new Avalonia.Rect(x + c.X, rows[r], c.W, h);
                if (c.Cell.Background is System.Windows.Media.SolidColorBrush bg && bg.Color.A > 0) page.Under.Add(new FillDeco(rect, bg.Color.Rgb));
                if (c.Cell.BorderBrush is not null && c.Cell.BorderThickness != default)
                    page.Over.Add(new BorderDeco(rect, c.Cell.BorderThickness, ParaModel.Rgb(c.Cell.BorderBrush)));
                else if (ShowBreaks) page.Over.Add(new BorderDeco(rect, new System.Windows.Thickness(.5), 0xC8D0DC));
                double cy = rows[r] + c.PadT;
                double after = 0;
                bool first = true;
                foreach (var it in c.Items)
                {
                    if (it is BreakItem) continue;
                    double before = first ? 0 : after + it.SpaceBefore;
                    Place(it, page, x + c.X + c.PadL + it.X, cy + before);
                    cy += before + it.Height;
                    after = it.SpaceAfter;
                    first = false;
                }
            }
    }

    /// <summary>
    /// Runs after pagination because placeholders need the total page count.
    /// </summary>
    private void AddHeaderFooter()
    {
        var s = Settings;
        int total = Pages.Count;
        foreach (var page in Pages)
        {
            // Whitespace-only header or footer text is skipped.
            if (s.HeaderText.Trim().Length > 0) AddHeaderFooterText(page, s.HeaderText, s.HeaderAlign, true, total);
            if (s.FooterText.Trim().Length > 0) AddHeaderFooterText(page, s.FooterText, s.FooterAlign, false, total);
        }
    }

    private void AddHeaderFooterText(PageLayout page, string text, HeaderFooterAlign align, bool header, int count)
    {
        var s = Settings;
        var props = Paint.Props(new RunFormat(s.HeaderFooterFont, s.HeaderFooterFontSize, false, false, 0x404040, null, false, false, System.Windows.BaselineAlignment.Baseline, false, null));
        // Placeholders get the 1-based page number, total pages and FileName; carriage returns are
        // removed and the text is split into lines.
        var lines = DocumentSettings.ExpandPlaceholders(text, page.Index + 1, count, FileName).Replace("\r", "").Split('\n');
        double lh = s.HeaderFooterFontSize * 1.25;
        double slotH = Units.CmToDip(1.25);
        // A header block ends 2 above the top margin, its top kept between 4 and slotH; a footer
        // block ends min(slotH, max(4, MarginBottom - 2)) above the page bottom.
        double ytop = header ? Math.Min(slotH, Math.Max(4, s.MarginTop - lines.Length * lh - 2)) : s.PageHeight - Math.Min(slotH, Math.Max(4, s.MarginBottom - 2)) - (lines.Length * lh);
        foreach (string one in lines)
        {
            var src = new SimpleSource(one, props);
            var textAlign = align switch { HeaderFooterAlign.Center => TextAlignment.Center, HeaderFooterAlign.Right => TextAlignment.Right, _ => TextAlignment.Left };
            var line = TextFormatter.Current.FormatLine(src, 0, ContentWidth, new NeoParagraphProperties(props, textAlign), null);
            if (line is not null) page.Over.Add(new TextDeco(line, new Avalonia.Point(s.MarginLeft, ytop)));
            ytop += lh;
        }
    }

    /// <summary>
    /// Returns the line whose range holds the offset; otherwise an offset past the first start maps
    /// to the last line, as at the paragraph end, and anything else to the first.
    /// </summary>
    public PlacedLine? LineOf(Paragraph p, int offset)
    {
        if (!ByPara.TryGetValue(p, out var list) || list.Count == 0) return null;
        foreach (var l in list)
            if (offset >= l.Box.Start && offset < l.Box.End) return l;
        return offset > list[0].Box.Start ? list[^1] : list[0];
    }

    /// <summary>
    /// Clamps the offset into the line and turns it into a page x through the formatted line's
    /// distance.
    /// </summary>
    public static double XOf(PlacedLine l, int offset)
    {
        int o = Math.Clamp(offset, l.Box.Start, l.Box.End);
        return l.X + l.Box.X + l.Box.Line.GetDistanceFromCharacterHit(new CharacterHit(o));
    }

    /// <summary>
    /// Caret height is the smaller of text height and advance, and its top is the text top clamped
    /// to the slot.
    /// </summary>
    public (int Page, Avalonia.Rect Rect)? CaretRect(Paragraph p, int offset)
    {
        var l = LineOf(p, offset);
        if (l is null) return null;
        double adv = l.Box.Advance;
        double x = XOf(l, offset);
        double h = l.Box.Line.Height;
        double ytop = l.Y + Math.Max(0, l.Box.TextTop);
        return (l.Page, new Avalonia.Rect(x, ytop, 1, Math.Min(h, adv)));
    }

    /// <summary>
    /// Hit-tests a page x on one line. The limit keeps the caret before the paragraph-end position
    /// on the last line and before an explicit LineBreak ending other lines.
    /// </summary>
    public int OffsetAt(PlacedLine l, double pageX)
    {
        var hit = l.Box.Line.GetCharacterHitFromDistance(pageX - l.X - l.Box.X);
        int pos = hit.FirstCharacterIndex + hit.TrailingLength;
        int limit = l.Box.End - (l.Index == l.Para.Lines.Count - 1 ? 1 : 0);
        if (l.Index < l.Para.Lines.Count - 1 && l.Para.Source.LeafAt(l.Box.End - 1)?.Inline is LineBreak) limit = l.Box.End - 1;
        return Math.Clamp(pos, l.Box.Start, Math.Max(l.Box.Start, Math.Min(limit, l.Para.Length)));
    }

    /// <summary>
    /// Nearest line to a point on a page, with vertical distance counted four times, so a point 10
    /// above one line (40) loses to one 30 beside another on its row (30).
    /// </summary>
    public PlacedLine? LineAt(int page, Avalonia.Point pt)
    {
        if (page < 0 || page >= Pages.Count) return null;
        PlacedLine? best = null;
        double bestD = double.MaxValue;
        foreach (var l in Pages[page].Lines)
        {
            var b = l.Bounds;
            double dy = pt.Y < b.Top ? b.Top - pt.Y : pt.Y > b.Bottom ? pt.Y - b.Bottom : 0;
            double dx = pt.X < b.Left ? b.Left - pt.X : pt.X > b.Right ? pt.X - b.Right : 0;
            double d = dy * 4 + dx;
            if (d < bestD) { bestD = d; best = l; }
        }
        return best;
    }

    /// <summary>
    /// Yields one rectangle per line touched between positions a and b; inner paragraphs run to len
    /// + 1 so their paragraph end is selected.
    /// </summary>
    public IEnumerable<(int Page, Avalonia.Rect Rect)> SelectionRects(TextPos a, TextPos b)
    {
        if (!OrderIndex.TryGetValue(a.Para, out int ia) || !OrderIndex.TryGetValue(b.Para, out int ib)) yield break;
        for (int i = ia; i <= ib; i++)
        {
            var p = Order[i];
            if (!ByPara.TryGetValue(p, out var lines)) continue;
            int len = ParaModel.Length(p);
            int start = i == ia ? a.Offset : 0;
            int end = i == ib ? b.Offset : len + 1;
            foreach (var l in lines)
            {
                int s = Math.Max(start, l.Box.Start), e = Math.Min(end, l.Box.End);
                if (e <= s) continue;
                // A selection reaching a line's end is at least 5 wide so empty lines and line
                // ends show.
                double x1 = XOf(l, s), x2 = e >= l.Box.End ? Math.Max(XOf(l, l.Box.End), x1 + 5) : XOf(l, e);
                if (e > len && e >= l.Box.End) x2 = Math.Max(x2, XOf(l, len) + 5);
                yield return (l.Page, new Avalonia.Rect(Math.Min(x1, x2), l.Y, Math.Abs(x2 - x1), l.Box.Advance));
            }
        }
    }

    /// <summary>
    /// First placed line of the paragraph, or null if it was not placed.
    /// </summary>
    public PlacedLine? FirstLine(Paragraph p)
        => ByPara.TryGetValue(p, out var l) && l.Count > 0 ? l[0] : null;
}

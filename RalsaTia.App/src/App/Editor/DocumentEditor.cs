/*
 * The central editor control. It owns the document, settings, DocLayout, caret and anchor, undo
 * and redo snapshots, zoom and scroll offset, and draws pages. Layout is lazy: changes set
 * _layoutDirty, and EnsureLayout relays out and clamps caret and anchor before any position query.
 * Every document change goes through Edit, which snapshots, runs the change on EditOps,
 * invalidates touched paragraphs, relays out, scrolls the caret into view and notifies listeners
 * and the input method. View points map to pages through PageX, PageTop and the zoom factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.TextInput;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor : Control
{
    /// <summary>
    /// A single layout instance is reset on load and undo instead of being replaced.
    /// </summary>
    private readonly DocLayout _layout;
    private readonly CaretLayer _caretLayer;
    private readonly EditorInputClient _ime;
    private readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(530) };
    /// <summary>
    /// Starts true so the first query lays out.
    /// </summary>
    private bool _layoutDirty = true;
    private double _zoom = 1;
    /// <summary>
    /// Scroll position in view units at the current zoom.
    /// </summary>
    private Vector _offset;
    private bool _fitWidth = true;
    /// <summary>
    /// The anchor is the fixed selection end and the caret the moving one. They are equal when
    /// nothing is selected.
    /// </summary>
    private TextPos _anchor, _caret;
    /// <summary>
    /// X to aim for on repeated Up/Down. Null means it is taken from the caret.
    /// </summary>
    private double? _goalX;
    /// <summary>
    /// Format template for the next typed text. SetSelection, Load, Restore, InsertTyped and
    /// ClearFormatting clear it.
    /// </summary>
    private Run? _pending;
    /// <summary>
    /// Capped at 150 entries in PushUndo. Any new snapshot clears redo.
    /// </summary>
    private readonly List<Snapshot> _undo = new(), _redo = new();

    /// <summary>
    /// Font sizes in points, ascending, searched by StepFontSize.
    /// </summary>
    private static readonly double[] Sizes = [8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72];

    public event EventHandler? Changed, SelectionChanged, ZoomChanged, DocumentLaidOut;
    public event EventHandler<Point>? MenuRequested;
    public event EventHandler<Uri>? LinkActivated;
    /// <summary>
    /// Ranges drawn as search highlights under the text in Render.
    /// </summary>
    public List<(TextPos From, TextPos To)> Highlights { get; } = new();

    public bool TouchMode { get; set; }
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Active touch pointers by id, with their last known position.
    /// </summary>
    private readonly Dictionary<long, Point> _touches = new();

    public DocumentEditor()
    {
        _settings = new DocumentSettings();
        _doc = FlowFactory.CreateDocument(_settings);
        _layout = new DocLayout(_doc, _settings);
        var para = (Paragraph)_doc.Blocks.FirstBlock;
        // A new document starts with one paragraph, and the caret is placed in it.
        _anchor = _caret = new TextPos(para, 0);

        Focusable = true;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
        _caretLayer = new CaretLayer(this) { IsHitTestVisible = false };
        VisualChildren.Add(_caretLayer);

        _ime = new EditorInputClient(this);
        _blink.Tick += (_, _) => { _caretLayer.CaretOn = !_caretLayer.CaretOn; _caretLayer.InvalidateVisual(); };

        TextInputOptions.SetMultiline(this, true);
        TextInputOptions.SetAutoCapitalization(this, true);
        TextInputOptions.SetShowSuggestions(this, true);
        TextInputOptions.SetReturnKeyType(this, TextInputReturnKeyType.Return);
        // The same client answers both bubbled and direct requests.
        AddHandler(InputElement.TextInputMethodClientRequestedEvent, (_, e) =>
            e.Client = _ime, Avalonia.Interactivity.RoutingStrategies.Bubble | Avalonia.Interactivity.RoutingStrategies.Direct);
        InitInput();
    }

    // ==================================================================== Datei

    public FlowDocument Document => _doc;
    public DocumentSettings Settings => _settings;
    public DocLayout Layout { get { EnsureLayout(); return _layout; } }
    public bool IsModified { get; private set; }
    public string? FileName { get => _layout.FileName; set { _layout.FileName = value; _layoutDirty = true; InvalidateVisual(); } }

    public TextPos Caret => _caret;
    public TextPos Anchor => _anchor;
    public bool HasSelection => _anchor != _caret;
    public int PageCount => Layout.Pages.Count;

    public (TextPos Start, TextPos End) SelectionRange
    {
        get
        {
            EnsureLayout();
            // Ordered view of anchor and caret, computed after the layout is current.
            return Compare(_anchor, _caret) <= 0 ? (_anchor, _caret) : (_caret, _anchor);
        }
    }

    public Run? PendingFormat => _pending;
    public double Zoom { get => _zoom; set => SetZoom(value, null); }
    public bool FitWidth
    {
        get => _fitWidth;
        set { _fitWidth = value; if (value) ApplyFitWidth(); ZoomChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Normalization may leave no blocks, so one paragraph is added. History, pending format and
    /// modified flag are reset, and the caret goes to the first laid-out paragraph.
    /// </summary>
    public void Load(FlowDocument doc, DocumentSettings settings, string? fileName)
    {
        EditOps.Normalize(doc);
        if (doc.Blocks.Count == 0)
            doc.Blocks.Add(FlowFactory.CreateParagraph(settings));
        _doc = doc;
        _settings = settings;
        _layout.Reset(doc, settings);
        _layout.FileName = fileName;
        _layoutDirty = true;
        _undo.Clear();
        _redo.Clear();
        _pending = null;
        IsModified = false;
        EnsureLayout();
        var first = _layout.Order.FirstOrDefault() ?? (Paragraph)doc.Blocks.FirstBlock;
        _anchor = _caret = new TextPos(first, 0);
        _offset = default;
        if (_fitWidth) ApplyFitWidth();
        InvalidateMeasure();
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        _ime.NotifyAll();
    }

    public void MarkModified()
    {
        IsModified = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MarkSaved()
    {
        IsModified = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SettingsChanged()
    {
        _layout.InvalidateAll();
        _layoutDirty = true;
        if (_fitWidth) ApplyFitWidth();
        InvalidateVisual();
        InvalidateMeasure();
    }

    // ==================================================================== Layout / Koordinaten

    private void EnsureLayout()
    {
        if (!_layoutDirty) return;
        _layoutDirty = false;
        _layout.ShowBreaks = true;
        _layout.Update();
        // A caret paragraph that is no longer laid out moves to the first paragraph, and an anchor
        // that is no longer laid out collapses onto the caret.
        if (!_layout.OrderIndex.ContainsKey(_caret.Para)) _caret = ClampPos(_caret);
        if (!_layout.OrderIndex.ContainsKey(_anchor.Para)) _anchor = _caret;
        // Both offsets are clamped to their paragraph lengths after every layout.
        _caret = new TextPos(_caret.Para, Math.Clamp(_caret.Offset, 0, ParaModel.Length(_caret.Para)));
        _anchor = new TextPos(_anchor.Para, Math.Clamp(_anchor.Offset, 0, ParaModel.Length(_anchor.Para)));
        DocumentLaidOut?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// With no paragraphs at all, one is appended and laid out, so the caret always has a target.
    /// </summary>
    private TextPos ClampPos(TextPos p)
    {
        var first = _layout.Order.FirstOrDefault();
        if (first == null)
        {
            var np = FlowFactory.CreateParagraph(_settings);
            _doc.Blocks.Add(np);
            _layout.Update();
            return new TextPos(np, 0);
        }
        return new TextPos(first, 0);
    }

    /// <summary>
    /// Positions in the same paragraph compare by offset, others by layout order. A paragraph
    /// outside the order counts as -1, before everything.
    /// </summary>
    public int Compare(TextPos a, TextPos b)
    {
        if (a.Para == b.Para) return a.Offset.CompareTo(b.Offset);
        int ia = _layout.OrderIndex.TryGetValue(a.Para, out var x) ? x : -1;
        int ib = _layout.OrderIndex.TryGetValue(b.Para, out var y) ? y : -1;
        return ia.CompareTo(ib);
    }

    // ==================================================================== Bearbeiten / Rückgängig

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Index among paragraphs in DocumentIO.Walk order, or 0 if the paragraph is absent.
    /// </summary>
    private static int ParaIndex(FlowDocument doc, Paragraph p)
    {
        int i = 0;
        foreach (var b in DocumentIO.Walk(doc.Blocks))
        {
            if (b == p) return i;
            if (b is Paragraph) i++;
        }
        return 0;
    }

    private static Paragraph ParaAt(FlowDocument doc, int index)
    {
        var paras = DocumentIO.Walk(doc.Blocks).OfType<Paragraph>().ToList();
        // The index is clamped. A document without paragraphs yields a detached new paragraph.
        return paras.Count == 0 ? new Paragraph() : paras[Math.Clamp(index, 0, paras.Count - 1)];
    }

    /// <summary>
    /// Document and settings are cloned, and positions become indices that ParaAt turns back into
    /// paragraphs.
    /// </summary>
    private Snapshot TakeSnapshot() => new(_doc.Clone(), _settings.Clone(),
        ParaIndex(_doc, _caret.Para), _caret.Offset, ParaIndex(_doc, _anchor.Para), _anchor.Offset);

    private void PushUndo()
    {
        _undo.Add(TakeSnapshot());
        // The oldest step is dropped beyond 150.
        if (_undo.Count > 150) _undo.RemoveAt(0);
        _redo.Clear();
    }

    /// <summary>Gruppierung aufeinanderfolgender Tastenanschläge in einen Rückgängig-Schritt.</summary>
    private Paragraph? _typingPara;
    private DateTime _lastTyping;

    public void Edit(Func<EditOps, (TextPos Caret, TextPos? Anchor)?> change, bool typing = false)
    {
        if (ReadOnly) return;
        EnsureLayout();
        // A typing edit joins the previous undo step if it is in the same paragraph within 2 s of
        // the last edit. Typing "a", "b", "c" quickly gives one step; after a 3 s pause the next
        // key starts a new one.
        bool grouped = typing && _typingPara == _caret.Para && (DateTime.Now - _lastTyping).TotalSeconds < 2 && _undo.Count > 0;
        if (!grouped) PushUndo();
        _lastTyping = DateTime.Now;
        // A non-typing edit resets _typingPara, so the next typing edit starts a new group.
        _typingPara = typing ? _caret.Para : null;

        var ops = new EditOps(_doc, _settings);
        var result = change(ops);
        foreach (var p in ops.Touched) _layout.Invalidate(p);
        _layoutDirty = true;
        IsModified = true;
        // A null result leaves caret and anchor unchanged, and a null anchor collapses the
        // selection.
        if (result is { } r)
        {
            _caret = r.Caret;
            _anchor = r.Anchor ?? r.Caret;
        }
        // Layout runs again before scrolling and notifying, so caret rectangles are current.
        EnsureLayout();
        // Set after clamping, because EnsureLayout may have moved the caret.
        if (typing) _typingPara = _caret.Para;
        _goalX = null;
        InvalidateMeasure();
        InvalidateVisual();
        ScrollCaretIntoView();
        RestartBlink();
        Changed?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        _ime.NotifyAll();
    }

    public void EditSettings(Action<DocumentSettings> change)
    {
        // Settings changes get their own undo snapshot.
        PushUndo();
        // A settings change ends a typing group, as any edit that is not typing does.
        _typingPara = null;
        change(_settings);
        IsModified = true;
        SettingsChanged();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Undo() => Restore(_undo, _redo);
    public void Redo() => Restore(_redo, _undo);

    private void Restore(List<Snapshot> from, List<Snapshot> to)
    {
        if (from.Count == 0) return;
        // The current state goes onto the opposite stack first, so undo and redo reverse each
        // other.
        to.Add(TakeSnapshot());
        var snap = from[^1];
        from.RemoveAt(from.Count - 1);
        _doc = snap.Doc.Clone();
        _settings = snap.Settings.Clone();
        var file = _layout.FileName;
        _layout.Reset(_doc, _settings);
        // The file name survives the layout reset.
        _layout.FileName = file;
        _layoutDirty = true;
        _caret = new TextPos(ParaAt(_doc, snap.CaretPara), snap.CaretOffset);
        _anchor = new TextPos(ParaAt(_doc, snap.AnchorPara), snap.AnchorOffset);
        _typingPara = null;
        _pending = null;
        // Undoing or redoing always marks the document modified.
        IsModified = true;
        EnsureLayout();
        InvalidateMeasure();
        InvalidateVisual();
        ScrollCaretIntoView();
        Changed?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        _ime.NotifyAll();
    }

    // --------------------------------------------------------- Auswahl / Einfügemarke

    public void SetSelection(TextPos anchor, TextPos caret, bool keepGoal = false)
    {
        // Offsets are clamped to paragraph lengths, but the paragraphs themselves are taken as
        // given.
        EnsureLayout();
        _anchor = new TextPos(anchor.Para, Math.Clamp(anchor.Offset, 0, ParaModel.Length(anchor.Para)));
        _caret = new TextPos(caret.Para, Math.Clamp(caret.Offset, 0, ParaModel.Length(caret.Para)));
        // Only vertical navigation passes keepGoal.
        if (!keepGoal) _goalX = null;
        // Any caret move drops the pending format and ends the typing group.
        _pending = null;
        _typingPara = null;
        InvalidateVisual();
        RestartBlink();
        ScrollCaretIntoView();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        _ime.NotifyAll();
    }

    public void SetCaret(TextPos pos) => SetSelection(pos, pos);

    public void SetPendingFormat(Run template)
    {
        _pending = template;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectAll()
    {
        EnsureLayout();
        if (_layout.Order.Count == 0) return;
        var last = _layout.Order[^1];
        SetSelection(new TextPos(_layout.Order[0], 0), new TextPos(last, ParaModel.Length(last)));
    }

    public IReadOnlyList<Paragraph> SelectedParagraphs()
    {
        var (s, e) = SelectionRange;
        // If either end is not laid out, only the caret paragraph counts.
        if (!_layout.OrderIndex.TryGetValue(s.Para, out int i) || !_layout.OrderIndex.TryGetValue(e.Para, out int j))
            return new[] { _caret.Para };
        // A selection ending at offset 0 of a later paragraph leaves that paragraph out: selecting
        // paragraph 3 up to the start of paragraph 4 returns only paragraph 3.
        if (j > i && e.Offset == 0) j--;
        return _layout.Order.Skip(i).Take(j - i + 1).ToList();
    }

    public string SelectedText()
    {
        var (s, e) = SelectionRange;
        if (s == e) return "";
        var sb = new System.Text.StringBuilder();
        // Selected parts of each paragraph are joined with '\n', and object-replacement characters
        // (U+FFFC) are removed.
        int i = _layout.OrderIndex[s.Para], j = _layout.OrderIndex[e.Para];
        for (int k = i; k <= j; k++)
        {
            var t = ParaModel.Text(_layout.Order[k]);
            int from = k == i ? s.Offset : 0;
            int to = k == j ? e.Offset : t.Length;
            sb.Append(t[Math.Clamp(from, 0, t.Length)..Math.Clamp(to, 0, t.Length)].Replace("\uFFFC", ""));
            if (k < j) sb.Append('\n');
        }
        return sb.ToString();
    }

    // --------------------------------------------------------- Bildlauf und Zoom

    public Vector Offset => _offset;
    public Size Viewport => _viewport;
    public Size Extent
    {
        get
        {
            EnsureLayout();
            int pages = Math.Max(1, _layout.Pages.Count);
            // Always at least one page. With page width 800, zoom 1 and a 24 gap, the width is
            // 848.
            return new Size(_settings.PageWidth * _zoom + 2 * PageGap, pages * (_settings.PageHeight * _zoom + PageGap) + PageGap);
        }
    }
    public event EventHandler? ScrollChanged;

    public void SetZoom(double zoom, Point? anchor)
    {
        // Zoom is clamped to 0.2–5, and any explicit zoom turns fit-width off.
        zoom = Math.Clamp(zoom, 0.2, 5.0);
        _fitWidth = false;
        // An unchanged zoom still raises ZoomChanged, since fit-width may have just been turned
        // off.
        if (Math.Abs(zoom - _zoom) < 0.0001) { ZoomChanged?.Invoke(this, EventArgs.Empty); return; }
        var a = anchor ?? new Point(_viewport.Width / 2, _viewport.Height / 2);
        // The anchor point keeps showing the same document spot. At y 100 with offset 0, going
        // from zoom 1 to 2 gives world 100 and new offset 100.
        var world = (a + _offset) / _zoom;
        _zoom = zoom;
        _fitWidth = false;
        _offset = world * _zoom - a;
        ClampOffset();
        InvalidateVisual();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
        ScrollChanged?.Invoke(this, EventArgs.Empty);
        _ime.NotifyCursor();
    }

    private void ApplyFitWidth()
    {
        if (_viewport.Width <= 10) return;
        // Zoom is chosen so the page plus both gaps fills the viewport width. A viewport 10 units
        // wide or less is skipped.
        double z = Math.Clamp((_viewport.Width - 2 * PageGap) / _settings.PageWidth, 0.2, 5);
        if (Math.Abs(z - _zoom) < 0.0005) return;
        // The vertical position is kept as a fraction of the total height.
        double fy = Extent.Height > 0 ? _offset.Y / Extent.Height : 0;
        _zoom = z;
        _offset = new Vector(_offset.X, fy * Extent.Height);
        ClampOffset();
        InvalidateVisual();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Touch mode uses narrower gaps around pages.
    /// </summary>
    private double PageGap => TouchMode ? 10 : 24;
    /// <summary>
    /// The page is centred when it is narrower than the viewport, otherwise it sits one gap from
    /// the left; the horizontal scroll is then subtracted.
    /// </summary>
    private double PageX => Math.Max(PageGap, (_viewport.Width - _settings.PageWidth * _zoom) / 2) - _offset.X;
    /// <summary>
    /// Each page occupies its height plus one gap, starting after an initial gap.
    /// </summary>
    private double PageTop(int index) => PageGap + index * (_settings.PageHeight * _zoom + PageGap) - _offset.Y;

    public Point ToView(int page, Point p) => new(PageX + p.X * _zoom, PageTop(page) + p.Y * _zoom);

    public Rect ToView(int page, Rect r) => new(ToView(page, r.TopLeft), r.Size * _zoom);

    public (int Page, Point Doc) FromView(Point v)
    {
        EnsureLayout();
        double pitch = _settings.PageHeight * _zoom + PageGap;
        // Subtracting half a gap splits each gap between neighbouring pages: with gap 24 and step
        // 1024, y 1030 gives page 0. The result is clamped to existing pages.
        int page = (int)Math.Floor((v.Y + _offset.Y - PageGap / 2) / pitch);
        page = Math.Clamp(page, 0, Math.Max(0, _layout.Pages.Count - 1));
        return (page, new Point((v.X - PageX) / _zoom, (v.Y - PageTop(page)) / _zoom));
    }

    public TextPos? HitTest(Point view)
    {
        var (page, doc) = FromView(view);
        var line = _layout.LineAt(page, doc);
        if (line == null) return null;
        return new TextPos(line.Para.Para, _layout.OffsetAt(line, doc.X));
    }

    private Size _viewport;

    private void ClampOffset()
    {
        var ext = Extent;
        double maxX = Math.Max(0, ext.Width - _viewport.Width);
        double maxY = Math.Max(0, ext.Height - _viewport.Height);
        _offset = new Vector(Math.Clamp(_offset.X, 0, maxX), Math.Clamp(_offset.Y, 0, maxY));
    }

    public void ScrollTo(Vector offset)
    {
        var old = _offset;
        _offset = offset;
        ClampOffset();
        // An unchanged offset raises nothing, which KineticTick relies on to detect edges.
        if (old == _offset) return;
        InvalidateVisual();
        ScrollChanged?.Invoke(this, EventArgs.Empty);
        _ime.NotifyCursor();
    }

    public void ScrollBy(double dx, double dy) => ScrollTo(_offset + new Vector(dx, dy));

    public Rect? CaretViewRect()
    {
        EnsureLayout();
        // Null when the layout has no rectangle for the caret.
        if (_layout.CaretRect(_caret.Para, _caret.Offset) is not var (page, rect)) return null;
        return ToView(page, rect);
    }

    public void ScrollCaretIntoView()
    {
        if (_viewport.Height <= 0 || CaretViewRect() is not { } r) return;
        const double margin = 10;
        // The vertical margin is the smaller of 60 and a quarter of the viewport, and the
        // horizontal margin is 10. Only the overshoot is scrolled.
        double vMargin = Math.Min(60, _viewport.Height / 4);
        double dy = 0, dx = 0;
        if (r.Top < vMargin) dy = r.Top - vMargin;
        else if (r.Bottom > _viewport.Height - vMargin) dy = r.Bottom - (_viewport.Height - vMargin);
        if (r.Left < margin) dx = r.Left - margin;
        else if (r.Right > _viewport.Width - margin) dx = r.Right - (_viewport.Width - margin);
        if (dx != 0 || dy != 0) ScrollBy(dx, dy);
    }

    public void ScrollToParagraph(Paragraph p)
    {
        EnsureLayout();
        var line = _layout.FirstLine(p);
        if (line == null) return;
        var r = ToView(line.Page, new Point(0, line.Y));
        // The paragraph's first line is placed 40 units below the top, then the caret moves there.
        ScrollBy(0, r.Y - 40);
        SetCaret(new TextPos(p, 0));
    }

    /// <summary>
    /// The page under the point a third of the way down the middle of the viewport.
    /// </summary>
    public int CurrentPage => FromView(new Point(_viewport.Width / 2, _viewport.Height / 3)).Page;

    // ------------------------------------------------------------- Zeichnen
    protected override Size MeasureOverride(Size availableSize)
    {
        _caretLayer.Measure(availableSize);
        // The control fills the available space, and falls back to 800 × 600 when unbounded.
        return new Size(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width,
                        double.IsInfinity(availableSize.Height) ? 600 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        bool widthChanged = Math.Abs(finalSize.Width - _viewport.Width) > 0.5;
        _viewport = finalSize;
        // Fit-width is reapplied only when the width changed by more than half a unit.
        if (_fitWidth && widthChanged) ApplyFitWidth();
        ClampOffset();
        _caretLayer.Arrange(new Rect(finalSize));
        // ScrollChanged is posted to run after this arrange pass.
        Dispatcher.UIThread.Post(() => ScrollChanged?.Invoke(this, EventArgs.Empty));
        return finalSize;
    }

    private static readonly IBrush PageShadow = new ImmutableSolidColorBrush(Color.FromArgb(80, 0, 0, 0));
    private static readonly IBrush SelectionBrush = new ImmutableSolidColorBrush(Color.FromArgb(96, 0x33, 0x99, 0xFF));
    private static readonly IBrush SearchBrush = new ImmutableSolidColorBrush(Color.FromArgb(128, 255, 208, 0));
    private static readonly IPen BreakPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(154, 165, 181)), 1, new ImmutableDashStyle(new[] { 4d, 3 }, 0));

    public override void Render(DrawingContext dc)
    {
        EnsureLayout();
        // A transparent fill makes the whole area hit-testable.
        dc.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        double pw = _settings.PageWidth * _zoom, ph = _settings.PageHeight * _zoom;
        var (selS, selE) = HasSelection ? SelectionRange : default;
        // Selection and search rectangles are grouped by page in advance.
        var selections = HasSelection ? _layout.SelectionRects(selS, selE).GroupBy(r => r.Page)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Rect).ToList()) : null;
        var searches = Highlights.Count > 0 ? Highlights.SelectMany(h => _layout.SelectionRects(h.From, h.To))
            .GroupBy(r => r.Page).ToDictionary(g => g.Key, g => g.Select(x => x.Rect).ToList()) : null;
        for (int pi = 0; pi < _layout.Pages.Count; pi++)
        {
            double top = PageTop(pi);
            // Pages outside the viewport are skipped.
            if (top > _viewport.Height || top + ph < 0) continue;
            var pageRect = new Rect(PageX, top, pw, ph);
            dc.FillRectangle(PageShadow, pageRect.Translate(new Vector(2, 3)));
            dc.FillRectangle(Brushes.White, pageRect);
            var page = _layout.Pages[pi];
            // Inside, drawing uses document coordinates: scaled by zoom, then moved to the page
            // origin. Layers go from under-decorations and search hits, through text, to
            // over-decorations and the selection on top.
            using (dc.PushClip(pageRect))
            using (dc.PushTransform(Matrix.CreateScale(_zoom, _zoom) * Matrix.CreateTranslation(PageX, top)))
            {
                foreach (var d in page.Under) DrawDeco(dc, d);
                if (searches != null && searches.TryGetValue(pi, out var sr))
                    foreach (var r in sr) dc.FillRectangle(SearchBrush, r);
                foreach (var line in page.Lines) line.Box.Line.Draw(dc, line.Origin);
                foreach (var d in page.Over) DrawDeco(dc, d);
                if (selections != null && selections.TryGetValue(pi, out var sel))
                    foreach (var r in sel) dc.FillRectangle(SelectionBrush, r);
            }
        }
    }

    private void DrawDeco(DrawingContext dc, Deco d)
    {
        switch (d)
        {
            case FillDeco f: dc.FillRectangle(Paint.Brush(f.Color), f.Rect); break;
            case BorderDeco b:
                var br = Paint.Brush(b.Color);
                var t = b.Thickness; var r = b.Rect;
                // Each side with a thickness is drawn as a filled strip inside the rectangle's
                // edge.
                if (t.Top > 0) dc.FillRectangle(br, new Rect(r.Left, r.Top, r.Width, t.Top));
                if (t.Bottom > 0) dc.FillRectangle(br, new Rect(r.Left, r.Bottom - t.Bottom, r.Width, t.Bottom));
                if (t.Left > 0) dc.FillRectangle(br, new Rect(r.Left, r.Top, t.Left, r.Height));
                if (t.Right > 0) dc.FillRectangle(br, new Rect(r.Right - t.Right, r.Top, t.Right, r.Height));
                break;
            case LineDeco l: dc.DrawLine(new Pen(Paint.Brush(l.Color), l.Thickness), l.A, l.B); break;
            case TextDeco td: td.Line.Draw(dc, td.Origin); break;
            case BreakDeco bb:
                // The page-break marker with its "Seitenumbruch" label appears only on screen, not
                // in print.
                if (!Printing)
                {
                    dc.DrawLine(BreakPen, new Point(bb.Left, bb.Y), new Point(bb.Right, bb.Y));
                    var ft = new FormattedText("Seitenumbruch", System.Globalization.CultureInfo.CurrentCulture,
                        Avalonia.Media.FlowDirection.LeftToRight, new Typeface("fonts:RalsaTia#Liberation Sans"), 9, Paint.Brush(0x8A95A8));
                    double mid = (bb.Left + bb.Right) / 2;
                    dc.FillRectangle(Brushes.White, new Rect(mid - ft.Width / 2 - 6, bb.Y - ft.Height / 2, ft.Width + 12, ft.Height));
                    dc.DrawText(ft, new Point(mid - ft.Width / 2, bb.Y - ft.Height / 2));
                }
                break;
        }
    }

    /// <summary>Draws a single page for printing: no grey desk, no selection, no page shadow.</summary>
    internal bool Printing { get; set; }

    public void RenderPage(DrawingContext dc, int index)
    {
        EnsureLayout();
        var page = _layout.Pages[index];
        // Printing is set while drawing and reset in finally, even if drawing throws.
        Printing = true;
        try
        {
            foreach (var d in page.Under) DrawDeco(dc, d);
            foreach (var line in page.Lines) line.Box.Line.Draw(dc, line.Origin);
            // In print, break markers and border decorations with the colour value 0xC8D0DC are
            // left out.
            foreach (var d in page.Over)
                if (d is not BreakDeco && !(d is BorderDeco bd && bd.Color == 0xC8D0DC))
                    DrawDeco(dc, d);
        }
        finally { Printing = false; }
    }

    // --------------------------------------------------------- Einfügemarke und IME

    private void RestartBlink()
    {
        // The caret becomes visible immediately, and blinking runs only while focused.
        _caretLayer.CaretOn = true;
        _caretLayer.InvalidateVisual();
        _blink.Stop();
        if (IsFocused || IsKeyboardFocusWithin) _blink.Start();
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        RestartBlink();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        _blink.Stop();
        _caretLayer.CaretOn = false;
        _caretLayer.InvalidateVisual();
    }

    /// <summary>Position der Anfasser: am Anfang und Ende der Auswahl.</summary>
    internal IEnumerable<(Point P, bool Start)> HandlePositions()
    {
        if (!HasSelection) yield break;
        var (s, e) = SelectionRange;
        // Handles sit at the bottom-left of the caret rectangles for the selection's start and
        // end. A position without a rectangle yields no handle.
        if (_layout.CaretRect(s.Para, s.Offset) is var (p1, r1)) yield return (ToView(p1, r1.BottomLeft), true);
        if (_layout.CaretRect(e.Para, e.Offset) is var (p2, r2)) yield return (ToView(p2, r2.BottomLeft), false);
    }
}

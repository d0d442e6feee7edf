/*
 * Mouse selection, wheel scrolling and zoom, and the input-method hooks. Touch pointers go to the
 * touch handlers. A left press places the caret, selects a word (double click) or a paragraph
 * (triple click), extends the selection (Shift) or opens a link (Ctrl). The pointer is then
 * captured, so moves extend the selection. While dragging outside the control, a timer keeps
 * scrolling and extending until release or return. The preedit string set here is drawn by the
 * caret layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Media;
using Avalonia.Threading;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor
{
    internal void InitInput()
    {
        // Only text goes to Avalonia's default TextInput routing. Key combinations stay in OnKeyDown.
        AddHandler(InputElement.TextInputEvent, OnTextInputCore, Avalonia.Interactivity.RoutingStrategies.Bubble, false);
        // This handler also receives already-handled events. Losing capture drops that touch point
        // and ends mouse selection.
        AddHandler(InputElement.PointerCaptureLostEvent, (_, e) =>
        {
            _touches.Remove(e.Pointer.Id);
            _mouseSelecting = false;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
    }
    /// <summary>
    /// Shared by the caret layer's handle drawing and touch hit tests.
    /// </summary>
    internal const double HandleRadius = 11;

    // ------------------------------------------------------------ Zeigen und Klicken

    private bool _mouseSelecting;
    /// <summary>
    /// During a double-click drag, selection grows by whole words around the word that was first
    /// clicked.
    /// </summary>
    private bool _wordSelecting;
    private TextPos _wordAnchorStart, _wordAnchorEnd;
    private DispatcherTimer? _autoScroll;
    private Point _lastMouse;

    /// <summary>
    /// Both ends are inclusive, so the selection's edges count as inside.
    /// </summary>
    private bool InSelection(TextPos p)
        => HasSelection && Compare(p, SelectionRange.Start) >= 0 && Compare(p, SelectionRange.End) <= 0;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pt = e.GetPosition(this);
        StopKinetic();
        // Touch input takes a separate path and does not take focus here.
        if (e.Pointer.Type == PointerType.Touch) { TouchPressed(e, pt); e.Handled = true; return; }

        Focus();
        var props = e.GetCurrentPoint(this).Properties;
        if (HitTest(pt) is not { } pos) return;

        if (props.IsRightButtonPressed)
        {
            // A right click inside the selection keeps it, so the menu acts on it.
            if (!InSelection(pos)) SetCaret(pos);
            MenuRequested?.Invoke(this, pt);
            e.Handled = true;
            return;
        }
        if (!props.IsLeftButtonPressed) return;

        // Strg+Klick auf einen Verweis: öffnet ihn statt die Einfügemarke zu setzen.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && LinkAt(pos) is { } uri)
        {
            LinkActivated?.Invoke(this, uri);
            e.Handled = true;
            return;
        }

        _wordSelecting = false;
        // Two clicks select a word, and three or more select the whole paragraph.
        if (e.ClickCount == 2)
        {
            var (ws, we) = WordBounds(pos);
            _wordAnchorStart = ws;
            _wordAnchorEnd = we;
            _wordSelecting = true;
            SetSelection(ws, we);
        }
        else if (e.ClickCount >= 3) SetSelection(new TextPos(pos.Para, 0), new TextPos(pos.Para, ParaModel.Length(pos.Para)));
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) SetSelection(_anchor, pos);
        else SetCaret(pos);

        // The pointer is captured for every kind of left click, so drag moves keep arriving
        // outside the control.
        _mouseSelecting = true;
        _lastMouse = pt;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pt = e.GetPosition(this);
        if (e.Pointer.Type == PointerType.Touch) { TouchMoved(e, pt); return; }
        // When not dragging, the cursor shows a hand only while Ctrl is held over a link.
        if (!_mouseSelecting)
        {
            // Mauszeiger als Hand über einem Verweis: Strg+Klick öffnet ihn.
            if (HitTest(pt) is { } p && LinkAt(p) != null && e.KeyModifiers.HasFlag(KeyModifiers.Control))
                Cursor = new Cursor(StandardCursorType.Hand);
            else
                Cursor = new Cursor(StandardCursorType.Ibeam);
            return;
        }
        _lastMouse = pt;
        ExtendMouseSelection(pt);
        // Beim Herausziehen über den Rand weiterscrollen (jede Iteration neu prüfen).
        if ((pt.Y < 0 || pt.Y > Bounds.Height) && _autoScroll == null)
        {
            // One timer is created per exit and fires every 30 ms. Each tick scrolls by the
            // pointer's distance beyond the edge, at most 40 per tick, then extends the selection.
            // A pointer 15 units above scrolls -15 per tick.
            _autoScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _autoScroll.Tick += (_, _) =>
            {
                // The timer stops itself once the pointer is back inside or selecting has ended.
                double dir = _lastMouse.Y < 0 ? _lastMouse.Y : _lastMouse.Y > Bounds.Height ? _lastMouse.Y - Bounds.Height : 0;
                if (dir == 0 || !_mouseSelecting) { _autoScroll?.Stop(); _autoScroll = null; return; }
                ScrollBy(0, Math.Clamp(dir, -40, 40));
                ExtendMouseSelection(_lastMouse);
            };
            _autoScroll.Start();
        }
    }

    private void ExtendMouseSelection(Point pt)
    {
        // Y is clamped into the control so a hit test past an edge still finds the edge line.
        if (HitTest(new Point(pt.X, Math.Clamp(pt.Y, 0, Bounds.Height))) is not { } pos) return;
        if (_wordSelecting)
        {
            var (ws, we) = WordBounds(pos);
            // Dragging before the first word selects back from that word's end; otherwise the
            // selection runs from its start. The first word always stays selected.
            if (Compare(pos, _wordAnchorStart) < 0) SetSelection(_wordAnchorEnd, ws);
            else SetSelection(_wordAnchorStart, we);
        }
        else if (pos != _caret) SetSelection(_anchor, pos);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.Pointer.Type == PointerType.Touch) { TouchReleased(e, e.GetPosition(this)); return; }
        _mouseSelecting = false;
        _autoScroll?.Stop();
        _autoScroll = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Ctrl+wheel zooms by 1.1 per step around the pointer. Otherwise each wheel unit scrolls
        // 60, and Shift swaps the axes.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            SetZoom(_zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1), e.GetPosition(this));
        else
        {
            double dx = e.Delta.X, dy = e.Delta.Y;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) (dx, dy) = (dy, dx);
            ScrollBy(-dx * 60, -dy * 60);
        }
        e.Handled = true;
    }

    // ------------------------------------------------------ Eingabemethode

    private string? _preedit;

    internal void SetPreedit(string? text)
    {
        // An empty preedit is stored as null, so the caret layer draws the caret again.
        _preedit = string.IsNullOrEmpty(text) ? null : text;
        _caretLayer.InvalidateVisual();
    }

    internal void SetSelectionFromIme(int start, int end)
    {
        // Input-method offsets refer to the caret paragraph only and are clamped to its length.
        var para = _caret.Para;
        int len = ParaModel.Length(para);
        var from = new TextPos(para, Math.Clamp(start, 0, len));
        var to = new TextPos(para, Math.Clamp(end, 0, len));
        var (s, e) = SelectionRange;
        // A selection that is already current is ignored, so no change notifications are raised
        // again.
        if (from == s && to == e) return;
        SetSelection(from, to);
    }
}

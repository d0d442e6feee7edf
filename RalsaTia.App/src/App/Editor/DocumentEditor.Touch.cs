/*
 * Touch gestures as a small state machine. A press starts Pending, or grabs a selection handle, or
 * becomes Pinch with a second finger. Holding for 480 ms selects a word and switches to
 * SelectDrag, while moving more than 8 units switches to Pan. On release, a Pending tap places the
 * caret, and a fast Pan starts kinetic scrolling. _touches maps pointer ids to positions and is
 * also cleared by the capture-lost handler.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor
{
    /// <summary>
    /// Pending: finger down, gesture not yet decided. HandleStart and HandleEnd drag the
    /// selection's start or end. SelectDrag extends by words after a long press.
    /// </summary>
    private enum TouchGesture { None, Pending, Pan, Pinch, HandleStart, HandleEnd, SelectDrag }
    private TouchGesture _touch;
    private Point _touchStart, _touchLast;
    private double _pinchDistance, _pinchZoom;
    private Vector _velocity;
    private DateTime _lastMove;
    private DispatcherTimer? _kinetic;
    private DispatcherTimer? _longPress;
    /// <summary>
    /// Set by the long-press timer, so a later release does not also count as a tap.
    /// </summary>
    private bool _longPressed;
    private static double Distance(Point a, Point b) { var d = a - b; return Math.Sqrt(d.X * d.X + d.Y * d.Y); }

    private void TouchPressed(PointerPressedEventArgs e, Point pt)
    {
        // Every touch is captured so its moves and release reach this control.
        _touches[e.Pointer.Id] = pt;
        e.Pointer.Capture(this);
        if (_touches.Count == 2)
        {
            var pts = _touches.Values.ToArray();
            // Pinch distance is at least 10, so a tiny first distance cannot cause a huge zoom
            // ratio.
            _pinchDistance = Math.Max(10, Distance(pts[0], pts[1]));
            _pinchZoom = _zoom;
            _touch = TouchGesture.Pinch;
            _longPress?.Stop();
            return;
        }
        // A third finger is tracked but starts nothing.
        if (_touches.Count > 2) return;
        _touchStart = _touchLast = pt;
        _velocity = default; _lastMove = DateTime.Now; _longPressed = false;
        _touch = TouchGesture.Pending;

        // Anfasser: ein Druck in der Nähe eines Anfassers greift ihn.
        foreach (var (p, start) in HandlePositions())
            if (Distance(new Point(p.X, p.Y + HandleRadius), pt) < HandleRadius * 2.4)
            {
                // A press within 26.4 units (2.4 × radius) of a knob centre grabs that handle, and
                // no long press is armed.
                _touch = start ? TouchGesture.HandleStart : TouchGesture.HandleEnd;
                return;
            }
        // The timer is reused, and the handler is removed before being added so it stays
        // subscribed only once.
        _longPress ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(480) };
        _longPress.Stop();
        _longPress.Tick -= OnLongPress;
        _longPress.Tick += OnLongPress;
        _longPress.Start();
    }

    private void OnLongPress(object? sender, EventArgs e)
    {
        _longPress?.Stop();
        // The long press acts only if the finger is still Pending, that is, it has not panned or
        // pinched.
        if (_touch != TouchGesture.Pending) return;
        _longPressed = true;
        if (HitTest(_touchStart) is not { } pos) return;
        Focus();
        // A long press inside an existing selection keeps it. Elsewhere it selects the word under
        // the finger.
        if (!InSelection(pos))
        {
            var (s, en) = WordBounds(pos);
            SetSelection(s, en);
        }
        _touch = TouchGesture.SelectDrag;
        _caretLayer.InvalidateVisual();
        MenuRequested?.Invoke(this, _touchStart);
    }

    private void TouchMoved(PointerEventArgs e, Point pt)
    {
        if (!_touches.ContainsKey(e.Pointer.Id)) return;
        _touches[e.Pointer.Id] = pt;
        switch (_touch)
        {
            case TouchGesture.Pinch when _touches.Count >= 2:
                var pts = _touches.Values.Take(2).ToArray();
                double d = Distance(pts[0], pts[1]);
                var mid = new Point((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2);
                // Zoom is the start zoom times the distance ratio, centred between the fingers:
                // zoom 1 with the distance going from 100 to 150 gives 1.5.
                SetZoom(_pinchZoom * d / _pinchDistance, mid);
                break;

            case TouchGesture.Pending:
                // Movement under 8 units is treated as jitter and keeps the tap possible.
                if (Distance(pt, _touchStart) > 8)
                {
                    _longPress?.Stop();
                    _touch = TouchGesture.Pan;
                    _touchLast = pt;
                }
                break;

            case TouchGesture.Pan:
                // The delta is the last position minus the new one, so content follows the finger.
                // Speed is measured per 16 ms and blended 0.4 old with 0.6 new: 10 units in 8 ms
                // from rest gives 12.
                var delta = _touchLast - pt;
                var now = DateTime.Now;
                // Geschwindigkeit in Punkten pro 16 ms; exponentiell geglättet.
                _velocity = _velocity * 0.4 + delta / Math.Max(1, (now - _lastMove).TotalMilliseconds) * 16 * 0.6;
                _lastMove = now;
                _touchLast = pt;
                ScrollBy(delta.X, delta.Y);
                break;

            case TouchGesture.HandleStart or TouchGesture.HandleEnd:
                // Die Stelle liegt oberhalb des Fingers, damit dieser sie beim Ziehen nicht verdeckt.
                if (HitTest(new Point(pt.X, pt.Y - HandleRadius * 2 - 6)) is { } pos)
                {
                    var (s, en) = SelectionRange;
                    // A handle cannot pass the other end. Each handle moves only while it stays
                    // before the end, or after the start.
                    if (_touch == TouchGesture.HandleStart) { if (Compare(pos, en) < 0) SetSelection(en, pos, keepGoal: false); }
                    else if (Compare(pos, s) > 0) SetSelection(s, pos, keepGoal: false);
                }
                break;

            case TouchGesture.SelectDrag:
                if (HitTest(pt) is { } pos2)
                {
                    var (ws, we) = WordBounds(pos2);
                    var (s2, en2) = SelectionRange;
                    // Same word-wise extension as the mouse double-click drag, measured against
                    // the current selection ends.
                    if (Compare(pos2, s2) < 0) SetSelection(en2, ws);
                    else SetSelection(s2, we);
                }
                break;
        }
    }

    private void TouchReleased(PointerReleasedEventArgs e, Point pt)
    {
        _touches.Remove(e.Pointer.Id);
        e.Pointer.Capture(null);
        _longPress?.Stop();
        // A pinch ends only once every finger is up, and it never produces a tap or fling.
        if (_touch == TouchGesture.Pinch)
        {
            if (_touches.Count == 0) _touch = TouchGesture.None;
            return;
        }
        var mode = _touch;
        _touch = TouchGesture.None;
        switch (mode)
        {
            case TouchGesture.Pending:
                // After a long press, releasing does not also place the caret.
                if (_longPressed) break;
                if (HitTest(pt) is { } tapped)
                {
                    // Tapping the caret itself (focused, no selection) opens the menu instead.
                    // Other taps place the caret and ask for the on-screen keyboard.
                    if (IsFocused && !HasSelection && tapped == _caret)
                    { MenuRequested?.Invoke(this, pt); break; }
                    Focus();
                    SetCaret(tapped);
                    _ime.RequestKeyboard();
                }
                break;
            case TouchGesture.Pan:
                // A fling starts only above 2 units per 16 ms.
                if (_velocity.Length > 2) StartKinetic();
                break;
            case TouchGesture.HandleStart:
            case TouchGesture.HandleEnd:
                MenuRequested?.Invoke(this, pt);
                break;
        }
    }

    private void StartKinetic()
    {
        _kinetic ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _kinetic.Tick -= KineticTick;
        _kinetic.Tick += KineticTick;
        _kinetic.Start();
    }

    private void KineticTick(object? sender, EventArgs e)
    {
        // Speed decays 5 % per 16 ms tick and stops below 0.5. Starting at 20, that takes about 72
        // ticks, roughly 1.15 s.
        _velocity *= 0.95;
        if (_velocity.Length < 0.5) { StopKinetic(); return; }
        var old = _offset;
        ScrollBy(_velocity.X, _velocity.Y);
        // An unchanged offset means an edge was reached, because ScrollTo clamps the offset.
        if (_offset == old) StopKinetic();
    }

    private void StopKinetic() => _kinetic?.Stop();
}

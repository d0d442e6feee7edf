/*
 * Draws the caret, the input-method preedit text and the touch selection handles on an overlay
 * above the editor. It also connects the editor to Avalonia's text input method client, so an
 * input method can read the caret paragraph, the selection inside that paragraph and the caret
 * rectangle. Both nested classes keep a reference to their owning DocumentEditor and read its
 * private fields directly. The editor calls NotifyAll after edits and selection changes, and
 * NotifyCursor after scrolling or zooming, so the input method asks again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Documents;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.TextInput;
using Avalonia.Media;
using SkiaSharp;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor : Control
{
    /// <summary>
    /// Overlay that is invisible to hit testing and is redrawn on its own. The editor's blink timer
    /// toggles CaretOn, and RestartBlink forces it back on.
    /// </summary>
    private sealed class CaretLayer : Control
    {
        private readonly DocumentEditor _e;

        public bool CaretOn { get; set; } = true;

        public CaretLayer(DocumentEditor e) => _e = e;

        public override void Render(DrawingContext dc)
        {
            // Nothing is drawn without focus, except in touch mode, where handles can show even
            // when the editor is unfocused.
            if (!_e.IsFocused && !_e.IsKeyboardFocusWithin && !_e.TouchMode) return;
            if (_e.CaretViewRect() is not { } r) return;
            var preedit = _e._preedit;
            // During composition the preedit string replaces the caret and nothing else is drawn
            // on this layer. The text sits on a white box as wide as the text plus 2 units,
            // aligned to the caret bottom, with a 1-unit underline along the box's lower edge.
            if (!string.IsNullOrEmpty(preedit))
            {
                var format = _e.CurrentFormat();
                // The font size is multiplied by zoom because the caret rectangle is already in
                // view coordinates. A 16-unit format at zoom 1.5 is drawn at 24.
                var text = new FormattedText(preedit, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    Paint.Typeface(format), format.Size * _e._zoom, Brushes.Black);
                // The box takes its height from the caret rectangle, not from the text, so it
                // covers exactly the line area the caret would occupy.
                var box = new Rect(r.X, r.Y, text.Width + 2, r.Height);
                dc.FillRectangle(Brushes.White, box);
                dc.DrawText(text, new Point(r.X + 1, r.Bottom - text.Height));
                dc.DrawLine(new Pen(Brushes.Black, 1), new Point(box.Left, box.Bottom - 1), new Point(box.Right, box.Bottom - 1));
                return;
            }
            if (_e.HasSelection && _e.TouchMode)
            {
                DrawHandles(dc);
                return;
            }
            // The bar is hidden while a selection exists and during the blink-off phase. Its width
            // grows with zoom but never drops below 1.5: at zoom 2 it is 2.4 wide, and at zoom 1
            // it is 1.5.
            if (!_e.HasSelection && CaretOn && (_e.IsFocused || _e.IsKeyboardFocusWithin))
                dc.FillRectangle(Brushes.Black, new Rect(r.X - 0.5, r.Y, Math.Max(1.5, _e._zoom * 1.2), r.Height));
        }

        private void DrawHandles(DrawingContext dc)
        {
            // Each handle is a knob centred HandleRadius below the point that HandlePositions
            // yields, plus a 2-by-13 stem that rises from just above that point. TouchPressed uses
            // the same knob centre for grabbing.
            foreach (var (p, _) in _e.HandlePositions())
            {
                var brush = Paint.Brush(0x2F7CF6);
                dc.DrawEllipse(brush, null, new Point(p.X, p.Y + HandleRadius), HandleRadius, HandleRadius);
                dc.FillRectangle(brush, new Rect(p.X - 1, p.Y - 2, 2, 13));
            }
        }
    }

    private sealed class EditorInputClient : TextInputMethodClient
    {
        private readonly DocumentEditor _e;

        public EditorInputClient(DocumentEditor e) => _e = e;

        public override Visual TextViewVisual => _e;
        public override bool SupportsPreedit => true;
        public override bool SupportsSurroundingText => true;
        /// <summary>
        /// The input method sees only the caret's paragraph as its surrounding text, and offsets in
        /// Selection and SetSelectionFromIme are relative to that paragraph.
        /// </summary>
        public override string SurroundingText => ParaModel.Text(_e._caret.Para);
        public override Rect CursorRectangle => _e.CaretViewRect().GetValueOrDefault();

        public override TextSelection Selection
        {
            get
            {
                var caret = _e._caret;
                var anchor = _e._anchor;
                // A selection that spans paragraphs cannot be expressed in one paragraph's
                // offsets, so it is reported as an empty selection at the caret offset.
                if (anchor.Para != caret.Para) return new TextSelection(caret.Offset, caret.Offset);
                // Reported start and end are ordered whatever the drag direction. With anchor 7
                // and caret 3 in the same paragraph, the result is (3, 7).
                return new TextSelection(Math.Min(anchor.Offset, caret.Offset), Math.Max(anchor.Offset, caret.Offset));
            }
            // Selection requests from the input method are clamped to the caret paragraph and
            // ignored if they match the current selection.
            set => _e.SetSelectionFromIme(value.Start, value.End);
        }

        public override void SetPreeditText(string? preeditText) => _e.SetPreedit(preeditText);

        public override void ExecuteContextMenuAction(ContextMenuAction action)
        {
            switch (action)
            {
                // The clipboard operations return tasks that are started and not awaited here.
                case ContextMenuAction.Copy: _ = _e.CopyAsync(); break;
                case ContextMenuAction.Cut: _ = _e.CutAsync(); break;
                case ContextMenuAction.Paste: _ = _e.PasteAsync(false); break;
                case ContextMenuAction.SelectAll: _e.SelectAll(); break;
            }
        }

        /// <summary>
        /// Raises all three change notifications. Edit, Restore, SetSelection and Load call this
        /// after they change the document or the caret.
        /// </summary>
        public void NotifyAll()
        {
            RaiseSurroundingTextChanged();
            RaiseSelectionChanged();
            RaiseCursorRectangleChanged();
        }

        public void NotifyCursor() => RaiseCursorRectangleChanged();

        public void RequestKeyboard() => RaiseInputPaneActivationRequested();
    }
}

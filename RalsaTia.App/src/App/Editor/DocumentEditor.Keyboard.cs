/*
 * Caret-motion helpers, link lookup and the keyboard and text-input handlers. Movement keys
 * compute a target TextPos, which SetSelection applies; Shift keeps the anchor, and Up/Down keep
 * _goalX. Edit keys are ignored when ReadOnly, and Ctrl or Meta combinations without Alt map to
 * clipboard, undo, formatting and zoom commands. Committed text is split into lines, each fed to
 * InsertTyped with NewParagraph between them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor
{
    /// <summary>
    /// Word characters are letters, digits and '_'. A position on or just after a word returns the
    /// whole word: in "foo bar", offsets 5 and 3 give (4,7) and (0,3). Between non-word characters
    /// the single next character is returned, so "a, b" at offset 2 gives (2,3).
    /// </summary>
    public (TextPos Start, TextPos End) WordBounds(TextPos p)
    {
        string t = ParaModel.Text(p.Para);
        int i = Math.Clamp(p.Offset, 0, t.Length);
        int start = i, end = i;
        static bool Word(char c) => char.IsLetterOrDigit(c) || c == '_';
        if (i < t.Length && Word(t[i])) end = i + 1; else if (i > 0 && Word(t[i - 1])) start = i - 1;
        else { end = Math.Min(t.Length, i + 1); return (new TextPos(p.Para, start), new TextPos(p.Para, end)); }
        while (start > 0 && Word(t[start - 1])) start--;
        while (end < t.Length && Word(t[end])) end++;
        return (new TextPos(p.Para, start), new TextPos(p.Para, end));
    }

    /// <summary>
    /// Half-open test: a position at the link's end is not inside it.
    /// </summary>
    public Uri? LinkAt(TextPos p)
    {
        foreach (var l in ParaModel.Leaves(p.Para))
            if (p.Offset >= l.Start && p.Offset < l.End && ParaModel.LinkOf(l.Inline)?.NavigateUri is { } u)
                return u;
        return null;
    }

    /// <summary>Hyperlink, in dem die Marke steht.</summary>
    public Hyperlink? HyperlinkAtCaret()
    {
        // Unlike LinkAt, both ends are inclusive and empty leaves are skipped, so a caret right
        // after a link still finds it.
        var p = _caret;
        foreach (var l in ParaModel.Leaves(p.Para))
            if (p.Offset >= l.Start && p.Offset <= l.End && l.Length > 0 && ParaModel.LinkOf(l.Inline) is { } h)
                return h;
        return null;
    }

    /// <summary>
    /// A surrogate pair is stepped over as one character.
    /// </summary>
    private int PrevOffset(string text, int off)
    {
        if (off <= 0) return 0;
        off--;
        if (off > 0 && char.IsLowSurrogate(text[off]) && char.IsHighSurrogate(text[off - 1])) off--;
        return off;
    }

    private int NextOffset(string text, int off)
    {
        if (off >= text.Length) return text.Length;
        off++;
        if (off < text.Length && char.IsLowSurrogate(text[off]) && char.IsHighSurrogate(text[off - 1])) off++;
        return off;
    }

    /// <summary>
    /// At a paragraph's edge, movement crosses into the neighbouring paragraph in layout order. At
    /// the document's edges the position stays put.
    /// </summary>
    private TextPos MoveChar(TextPos p, int dir)
    {
        string t = ParaModel.Text(p.Para);
        int idx = _layout.OrderIndex.TryGetValue(p.Para, out var i) ? i : 0;
        if (dir < 0)
        {
            if (p.Offset > 0) return p with { Offset = PrevOffset(t, p.Offset) };
            return idx == 0 ? p : new TextPos(_layout.Order[idx - 1], ParaModel.Length(_layout.Order[idx - 1]));
        }
        if (p.Offset < t.Length) return p with { Offset = NextOffset(t, p.Offset) };
        return idx == _layout.Order.Count - 1 ? p : new TextPos(_layout.Order[idx + 1], 0);
    }

    /// <summary>Wortweiter Sprung wie in Word: Schritt über das Wort samt folgender Leerzeichen.</summary>
    private TextPos MoveWord(TextPos p, int dir)
    {
        string t = ParaModel.Text(p.Para);
        int off = p.Offset;
        if (dir < 0)
        {
            // Backward from the paragraph start crosses paragraphs like MoveChar. Otherwise
            // whitespace is skipped, then either a run of word characters or one other character.
            if (off == 0) return MoveChar(p, -1);
            while (off > 0 && char.IsWhiteSpace(t[off - 1])) off--;
            if (off > 0 && (char.IsLetterOrDigit(t[off - 1]) || t[off - 1] == '_'))
                while (off > 0 && (char.IsLetterOrDigit(t[off - 1]) || t[off - 1] == '_')) off--;
            else if (off > 0) off--;
            return p with { Offset = off };
        }
        // Forward movement crosses a run of word characters or one other character, then spaces
        // only (not tabs): "foo  bar" from 0 lands on 5.
        if (off >= t.Length) return MoveChar(p, 1);
        if (char.IsLetterOrDigit(t[off]) || t[off] == '_')
            while (off < t.Length && (char.IsLetterOrDigit(t[off]) || t[off] == '_')) off++;
        else off++;
        while (off < t.Length && t[off] == ' ') off++;
        return p with { Offset = off };
    }

    private TextPos LineEdge(TextPos p, bool end)
    {
        var line = _layout.LineOf(p.Para, p.Offset);
        if (line == null) return p;
        if (!end) return p with { Offset = line.Box.Start };
        // The end of a paragraph's last line is the paragraph length.
        if (line.Index == line.Para.Lines.Count - 1) return p with { Offset = ParaModel.Length(p.Para) };
        int e = line.Box.End;
        string t = ParaModel.Text(p.Para);
        // On earlier lines the caret stops before a trailing space or newline, so it stays on this
        // line instead of the next line's start.
        if (e > line.Box.Start && e - 1 < t.Length && (t[e - 1] == '\n' || t[e - 1] == ' ')) e--;
        return p with { Offset = e };
    }

    private TextPos MoveLine(TextPos p, int dir)
    {
        var line = _layout.LineOf(p.Para, p.Offset);
        if (line == null) return p;
        // The goal x carries over through consecutive Up/Down moves, so passing a short line does
        // not pull the caret left.
        double x = _goalX ?? DocLayout.XOf(line, p.Offset);
        _goalX = x;
        // Going above the first line jumps to the document start, and going below the last line
        // jumps to the document end.
        int idx = _layout.AllLines.IndexOf(line) + dir;
        if (idx < 0) return new TextPos(_layout.Order[0], 0);
        if (idx >= _layout.AllLines.Count)
        {
            var last = _layout.Order[^1];
            return new TextPos(last, ParaModel.Length(last));
        }
        var next = _layout.AllLines[idx];
        return new TextPos(next.Para.Para, _layout.OffsetAt(next, x));
    }

    private TextPos MovePage(TextPos p, int dir)
    {
        if (CaretViewRect() is not { } r) return p;
        // The view scrolls by the viewport height minus 40, never less than 40. The caret's screen
        // point is then hit-tested again, with y kept inside the viewport.
        double step = dir * Math.Max(40, _viewport.Height - 40);
        ScrollBy(0, step);
        // Gleiche Bildschirmzeile, nach dem Bildlauf neu abgefragt.
        return HitTest(new Point(r.X, Math.Clamp(r.Y + r.Height / 2, 0, _viewport.Height))) ?? p;
    }

    /// <summary>
    /// Returns the caret unchanged when nothing is selected, otherwise the position where the
    /// removed range began.
    /// </summary>
    private TextPos DeleteSelection(EditOps ops)
    {
        if (!HasSelection) return _caret;
        var (s, e) = SelectionRange;
        return ops.DeleteRange(s, e, _layout.Order, _layout.OrderIndex);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        EnsureLayout();
        // Meta counts as Ctrl throughout this handler.
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);

        // Navigation
        TextPos? nav = null;
        bool vertical = false;
        switch (e.Key)
        {
            // Left or Right without Shift collapses a selection to its start or end instead of
            // moving.
            case Key.Left: nav = HasSelection && !shift ? SelectionRange.Start : ctrl ? MoveWord(_caret, -1) : MoveChar(_caret, -1); break;
            case Key.Right: nav = HasSelection && !shift ? SelectionRange.End : ctrl ? MoveWord(_caret, 1) : MoveChar(_caret, 1); break;
            case Key.Up: nav = MoveLine(_caret, -1); vertical = true; break;
            case Key.Down: nav = MoveLine(_caret, 1); vertical = true; break;
            case Key.Home: nav = ctrl ? new TextPos(_layout.Order[0], 0) : LineEdge(_caret, false); break;
            case Key.End: nav = ctrl ? new TextPos(_layout.Order[^1], ParaModel.Length(_layout.Order[^1])) : LineEdge(_caret, true); break;
            case Key.PageUp: nav = MovePage(_caret, -1); break;
            case Key.PageDown: nav = MovePage(_caret, 1); break;
        }
        if (nav is { } np)
        {
            // SetSelection clears _goalX unless keepGoal is set. The previous goal is restored for
            // vertical moves so it survives repeated presses.
            var goal = _goalX;
            SetSelection(shift ? _anchor : np, np, keepGoal: vertical);
            if (vertical) _goalX = goal ?? _goalX;
            e.Handled = true;
            return;
        }

        // Bearbeiten
        if (ReadOnly) return;
        // Edit keys run only when the editor is not read-only.
        switch (e.Key)
        {
            case Key.Back: Backspace(ctrl); e.Handled = true; return;
            case Key.Delete:
                // Shift+Delete cuts and Ctrl+Shift+Delete deletes a word. Shift+Insert pastes and
                // Ctrl+Insert copies.
                if (shift && !ctrl) { _ = CutAsync(); e.Handled = true; }
                else { DeleteForward(ctrl); e.Handled = true; }
                return;
            case Key.Enter:
                if (ctrl) InsertPageBreak();
                else if (shift) InsertLineBreak();
                else NewParagraph();
                e.Handled = true;
                return;
            case Key.Tab: TabKey(shift); e.Handled = true; return;
            case Key.Insert:
                if (shift) { _ = PasteAsync(false); e.Handled = true; return; }
                if (ctrl) { _ = CopyAsync(); e.Handled = true; }
                return;
        }

        // Strg-Kombinationen
        if (!ctrl || alt) return;
        // Ctrl or Meta combinations run only when Alt is not held. Unlisted keys leave the event
        // unhandled.
        switch (e.Key)
        {
            case Key.A: SelectAll(); break;
            case Key.C: _ = CopyAsync(); break;
            case Key.X: _ = CutAsync(); break;
            case Key.V: _ = PasteAsync(shift); break; // Ctrl+Shift+V: Nur Text
            // Ctrl+Shift+Z and Ctrl+Y both redo.
            case Key.Z: if (shift) Redo(); else Undo(); break;
            case Key.Y: Redo(); break;
            case Key.B: ToggleBold(); break;
            case Key.I: ToggleItalic(); break;
            case Key.U: ToggleUnderline(); break;
            case Key.L: SetAlignment(TextAlignment.Left); break;
            case Key.E: SetAlignment(TextAlignment.Center); break;
            case Key.R: SetAlignment(TextAlignment.Right); break;
            case Key.J: SetAlignment(TextAlignment.Justify); break;
            case Key.Space: ClearCharFormatting(); break;
            case Key.OemPeriod when shift: StepFontSize(+1); break;
            case Key.OemComma when shift: StepFontSize(-1); break;
            // Ctrl+Plus lowers text and Ctrl+Shift+Plus raises it. Pressing again with the same
            // state toggles it off.
            case Key.OemPlus: ToggleBaseline(shift ? BaselineAlignment.Superscript : BaselineAlignment.Subscript); break;
            case Key.D0 or Key.NumPad0: SetZoom(1, null); break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnTextInputCore(object? sender, TextInputEventArgs e)
    {
        if (ReadOnly || string.IsNullOrEmpty(e.Text)) return;
        // Committed text ends any preedit shown by the caret layer.
        _preedit = null;
        string text = e.Text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Line endings are unified and control characters other than tab and newline are removed.
        text = new string(text.Where(c => c == '\t' || c == '\n' || !char.IsControl(c)).ToArray());
        if (text.Length == 0) return;
        // "a\r\nb" becomes InsertTyped("a"), NewParagraph(), then InsertTyped("b"). Empty lines
        // only add a paragraph.
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) NewParagraph();
            if (lines[i].Length > 0) InsertTyped(lines[i]);
        }
        e.Handled = true;
    }
}

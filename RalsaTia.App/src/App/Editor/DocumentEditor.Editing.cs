/*
 * Implements the editing commands: typing, paragraph, line and page breaks, deletion, Tab in lists
 * and tables, character and paragraph formatting, tables, images, links, and the clipboard. Most
 * commands read the positions they need first, then pass a lambda to Edit. Edit snapshots for
 * undo, runs the lambda against a new EditOps, invalidates the paragraphs it touched, and places
 * caret and anchor from the returned pair, where a null anchor collapses the selection. Insertions
 * start with DeleteSelection, so they replace any selection. Paragraph navigation relies on
 * _layout.Order and _layout.OrderIndex as they were laid out before the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor
{
    // ---------------------------------------------------------------- Eingabe

    public void InsertTyped(string text)
    {
        // The pending format is read before the edit. It is applied to the typed text and then
        // cleared, so only the next insertion uses it.
        var template = _pending;
        // Only typing with no selection is marked as typing, so it can join the previous undo
        // step. Typing over a selection always starts a new step.
        Edit(ops =>
        {
            var p = DeleteSelection(ops);
            int off = ops.InsertText(p.Para, p.Offset, text, template);
            return (new TextPos(p.Para, off), null);
        }, typing: !HasSelection);
        _pending = null;
    }

    public void NewParagraph()
        => Edit(ops =>
        {
            var p = DeleteSelection(ops);
            var para = p.Para;
            // Enter in an empty list item outdents that item instead of creating another empty
            // item.
            if (EditOps.ListOf(para) != null && ParaModel.Length(para) == 0)
            {
                ops.OutdentListItem(para);
                return (new TextPos(para, 0), null);
            }
            // Split moves the text after the offset into a new paragraph, and the caret goes to
            // that paragraph's start.
            var np = ops.Split(para, p.Offset);
            return (new TextPos(np, 0), null);
        });

    public void InsertLineBreak()
        => Edit(ops =>
        {
            var p = DeleteSelection(ops);
            // A line break is an inline inside the same paragraph. InsertInlines returns the
            // offset just after it.
            int off = ops.InsertInlines(p.Para, p.Offset, new Inline[] { new LineBreak() });
            return (new TextPos(p.Para, off), null);
        });

    public void InsertPageBreak()
        => Edit(ops =>
        {
            var p = DeleteSelection(ops);
            // InsertPageBreak returns the paragraph the caret should land in after the break.
            var para = ops.InsertPageBreak(p);
            return (new TextPos(para, 0), null);
        });

    /// <summary>Page break before the paragraph, when it is the first one after the break.</summary>
    private static BlockUIContainer? BreakBefore(Paragraph p)
    {
        // TopBlock gives the block at document level that contains p. A page break can only sit
        // between such blocks.
        var top = EditOps.TopBlock(p);
        if (top is Paragraph && top != p) return null;
        // When p lies inside a list or table, it only counts if it is that block's first paragraph
        // in DocumentIO.Walk order.
        if (top != p && DocumentIO.Walk(new[] { top }).OfType<Paragraph>().FirstOrDefault() != p) return null;
        if (top.PreviousBlock is BlockUIContainer c && FlowFactory.IsPageBreak(c)) return c;
        return null;
    }

    /// <summary>
    /// Mirror of BreakBefore. It returns the page-break block right after p's top-level block, but
    /// only when p is the last paragraph of that block.
    /// </summary>
    private static BlockUIContainer? BreakAfter(Paragraph p)
    {
        var top = EditOps.TopBlock(p);
        if (top != p && DocumentIO.Walk(new[] { top }).OfType<Paragraph>().LastOrDefault() != p) return null;
        if (top.NextBlock is BlockUIContainer c && FlowFactory.IsPageBreak(c)) return c;
        return null;
    }

    // ---------------------------------------------------------------- Löschen

    public void Backspace(bool word)
    {
        // With a selection, Backspace only deletes the selection, and that deletion groups with
        // typing for undo.
        if (HasSelection) { Edit(ops => (DeleteSelection(ops), null), typing: true); return; }
        var p = _caret;
        if (p.Offset > 0)
        {
            // Inside a paragraph, Ctrl deletes back to where MoveWord lands. Otherwise one
            // character is deleted, which is two code units when PrevOffset steps over a surrogate
            // pair.
            int from = word ? MoveWord(p, -1).Offset : PrevOffset(ParaModel.Text(p.Para), p.Offset);
            Edit(ops => { ops.DeleteInParagraph(p.Para, from, p.Offset); return (new TextPos(p.Para, from), null); }, typing: true);
            return;
        }
        // Absatzanfang
        var para = p.Para;
        // At the very start of a list item, Backspace outdents the item and keeps the caret at
        // offset 0.
        if (para.Parent is ListItem li && li.Blocks.FirstBlock == para)
        {
            Edit(ops => { ops.OutdentListItem(para); return (new TextPos(para, 0), null); });
            return;
        }
        // Next, a page break directly before this paragraph is removed, leaving the paragraph
        // itself unchanged.
        var brk = BreakBefore(para);
        if (brk != null)
        {
            Edit(ops => { ops.RemoveBlock(brk); return (new TextPos(para, 0), null); });
            return;
        }
        // A paragraph missing from the order index counts as index 0, which makes Backspace do
        // nothing.
        int idx = _layout.OrderIndex.TryGetValue(para, out var i) ? i : 0;
        if (idx == 0) return;
        var prev = _layout.Order[idx - 1];
        // No merge happens across containers, or from a paragraph outside a table into a table. In
        // those cases the caret only moves to the end of the previous paragraph.
        if (!EditOps.SameContainer(prev, para) ||
            (EditOps.CellOf(para) == null && EditOps.TopBlock(prev) is Table))
        {
            SetCaret(new TextPos(prev, ParaModel.Length(prev)));
            return;
        }
        Edit(ops =>
        {
            // Merge returns the offset in prev where para's text now begins. Merging "cd" into
            // "ab" returns 2, and the caret lands between b and c.
            int off = ops.Merge(prev, para);
            return (new TextPos(prev, off), null);
        });
    }

    public void DeleteForward(bool word)
    {
        if (HasSelection) { Edit(ops => (DeleteSelection(ops), null), typing: true); return; }
        var p = _caret;
        int len = ParaModel.Length(p.Para);
        // Forward delete inside a paragraph removes the next character, or removes up to
        // MoveWord's target with Ctrl. The caret does not move.
        if (p.Offset < len)
        {
            int to = word ? MoveWord(p, 1).Offset : NextOffset(ParaModel.Text(p.Para), p.Offset);
            Edit(ops => { ops.DeleteInParagraph(p.Para, p.Offset, to); return (p, null); }, typing: true);
            return;
        }
        // At the paragraph end, a page break after the paragraph is removed first. Otherwise the
        // next paragraph is merged in.
        var brk = BreakAfter(p.Para);
        if (brk != null)
        {
            Edit(ops => { ops.RemoveBlock(brk); return (p, null); });
            return;
        }
        int idx = _layout.OrderIndex.TryGetValue(p.Para, out var i) ? i : 0;
        if (idx + 1 >= _layout.Order.Count) return;
        var next = _layout.Order[idx + 1];
        // When merging is not allowed, forward delete does nothing; Backspace moves the caret in
        // the same situation.
        if (!EditOps.SameContainer(p.Para, next) ||
            (EditOps.CellOf(p.Para) == null && EditOps.TopBlock(next) is Table))
            return;
        Edit(ops => { ops.Merge(p.Para, next); return (p, null); });
    }

    // ---------------------------------------------------------------- Tab und Tabellen

    public void TabKeyPublic(bool shift) => TabKey(shift);

    private void TabKey(bool shift)
    {
        var p = _caret.Para;
        if (EditOps.TableContext(p) is { } ctx)
        {
            // Cells are flattened in row order across all row groups, so Tab walks left to right
            // and then down.
            var cells = ctx.table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).ToList();
            int i = cells.IndexOf(ctx.cell) + (shift ? -1 : 1);
            // Tab or Shift+Tab selects the whole first paragraph of the neighbouring cell.
            if (i >= 0 && i < cells.Count)
            {
                // If the cell has no direct paragraph, the first nested one in walk order is used.
                // First() requires the cell to contain at least one paragraph.
                var target = cells[i].Blocks.OfType<Paragraph>().FirstOrDefault()
                    ?? DocumentIO.Walk(cells[i].Blocks).OfType<Paragraph>().First();
                SetSelection(new TextPos(target, 0), new TextPos(target, ParaModel.Length(target)));
            }
            else if (!shift)
            {
                // Tab in the last cell appends a row below and puts the caret there. Shift+Tab in
                // the first cell does nothing.
                Edit(ops =>
                {
                    var last = cells[^1].Blocks.OfType<Paragraph>().LastOrDefault() ?? p;
                    return (new TextPos(ops.InsertRow(last, below: true), 0), null);
                });
            }
            return;
        }
        // In a list, Tab and Shift+Tab change list levels only at the item start or with a
        // selection. In the middle of text, Tab falls through to inserting a tab character.
        if (EditOps.ListOf(p) != null && (_caret.Offset == 0 || HasSelection))
        {
            if (shift)
                Edit(ops =>
                {
                    foreach (var q in SelectedParagraphs()) ops.OutdentListItem(q);
                    // _caret and _anchor are read inside the lambda, so the selection stays as it
                    // was before the edit.
                    return (_caret, _anchor);
                });
            else
                Edit(ops =>
                {
                    foreach (var q in SelectedParagraphs()) ops.IndentListItem(q);
                    return (_caret, _anchor);
                });
            return;
        }
        // Outside lists and tables, Shift+Tab does nothing and Tab types a tab character through
        // InsertTyped, so it picks up a pending format.
        if (shift) return;
        InsertTyped("\t");
    }

    // ---------------------------------------------------------------- Formatierung

    public void ApplyCharFormat(Action<TextElement> set)
    {
        // Layout must be current because WordBounds and the order tables are used below.
        EnsureLayout();
        if (!HasSelection)
        {
            // Ohne Auswahl: im Wortinneren gilt das ganze Wort, sonst wird das Format für die nächste Eingabe vorgemerkt.
            var (ws, we) = WordBounds(_caret);
            // A strict inner position is required. In "word", offsets 1 to 3 format the whole
            // word, while offsets 0 and 4 create a pending format.
            if (!(ws.Offset < _caret.Offset && _caret.Offset < we.Offset))
            {
                // The template is briefly attached to the paragraph so copied and set values apply
                // in context. Removing it and invalidating the paragraph leaves the document
                // unchanged.
                var template = new Run("");
                var para = _caret.Para;
                para.Inlines.Add(template);
                // Formatting builds on the existing pending format, or else on the last run that
                // ends at or before the caret, so repeated toggles accumulate.
                Inline src = _pending ??
                    ParaModel.Leaves(para).LastOrDefault(l => l.End <= _caret.Offset && l.Inline is Run && l.Inline != template).Inline!;
                EditOps.CopyFormat(src, template);
                set(template);
                para.Inlines.Remove(template);
                SetPendingFormat(template);
                _layout.Invalidate(para);
                return;
            }
            var caret = _caret;
            // The caret stays where it is and the selection stays collapsed, even though the whole
            // word was formatted.
            Edit(ops => { ops.ApplyChar(ws, we, _layout.Order, _layout.OrderIndex, set); return (caret, null); });
            return;
        }
        var (s, e) = SelectionRange;
        var anchor = _anchor;
        var c = _caret;
        // Anchor and caret are kept, so the selection keeps its direction after formatting.
        Edit(ops => { ops.ApplyChar(s, e, _layout.Order, _layout.OrderIndex, set); return (c, anchor); });
    }

    /// <summary>
    /// The new state is decided once from the format at the selection start, and is then applied to
    /// the whole range. A range that is only partly bold becomes fully bold or fully normal
    /// depending on its first character.
    /// </summary>
    public void ToggleBold() { bool on = !CurrentFormat().Bold; ApplyCharFormat(t => t.FontWeight = on ? FontWeights.Bold : FontWeights.Normal); }
    public void ToggleItalic() { bool on = !CurrentFormat().Italic; ApplyCharFormat(t => t.FontStyle = on ? FontStyles.Italic : FontStyles.Normal); }
    public void ToggleUnderline() { bool on = !CurrentFormat().Underline; ApplyCharFormat(t => EditOps.SetDecoration(t, TextDecorationLocation.Underline, on)); }
    public void ToggleStrike() { bool on = !CurrentFormat().Strike; ApplyCharFormat(t => EditOps.SetDecoration(t, TextDecorationLocation.Strikethrough, on)); }

    public void ToggleBaseline(BaselineAlignment target)
    {
        var f = CurrentFormat();
        bool on = f.Baseline != target;
        ApplyCharFormat(t =>
        {
            if (t is not Inline inline) return;
            var rf = ParaModel.Format(t);
            // The unscaled size is recovered by dividing by 0.75 when text is already raised or
            // lowered. A 12-point run becomes 9 when raised and returns to 12 when toggled off.
            // Switching from subscript to superscript keeps 9.
            double basePts = rf.Baseline is BaselineAlignment.Superscript or BaselineAlignment.Subscript
                ? rf.Size / 0.75 : rf.Size;
            if (on)
            {
                inline.BaselineAlignment = target;
                inline.FontSize = basePts * 0.75;
            }
            else
            {
                inline.ClearValue(Inline.BaselineAlignmentProperty);
                inline.FontSize = basePts;
            }
        });
    }

    public void SetFontFamily(string name)
    {
        // Fallback-Kette, damit überall eine passende Schrift bleibt.
        ApplyCharFormat(t => t.FontFamily = new FontFamily(name + ", Calibri, Arial"));
    }

    /// <summary>
    /// Points are clamped to the range 1 to 1638, then converted to device-independent units before
    /// being stored.
    /// </summary>
    public void SetFontSize(double points)
        => ApplyCharFormat(t => t.FontSize = Units.PointsToDip(Math.Clamp(points, 1, 1638)));

    public void StepFontSize(int dir)
    {
        double cur = Units.DipToPoints(CurrentFormat().Size);
        // The next larger or smaller size is taken from Sizes, with 0.1 tolerance. Going up from
        // 11 gives 12, and from 72 gives 74. Going down from 8 gives 6, and the result never drops
        // below 1.
        double next = dir > 0
            ? Sizes.FirstOrDefault(s => s > cur + 0.1, cur + 2)
            : Sizes.LastOrDefault(s => s < cur - 0.1, Math.Max(1, cur - 2));
        SetFontSize(next);
    }

    public void SetFontColor(uint rgb) => ApplyCharFormat(t => t.Foreground = FlowFactory.Brush(rgb));
    public void SetHighlight(uint? rgb) => ApplyCharFormat(t =>
    {
        if (rgb is { } c) t.Background = FlowFactory.Brush(c);
        else t.ClearValue(TextElement.BackgroundProperty);
    });

    public void ClearCharFormatting()
        => ApplyCharFormat(EditOps.ClearChar);

    public void ClearFormatting()
    {
        // Paragraphs and range are captured before Edit. Character formatting is cleared only with
        // a selection, while the paragraph reset applies to the caret paragraph as well.
        var paras = SelectedParagraphs();
        var (s, e) = SelectionRange;
        var c = _caret;
        var anchor = _anchor;
        Edit(ops =>
        {
            if (HasSelection)
                ops.ApplyChar(s, e, _layout.Order, _layout.OrderIndex, EditOps.ClearChar);
            // Selected paragraphs get the "Normal" style. Their shading, border, padding and line
            // height are cleared, and alignment is set back to left.
            ops.ApplyStyle(paras, "Normal");
            ops.ForParagraphs(paras, p =>
            {
                p.ClearValue(TextElement.BackgroundProperty);
                p.ClearValue(Block.BorderBrushProperty);
                p.ClearValue(Block.BorderThicknessProperty);
                p.ClearValue(Block.PaddingProperty);
                p.ClearValue(Block.LineHeightProperty);
                p.TextAlignment = TextAlignment.Left;
            });
            return (c, anchor);
        });
        _pending = null;
    }

    /// <summary>Format copy: character format along with the paragraph mark's alignment/border.</summary>
    public (Run Char, Paragraph Para) CaptureFormat()
    {
        var template = new Run("");
        // Only the selection start matters. The character after it defines the format, and for an
        // empty paragraph the last leaf is used.
        var (s, _) = SelectionRange;
        // Format of the character after the position, otherwise of the last leaf.
        var leaf = ParaModel.Leaves(s.Para).FirstOrDefault(l => l.End > s.Offset && l.Length > 0).Inline
                ?? ParaModel.Leaves(s.Para).LastOrDefault().Inline;
        EditOps.CopyFormat(leaf, template);
        // A detached paragraph carries the alignment, border and similar values. Tag is copied
        // separately because Headings reads it as the style name.
        var p = new Paragraph();
        p.CopyValuesFrom(s.Para);
        p.Tag = s.Para.Tag;
        return (template, p);
    }

    public void ApplyCapturedFormat((Run Char, Paragraph Para) f)
    {
        // Without a selection, WordBounds' range at the caret is selected first, so the user sees
        // what received the format.
        if (!HasSelection)
        {
            var (ws, we) = WordBounds(_caret);
            SetSelection(ws, we);
        }
        var paras = SelectedParagraphs();
        var (s, e) = SelectionRange;
        var c = _caret;
        var anchor = _anchor;
        Edit(ops =>
        {
            ops.ApplyChar(s, e, _layout.Order, _layout.OrderIndex, t => EditOps.CopyFormat(f.Char, t));
            // Paragraph values are copied only when several paragraphs are selected or one whole
            // paragraph is selected. Selecting one word copies character format only.
            if (paras.Count > 1 || (s.Offset == 0 && e.Offset >= ParaModel.Length(e.Para)))
                ops.ForParagraphs(paras, p =>
                {
                    p.CopyValuesFrom(f.Para);
                    p.Tag = f.Para.Tag;
                });
            return (c, anchor);
        });
    }

    /// <summary>
    /// Shared helper for paragraph-only commands. It applies the action to every selected paragraph
    /// and keeps the selection.
    /// </summary>
    private void ParagraphEdit(Action<Paragraph> action)
    {
        var paras = SelectedParagraphs();
        var c = _caret;
        var anchor = _anchor;
        Edit(ops => { ops.ForParagraphs(paras, action); return (c, anchor); });
    }

    public void SetAlignment(TextAlignment align) => ParagraphEdit(p => p.TextAlignment = align);

    public void SetStyle(string styleId)
    {
        var paras = SelectedParagraphs();
        var c = _caret;
        var anchor = _anchor;
        Edit(ops => { ops.ApplyStyle(paras, styleId); return (c, anchor); });
    }

    public void SetLineSpacing(double factor)
        => ParagraphEdit(p =>
        {
            // A factor of 1 removes the explicit line height. Otherwise the height is font size ×
            // 1.17 × factor, so a 16-unit font at 1.5 gives 28.08.
            if (Math.Abs(factor - 1.0) < 0.01) p.ClearValue(Block.LineHeightProperty);
            else p.LineHeight = p.FontSize * 1.17 * factor;
        });

    public void SetSpacing(double? beforePt, double? afterPt)
        => ParagraphEdit(p =>
        {
            // A null argument keeps that side's margin. Point values are converted to
            // device-independent units.
            var m = p.Margin;
            p.Margin = new Thickness(m.Left,
                beforePt is { } b ? Units.PointsToDip(b) : m.Top, m.Right,
                afterPt is { } a ? Units.PointsToDip(a) : m.Bottom);
        });

    public void ChangeIndent(int dir)
    {
        var paras = SelectedParagraphs();
        // Only when every selected paragraph is a list item is the list level changed. A mixed
        // selection indents margins instead.
        if (paras.All(p => EditOps.ListOf(p) != null))
        {
            var c = _caret;
            var anchor = _anchor;
            Edit(ops =>
            {
                foreach (var p in paras)
                    if (dir > 0) ops.IndentListItem(p); else ops.OutdentListItem(p);
                return (c, anchor);
            });
            return;
        }
        // The margin indent moves in steps of 1.25 cm, converted to device-independent units.
        double step = Units.CmToDip(1.25);
        ParagraphEdit(p =>
        {
            var m = p.Margin;
            double left = double.IsNaN(m.Left) ? 0 : m.Left;
            // The margin snaps to the step grid. With step s, a margin of 1.3s goes to 2s when
            // indented and to s when outdented. The 0.001 tolerance keeps exact multiples from
            // skipping a step, and outdenting stops at 0. A NaN margin counts as 0.
            left = dir > 0 ? (Math.Floor(left / step + 0.001) + 1) * step
                           : Math.Max(0, (Math.Ceiling(left / step - 0.001) - 1) * step);
            p.Margin = new Thickness(left, m.Top, m.Right, m.Bottom);
        });
    }

    public void SetParagraphShading(uint? rgb)
        => ParagraphEdit(p =>
        {
            if (rgb is { } c) p.Background = FlowFactory.Brush(c);
            else p.ClearValue(TextElement.BackgroundProperty);
        });

    public void ToggleParagraphBorder(bool box)
    {
        var first = SelectedParagraphs().First();
        // The first selected paragraph decides for all. If it has a border, all borders are
        // removed; otherwise all paragraphs get a box or a bottom rule.
        bool has = first.BorderBrush != null && first.BorderThickness != default;
        ParagraphEdit(p =>
        {
            if (has)
            {
                p.ClearValue(Block.BorderBrushProperty);
                p.ClearValue(Block.BorderThicknessProperty);
                p.ClearValue(Block.PaddingProperty);
            }
            else
            {
                p.BorderBrush = Brushes.Black;
                // A box gets a 0.75-unit line on every side with 4/2 padding. Otherwise only a
                // bottom rule with 2 units of padding below is added.
                p.BorderThickness = box ? new Thickness(0.75) : new Thickness(0, 0, 0, 0.75);
                p.Padding = box ? new Thickness(4, 2, 4, 2) : new Thickness(0, 0, 0, 2);
            }
        });
    }

    public void ToggleList(TextMarkerStyle style)
    {
        var paras = SelectedParagraphs();
        var c = _caret;
        var anchor = _anchor;
        Edit(ops => { ops.ToggleList(paras, style); return (c, anchor); });
    }

    // ---------------------------------------------------------------- Einfügen

    public void InsertText(string text)
    {
        // Text containing newlines goes through PasteText, so each line becomes its own paragraph.
        if (text.Contains('\n')) PasteText(text);
        else InsertTyped(text);
    }

    public void InsertTable(int rows, int cols)
        => Edit(ops =>
        {
            var p = DeleteSelection(ops);
            double left = p.Para.Margin.Left;
            // The table width is the layout content width minus the paragraph's left indent, where
            // a NaN indent counts as 0. The caret goes to offset 0 of the returned paragraph.
            var table = ops.InsertTable(p, rows, cols, _layout.ContentWidth - (double.IsNaN(left) ? 0 : left));
            return (new TextPos(table, 0), null);
        });

    public void TableCommand(string command)
    {
        var para = _caret.Para;
        // Table commands are ignored when the caret is not inside a table.
        if (EditOps.TableContext(para) == null) return;
        Edit(ops =>
        {
            // Each command returns the paragraph to focus, or null when the caret's paragraph may
            // have been removed. Unknown commands keep the caret paragraph.
            Paragraph? focus = command switch
            {
                "RowAbove" => ops.InsertRow(para, below: false),
                "RowBelow" => ops.InsertRow(para, below: true),
                "ColLeft" => ops.InsertColumn(para, right: false),
                "ColRight" => ops.InsertColumn(para, right: true),
                "DeleteRow" => ops.DeleteRow(para),
                "DeleteCol" => ops.DeleteColumn(para),
                "DeleteTable" => ops.DeleteTable(para),
                "MergeRight" => ops.MergeRight(para) ? para : para,
                "SplitCell" => ops.SplitCell(para) ? para : para,
                _ => para,
            };
            // _layout.Order is still the pre-edit order here, so paragraphs detached by the
            // command are skipped by checking Parent.
            focus ??= _layout.Order.FirstOrDefault(x => x.Parent != null) ?? para;
            // When focus stays on the same paragraph, the caret offset is kept, clamped to the new
            // length. Otherwise it goes to offset 0.
            return (new TextPos(focus, focus == para ? Math.Min(_caret.Offset, ParaModel.Length(para)) : 0), null);
        });
    }

    public void SetCellShading(uint? rgb)
    {
        if (EditOps.TableContext(_caret.Para) is not var (table, _, _)) return;
        // The distinct cells of all selected paragraphs are collected. If none are found, the
        // caret's own cell is used.
        var cells = SelectedParagraphs().Select(EditOps.CellOf).Where(c => c != null).Distinct().ToList();
        if (cells.Count == 0) cells.Add(EditOps.TableContext(_caret.Para)!.Value.cell);
        var c = _caret;
        var anchor = _anchor;
        Edit(ops =>
        {
            foreach (var cell in cells)
            {
                if (rgb is { } color) cell!.Background = FlowFactory.Brush(color);
                else cell!.ClearValue(TextElement.BackgroundProperty);
            }
            // TouchTable is called because cell properties are changed directly on the cells
            // rather than through EditOps.
            ops.TouchTable(table);
            return (c, anchor);
        });
    }

    public void ToggleTableBorders()
    {
        if (EditOps.TableContext(_caret.Para) is not var (table, _, _)) return;
        var cells = table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).ToList();
        // If any cell has a border, all borders are removed. Otherwise every cell gets a black
        // 0.5-unit border. The selection collapses to the caret.
        bool has = cells.Any(c => c.BorderThickness != default);
        var c = _caret;
        Edit(ops =>
        {
            foreach (var cell in cells)
            {
                cell.BorderBrush = has ? null : Brushes.Black;
                cell.BorderThickness = has ? default : new Thickness(0.5);
            }
            ops.TouchTable(table);
            return (c, null);
        });
    }

    public void InsertImage(byte[] bytes)
        => Edit(ops =>
        {
            var at = DeleteSelection(ops);
            // The image is scaled against the content width and the caret is placed just after it.
            int off = ops.InsertImage(at, bytes, _layout.ContentWidth);
            return (new TextPos(at.Para, off), null);
        });

    /// <summary>The image at the caret or in the selection, if any.</summary>
    public InlineUIContainer? ImageAtCaret()
    {
        var (s, e) = SelectionRange;
        foreach (var leaf in ParaModel.Leaves(s.Para))
            if (leaf.Inline is InlineUIContainer c)
            {
                // Only the paragraph at the selection start is searched. With a selection, the
                // image must lie fully inside it; the end is unbounded if the selection continues
                // into later paragraphs. Without a selection, an image directly before or after
                // the caret counts.
                bool hit = HasSelection ? leaf.Start >= s.Offset && leaf.End <= (ReferenceEquals(e.Para, s.Para) ? e.Offset : int.MaxValue)
                                        : leaf.End == s.Offset || leaf.Start == s.Offset;
                if (hit) return c;
            }
        return null;
    }

    public void ResizeImage(InlineUIContainer c, double width, double height)
    {
        if (c.Child is not System.Windows.Controls.Image img) return;
        var caret = _caret;
        var anchor = _anchor;
        Edit(ops =>
        {
            // Each dimension is at least 8 units.
            img.Width = Math.Max(8, width);
            img.Height = Math.Max(8, height);
            // The loop climbs TextElement parents to the nearest enclosing Paragraph and passes it
            // through ForParagraphs with an empty action, the same pattern PasteFragment uses.
            for (DependencyObject? q = c.Parent; q != null; q = q is TextElement te ? te.Parent : null)
                if (q is Paragraph para) { ops.ForParagraphs(new[] { para }, _ => { }); break; }
            return (caret, anchor);
        });
    }

    // ---------------------------------------------------------------- Verweise

    public void SetLink(Uri uri, string? text)
    {
        var (s, e) = SelectionRange;
        Edit(ops =>
        {
            // With link text and an empty or multi-paragraph selection, the selection is replaced
            // by that text, which then becomes the link. The caret ends after it.
            if (!string.IsNullOrEmpty(text) && (s == e || s.Para != e.Para))
            {
                var start = DeleteSelection(ops);
                int end = ops.InsertText(start.Para, start.Offset, text, null);
                ops.SetLink(start.Para, start.Offset, end, uri);
                return (new TextPos(start.Para, end), null);
            }
            // A selection spanning paragraphs is cut to the end of its first paragraph.
            if (s.Para != e.Para) e = new TextPos(s.Para, ParaModel.Length(s.Para));
            // With an empty range, SetLink gets a zero-width range and the caret is placed the URI
            // string's length past the position.
            if (s == e) { ops.SetLink(s.Para, s.Offset, s.Offset, uri); return (new TextPos(s.Para, s.Offset + uri.ToString().Length), null); }
            ops.SetLink(s.Para, s.Offset, e.Offset, uri);
            return (e, null);
        });
    }

    public void RemoveLink()
    {
        // The link is found with inclusive bounds, so a caret just after the link's last character
        // still removes it.
        var h = HyperlinkAtCaret();
        if (h == null) return;
        var caret = _caret;
        Edit(ops => { ops.RemoveLink(h); return (caret, null); });
    }

    // ---------------------------------------------------------------- Ausschneiden, Kopieren, Einfügen

    /// <summary>A selection as its own FlowDocument, for the internal clipboard with its formatting.</summary>
    public FlowDocument CopyFragment()
    {
        var (s, e) = SelectionRange;
        var doc = new FlowDocument();
        // Paragraphs from the selection's start to its end are visited in layout order.
        int first = _layout.OrderIndex[s.Para], last = _layout.OrderIndex[e.Para];
        var tables = new HashSet<Table>();
        List? currentList = null;
        for (int i = first; i <= last; i++)
        {
            var para = _layout.Order[i];
            // A table is copied in full, never partially.
            if (EditOps.TableContext(para) is { } ctx)
            {
                var cp = DocumentIO.Walk(new[] { ctx.table }).OfType<Paragraph>().ToList();
                // A table is cloned whole, and only once, if all its paragraphs are in range and
                // the selection does not start inside its first paragraph. Otherwise its
                // paragraphs are copied one by one as plain paragraphs.
                if (cp.All(p => _layout.OrderIndex.TryGetValue(p, out int k) && k >= first && k <= last)
                    && (s.Offset == 0 || cp[0] != s.Para))
                {
                    if (tables.Add(ctx.table)) doc.Blocks.Add((Table)ctx.table.Clone());
                    currentList = null;
                    continue;
                }
            }
            // A temporary EditOps on the fragment document trims each cloned paragraph to the
            // selected offsets.
            var src = (Paragraph)para.Clone();
            var frag = new EditOps(doc, _settings);
            int len = ParaModel.Length(src);
            int end = i == last ? e.Offset : len, start = i == first ? s.Offset : 0;
            // The tail is cut before the head so the start offset stays valid. In "abcdef" with
            // 2..4, cutting 4..6 gives "abcd", and cutting 0..2 then gives "cd".
            if (end < len) frag.DeleteInParagraph(src, end, len);
            if (start > 0) frag.DeleteInParagraph(src, 0, start);
            var list = EditOps.ListOf(para);
            // A lone partial list item (a single paragraph, started mid-text) is copied as a plain
            // paragraph without its list.
            if (list != null && !(i == first && start > 0 && first == last))
            {
                // Consecutive items with the same marker style share one new List, which copies
                // the source list's margin and padding. A marker change starts a new list.
                if (currentList == null || currentList.MarkerStyle != list.MarkerStyle)
                {
                    var l = new List { MarkerStyle = list.MarkerStyle };
                    l.Margin = list.Margin;
                    l.Padding = list.Padding;
                    currentList = l;
                    doc.Blocks.Add(l);
                }
                currentList.ListItems.Add(new ListItem(src));
            }
            else
            {
                currentList = null;
                doc.Blocks.Add(src);
            }
        }
        return doc;
    }

    public async Task CopyAsync()
    {
        // Copying needs a selection and a reachable clipboard.
        if (!HasSelection || TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        string text = SelectedText();
        // _clip is static, so every editor instance shares the formatted fragment. The system
        // clipboard gets plain text with platform line endings.
        _clip = (CopyFragment(), text);
        await cb.SetTextAsync(text.Replace("\n", Environment.NewLine));
    }

    public async Task CutAsync()
    {
        if (!HasSelection) return;
        // The cut waits for the copy, then deletes the selection as its own undo step.
        await CopyAsync();
        Edit(ops => (DeleteSelection(ops), null));
    }

    /// <summary>Pastes from the system clipboard; on our own fragment, includes its formatting.</summary>
    public async Task PasteAsync(bool plain)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        string? text = null;
        // Errors while reading the clipboard are swallowed and treated as no text.
        try { text = await cb.TryGetTextAsync(); } catch { }
        // Internal fragment wins when its text matches the clipboard (unless plain text is requested).
        if (!plain && _clip is { } clip && (text == null || Norm(text) == Norm(clip.Text)))
        {
            // The fragment is cloned so the stored clipboard document stays reusable for later
            // pastes.
            PasteFragment(clip.Document.Clone());
            return;
        }
        if (string.IsNullOrEmpty(text)) return;
        PasteText(text);
    }

    /// <summary>
    /// Line endings are unified and trailing newlines dropped, so "a\r\nb\r\n" and "a\nb" compare
    /// equal.
    /// </summary>
    private static string Norm(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');

    public void PasteText(string text)
    {
        // Every kind of line ending becomes '\n' before splitting.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var template = _pending;
        Edit(ops =>
        {
            var p = DeleteSelection(ops);
            var para = p.Para;
            int off = p.Offset;
            for (int i = 0; i < lines.Length; i++)
            {
                // Each line after the first splits the paragraph at the running offset. Pasting
                // "x\ny" into "ab|cd" gives "abx" and "ycd", with the caret after y.
                if (i > 0) { para = ops.Split(para, off); off = 0; }
                // Form feeds are removed, and the pending format applies to every line.
                off = ops.InsertText(para, off, lines[i].Replace("\f", ""), template);
            }
            return (new TextPos(para, off), null);
        });
    }

    public void PasteFragment(FlowDocument frag)
    {
        // Normalization runs before counting blocks, so an empty fragment pastes nothing.
        EditOps.Normalize(frag);
        var blocks = frag.Blocks.ToList();
        if (blocks.Count == 0) return;
        Edit(ops =>
        {
            var p = DeleteSelection(ops);
            var para = p.Para;
            // A single-paragraph fragment merges its inlines at the caret without splitting.
            if (blocks.Count == 1 && blocks[0] is Paragraph single)
            {
                int at = ops.InsertInlines(para, p.Offset, single.Inlines.ToList());
                EditOps.NormalizeParagraph(para);
                return (new TextPos(para, at), null);
            }
            // Otherwise the caret paragraph is split. A leading paragraph's inlines go to the end
            // of the first half.
            var tail = ops.Split(para, p.Offset);
            int first = 0;
            if (blocks[0] is Paragraph head)
            {
                ops.InsertInlines(para, ParaModel.Length(para), head.Inlines.ToList());
                first = 1;
            }
            var last = blocks.Count > 1 ? blocks[^1] as Paragraph : null;
            // A trailing paragraph's inlines go to the start of the tail. Blocks between them are
            // inserted before the tail, including a first block that is not a paragraph.
            int middle = last != null ? blocks.Count - 1 : blocks.Count;
            // Middle blocks go immediately before the tail.
            var tailContainer = tail.SiblingBlocks;
            for (int i = first; i < middle; i++)
                tailContainer.InsertBefore(tail, blocks[i]);
            int at2 = 0;
            if (last != null)
            {
                // When the tail was empty (pasting at a paragraph end), it also takes the last
                // paragraph's properties and Tag. Blocks [P1, Table, P2] pasted into "ab|cd" give
                // "ab"+P1, Table, P2+"cd".
                bool empty = ParaModel.Length(tail) == 0;
                at2 = ops.InsertInlines(tail, 0, last.Inlines.ToList());
                if (empty) { tail.CopyValuesFrom(last); tail.Tag = last.Tag; }
            }
            EditOps.NormalizeParagraph(para);
            EditOps.NormalizeParagraph(tail);
            // Every paragraph inside the pasted blocks is passed through ForParagraphs with an
            // empty action, as ResizeImage does for the image's paragraph.
            foreach (var b in blocks)
                ops.ForParagraphs(DocumentIO.Walk(new[] { b }).OfType<Paragraph>(), _ => { });
            return (new TextPos(tail, at2), null);
        });
    }
}

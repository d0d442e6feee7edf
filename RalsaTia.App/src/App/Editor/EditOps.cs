/*
 * Edits a WPF FlowDocument in place for a text editor. It inserts and deletes text at paragraph
 * character offsets, splits and merges paragraphs, applies character formatting over ranges, and
 * restructures lists, tables, links, images and page breaks. Most edits first call Boundary to
 * split Runs (and, if asked, hyperlinks) so that an offset falls between whole inlines, then move
 * or remove those inlines, then tidy up with MergeRuns or Cleanup. Formatting is read, compared
 * and copied only through the local values of the CharProps list, so inherited values never count.
 * Every instance edit adds the paragraphs it changed to Touched; that set is never cleared within
 * this class, so it grows across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

/// <summary>
/// Text edits, formatting, lists, tables, links, images and page breaks on a flow document.
/// </summary>
public sealed class EditOps
{
    /// Paragraphs modified by the last call; the view re-renders these.
    public HashSet<Paragraph> Touched { get; } = new();
    public EditOps(FlowDocument doc, DocumentSettings settings)
    {
        Document = doc;
        Settings = settings;
    }

    public FlowDocument Document { get; }

    public DocumentSettings Settings { get; }

    /// <summary>
    /// Touched is a HashSet, so touching the same paragraph several times records it once.
    /// </summary>
    private void Touch(Paragraph p) => Touched.Add(p);

    /// <summary>Flattens nesting of the same property and merges adjacent identical runs throughout.</summary>
    public static void Normalize(FlowDocument doc)
    {
        // The walk is materialized before any paragraph is normalized, and only Paragraph blocks
        // found by DocumentIO.Walk are processed.
        foreach (var p in DocumentIO.Walk(doc.Blocks).OfType<Paragraph>().ToList())
            NormalizeParagraph(p);
    }

    public static void NormalizeParagraph(Paragraph p)
    {
        // Flattening runs first, so nested spans become plain runs that carry their formatting and
        // MergeRuns can then compare them. Merging covers the paragraph's own collection and the
        // collections directly inside its hyperlinks.
        Flatten(p.Inlines, false);
        MergeRuns(p.Inlines);
        foreach (var span in p.Inlines.OfType<Hyperlink>())
            MergeRuns(span.Inlines);
    }

    /// <summary>
    /// Replaces every Span except a top-level Hyperlink with its children, pushing the span's
    /// formatting onto each child. A Hyperlink found inside another link (insideLink true) is
    /// dissolved like any other span.
    /// </summary>
    private static void Flatten(InlineCollection inlines, bool insideLink)
    {
        for (int i = 0; i < inlines.Count; i++)
        {
            if (inlines[i] is not Span span)
                continue;
            if (span is Hyperlink link && !insideLink)
            {
                Flatten(link.Inlines, true);
                continue;
            }
            // Snapshot of the children, taken so that the loop below is unaffected while they are
            // re-homed into the outer collection.
            var children = span.Inlines.ToList();
            foreach (var c in children)
                PushDown(span, c);
            inlines.Remove(span);
            for (int k = 0; k < children.Count; k++)
                inlines.Insert(i + k, children[k]);
            // Steps back so that the first spliced child is examined again, which flattens deeper
            // nesting one level per pass. Example: Bold(Italic(Run "x")) at index 0 becomes Italic
            // (now also bold) at index 0, then on the revisit Run "x" carrying both weight and
            // style.
            i--;
        }
    }

    /// <summary>Pushes the local values of <paramref name="from"/> onto <paramref name="to"/>
    /// for char properties `to` does not already specify.</summary>
    private static void PushDown(TextElement from, TextElement to)
    {
        // Except for decorations, a property is copied only where the child has no local value, so
        // the inner element's own setting wins over its container's.
        foreach (var prop in CharProps)
        {
            object? val = from.ReadLocalValue(prop);
            if (val == DependencyProperty.UnsetValue)
                continue;
            // Decorations are combined rather than replaced. Example: a parent with Underline and
            // a child with Strikethrough gives the child both. Only each decoration's Location is
            // kept, and a location that appears twice is added once.
            if (prop == Inline.TextDecorationsProperty)
            {
                var existing = to.ReadLocalValue(prop) as TextDecorationCollection;
                var add = val as TextDecorationCollection;
                var combined = new TextDecorationCollection();
                existing ??= new TextDecorationCollection();
                foreach (var d in existing.Concat(add ?? new TextDecorationCollection()))
                    if (!combined.Has(d.Location)) combined.Add(new TextDecoration(d.Location));
                to.SetValue(prop, combined);
            }
            else if (!to.HasLocalValue(prop))
                to.SetValue(prop, val);
        }
    }

    /// <summary>
    /// Two elements count as equally formatted when every CharProps local value matches. Unset on
    /// both sides matches, because ReadLocalValue returns the same UnsetValue object.
    /// </summary>
    private static bool SameFormat(TextElement a, TextElement b)
    {
        foreach (var prop in CharProps)
        {
            var va = a.ReadLocalValue(prop);
            var vb = b.ReadLocalValue(prop);
            // Decorations are compared only by whether underline and strikethrough are present, so
            // a null collection and an empty one are equal. Other locations and distinct
            // collection objects do not matter.
            if (prop == Inline.TextDecorationsProperty)
            {
                var da = va as TextDecorationCollection;
                var db = vb as TextDecorationCollection;
                bool ua = da?.Has(TextDecorationLocation.Underline) == true, ub = db?.Has(TextDecorationLocation.Underline) == true;
                bool sa = da?.Has(TextDecorationLocation.Strikethrough) == true, sb = db?.Has(TextDecorationLocation.Strikethrough) == true;
                if (ua != ub || sa != sb) return false;
                continue;
            }
            if (!Equals(va, vb))
                return false;
        }
        return true;
    }

    /// <summary>Drops empty runs and merges adjacent runs with identical formatting.</summary>
    public static void MergeRuns(InlineCollection inlines)
    {
        // Walks backwards so that RemoveAt never shifts an index not yet visited. Empty runs go
        // only while more than one inline remains, so a paragraph keeps a lone empty run. Example:
        // [Run "", Run ""] becomes [Run ""]. Hyperlinks with no inlines are always removed.
        for (int i = inlines.Count - 1; i >= 0; i--)
        {
            if (inlines[i] is Run { Text: { Length: 0 } } && inlines.Count > 1)
                inlines.RemoveAt(i);
            else if (inlines[i] is Hyperlink { Inlines: { Count: 0 } })
                inlines.RemoveAt(i);
        }
        // Merges each run into its left neighbour, going backwards so that chains collapse fully.
        // Example: three identical runs "a","b","c" become "a","bc" at i=1 and then "abc" at i=0.
        // The left run's formatting is the one kept.
        for (int i = inlines.Count - 2; i >= 0; i--)
        {
            if (inlines[i] is Run a && inlines[i + 1] is Run b && SameFormat(a, b))
            {
                a.Text += b.Text;
                inlines.RemoveAt(i + 1);
            }
        }
    }

    /// <summary>
    /// Makes the target's CharProps local values match the source exactly. A property unset on the
    /// source is cleared on the target, and decoration collections are cloned so the two elements
    /// never share one. A null source leaves the target untouched.
    /// </summary>
    public static void CopyFormat(TextElement from, TextElement to)
    {
        if (from == null) return;
        foreach (var prop in CharProps)
        {
            object? v = from.ReadLocalValue(prop);
            if (v == DependencyProperty.UnsetValue) { to.ClearValue(prop); continue; }
            to.SetValue(prop, v is TextDecorationCollection c ? c.Clone() : v);
        }
    }

    /// <summary>
    /// Assumes the inline sits in a collection; the null-forgiving operator hides the case where it
    /// does not.
    /// </summary>
    private static InlineCollection OwnerOf(Inline i) => i.SiblingInlines!;

    // ----- Splitting text leaves at paragraph offsets -----

    /// <summary>Ensures an inline boundary exists at <paramref name="offset"/> within
    /// <paramref name="p"/>, splitting a Run when needed. Returns the collection and index at
    /// which that boundary lies.</summary>
    public (InlineCollection owner, int index) Boundary(Paragraph p, int offset, bool outsideLinks = false)
    {
        // The paragraph is touched before any check because the leaf walk may split a Run. An
        // offset of zero or less always maps to the start of the paragraph's own collection.
        Touch(p);
        if (offset <= 0)
            return (p.Inlines, 0);
        foreach (var leaf in ParaModel.Leaves(p))
        {
            // The inequalities are strict, so an offset equal to a leaf's start or end never
            // splits it, and zero-length leaves never match. Only a Run is split. Example: Run
            // "hello" covering 0..5 with offset 2 leaves "he" and inserts "llo", formatted the
            // same, right after it; the index of "llo" is returned.
            if (offset > leaf.Start && offset < leaf.End)
            {
                if (leaf.Inline is Run run)
                {
                    int split = offset - leaf.Start;
                    var tail = new Run(run.Text[split..]);
                    CopyFormat(run, tail);
                    run.Text = run.Text[..split];
                    OwnerOf(run).InsertAfter(run, tail);
                    var at = (OwnerOf(tail), OwnerOf(tail).IndexOf(tail));
                    return outsideLinks ? LiftOutOfLink(p, at) : at;
                }
            }
            // The first non-empty leaf ending exactly at the offset defines the boundary as the
            // slot after it. Empty leaves are skipped so that they cannot claim a boundary shared
            // with text.
            if (offset == leaf.End && leaf.Length > 0)
            {
                var owner = OwnerOf(leaf.Inline);
                int idx = owner.IndexOf(leaf.Inline) + 1;
                // After a hyperlink's last inline, the boundary is reported in the collection that
                // holds the link, just after it. Content inserted there therefore lands outside
                // the link. This applies only when the leaf's parent is a Hyperlink.
                if (idx == owner.Count && !ReferenceEquals(owner, p.Inlines))
                {
                    // End of a link: own run lies after it.
                    if (leaf.Inline.Parent is Hyperlink link && link.SiblingInlines is { } outer)
                        return (outer, outer.IndexOf(link) + 1);
                }
                return outsideLinks ? LiftOutOfLink(p, (owner, idx)) : (owner, idx);
            }
        }
        // An offset beyond every leaf maps to the end of the paragraph's own collection.
        return (p.Inlines, p.Inlines.Count);
    }

    /// <summary>If the boundary lies inside a hyperlink (not at its start or end), splits the
    /// hyperlink at it and returns the position between the parts.</summary>
    private (InlineCollection owner, int index) LiftOutOfLink(Paragraph p, (InlineCollection owner, int index) at)
    {
        // Only a position whose owning collection belongs to a Hyperlink that itself sits in a
        // collection is changed; any other position is returned unchanged. A position at the
        // link's first or last slot simply moves before or after the link, with no split.
        if (ReferenceEquals(at.owner, p.Inlines) || at.owner.OwnerElement is not Hyperlink link
            || link.SiblingInlines is not { } outer)
            return at;
        if (at.index <= 0)
            return (outer, outer.IndexOf(link));
        if (at.index >= link.Inlines.Count)
            return (outer, outer.IndexOf(link) + 1);
        // The tail link gets the same NavigateUri and TargetName, and the inlines from the split
        // index onward move into it. Example: link [A,B,C] split at index 1 becomes [A] followed
        // by a new link [B,C], and the index of the new link is returned.
        var tail = new Hyperlink { NavigateUri = link.NavigateUri, TargetName = link.TargetName };
        tail.CopyValuesFrom(link);
        foreach (var inline in link.Inlines.Skip(at.index).ToList())
            tail.Inlines.Add(inline);
        outer.InsertAfter(link, tail);
        return (outer, outer.IndexOf(tail));
    }

    /// <summary>
    /// Spans are measured by summing their children recursively, so a hyperlink's length is the
    /// length of its content. InsertInlines uses this to advance its offset.
    /// </summary>
    private static int InlineLength(Inline i) =>
        i is Span s ? s.Inlines.Sum(InlineLength) : ParaModel.LeafLength(i);

    /// <summary>Inserts text at a paragraph offset, inheriting formatting from the preceding
    /// text or from <paramref name="template"/>. Returns the offset after insertion.</summary>
    public int InsertText(Paragraph p, int offset, string text, TextElement? template = null)
    {
        // The paragraph is touched even when the text is empty, and the offset is then returned
        // unchanged.
        Touch(p);
        if (text.Length == 0) return offset;
        var leaves = ParaModel.Leaves(p);
        // With no template, the text is spliced into an existing Run where possible, so it keeps
        // that run's formatting without creating a new inline.
        if (template == null)
        {
            foreach (var leaf in leaves)
            {
                if (leaf.Inline is not Run run)
                    continue;
                bool inLink = run.Parent is Hyperlink;
                // Typing right after a link's last run must not extend the link.
                bool atLinkEnd = inLink && offset == leaf.End
                      && OwnerOf(run).IndexOf(run) == OwnerOf(run).Count - 1;
                // A run qualifies when the offset lies inside it or at its end, so typing at a run
                // boundary extends the left run. Example: "ab" (0..2) and "cd" (2..4) with offset
                // 2 insert into "ab". At offset 0, only a run starting at 0 that is not inside a
                // link qualifies.
                if ((offset > leaf.Start && offset <= leaf.End && !atLinkEnd)
                      || (offset == 0 && leaf.Start == 0 && !inLink))
                {
                    run.Text = run.Text.Insert(offset - leaf.Start, text);
                    return offset + text.Length;
                }
            }
        }
        // Falls back to the last run ending at the offset, then the first run starting there. If
        // neither exists, the template stays null, and CopyFormat leaves the new run with no local
        // formatting.
        template ??= leaves.LastOrDefault(l => l.End == offset && l.Inline is Run).Inline
                      ?? leaves.FirstOrDefault(l => l.Start == offset && l.Inline is Run).Inline;
        var (owner, idx) = Boundary(p, offset);
        var newRun = new Run(text);
        CopyFormat(template, newRun);
        // Text placed outside a link must not inherit the link's own colour and underline.
        if (template is Inline ti && ti.Parent is Hyperlink && ReferenceEquals(owner, p.Inlines))
        {
            newRun.ClearValue(TextElement.ForegroundProperty);
            newRun.ClearValue(Inline.TextDecorationsProperty);
        }
        owner.Insert(idx, newRun);
        return offset + text.Length;
    }

    /// <summary>Inserts inline content at a paragraph offset, splitting an existing run if needed.</summary>
    public int InsertInlines(Paragraph p, int offset, IEnumerable<Inline> inlines)
    {
        // The split is made once. After it, idx++ keeps the inserted inlines in their given order,
        // and pos advances by each inline's measured length.
        var (owner, idx) = Boundary(p, offset);
        int pos = offset;
        foreach (var il in inlines)
        {
            // Links must sit directly in the paragraph, not inside another run or link.
            if (il is Hyperlink && !ReferenceEquals(owner, p.Inlines))
                (owner, idx) = LiftOutOfLink(p, (owner, idx));
            // Each inline goes in at the running index. Lifting out of a link moves only when the
            // position's collection belongs to a Hyperlink, so a position inside another span type
            // is kept.
            owner.Insert(idx++, il);
            pos += InlineLength(il);
        }
        Touch(p);
        return pos;
    }

    // ----- Deletion -----

    /// <summary>Deletes the offset range within a paragraph.</summary>
    public void DeleteInParagraph(Paragraph p, int start, int end)
    {
        Touch(p);
        if (end <= start) return;
        // After splitting at both ends, every leaf lies either wholly inside [start,end] or wholly
        // outside it. Example: deleting 1..3 from "hello" splits it into "h","el","lo", removes
        // "el", and Cleanup merges the rest into "hlo".
        Boundary(p, end);
        Boundary(p, start);
        foreach (var leaf in ParaModel.Leaves(p))
        {
            if (leaf.Start >= start && leaf.End <= end)
            {
                // Zero-length leaves are removed only when strictly inside the range. Empty runs
                // sitting exactly on either edge survive.
                if (leaf.Length > 0 || leaf.Start > start && leaf.End < end)
                    OwnerOf(leaf.Inline).Remove(leaf.Inline);
            }
        }
        // Cleanup joins the runs on both sides of the cut and drops any link whose content was
        // entirely deleted.
        Cleanup(p);
    }

    private static void Cleanup(Paragraph p)
    {
        // The link list is snapshotted because links are removed from the paragraph while looping.
        // A link goes when its inlines have a total length of zero, even if it still holds empty
        // runs.
        MergeRuns(p.Inlines);
        foreach (var link in p.Inlines.OfType<Hyperlink>().ToList())
        {
            MergeRuns(link.Inlines);
            if (!link.Inlines.Any(i => InlineLength(i) > 0))
                p.Inlines.Remove(link);
        }
    }

    // ----- Structural helpers -----

    public static BlockCollection BlocksOf(Block b) => b.SiblingBlocks!;

    /// <summary>The block that owns this one at document level (its list or cell, or itself).</summary>
    public static Block TopBlock(Block b)
    {
        // Climbs the parent chain, remembering the outermost Block passed below the FlowDocument.
        // ListItem, TableRow and TableCell are not blocks, so a paragraph in a list in a table
        // cell yields the Table. A block that is not inside a document yields its outermost block
        // ancestor.
        Block top = b;
        for (var parent = b.Parent; parent != null; parent = (parent as TextElement)?.Parent)
        {
            if (parent is Block pb) top = pb;
            if (parent is FlowDocument) break;
        }
        return top;
    }

    /// <summary>The table cell a block (directly or through lists) sits in, if any.</summary>
    public static TableCell? CellOf(Block b)
    {
        // Returns the nearest cell, so in nested tables this is the innermost cell.
        for (var parent = b.Parent; parent != null; parent = (parent as TextElement)?.Parent)
            if (parent is TableCell cell) return cell;
        return null;
    }

    public static ListItem? ListItemOf(Block b) => b.Parent as ListItem;

    /// <summary>
    /// Compares only the innermost cells. Two paragraphs outside any table match because both sides
    /// are null.
    /// </summary>
    public static bool SameContainer(Paragraph a, Paragraph b) => CellOf(a) == CellOf(b);

    /// <summary>Tidies a container left empty: empty list items and lists are removed,
    /// emptied cells, sections and documents get a fresh paragraph.</summary>
    private void CleanupContainer(BlockCollection? owner, DependencyObject? ownerParent)
    {
        // Does nothing unless the collection has just become empty. The list's siblings and parent
        // are read before the list is removed, because the removal detaches it; an emptied list in
        // a nested item then cascades upward. Emptied cells, sections and the document get a new
        // paragraph.
        if (owner == null || owner.Count > 0) return;
        if (ownerParent is ListItem item)
        {
            var list = item.List;
            list?.ListItems.Remove(item);
            if (list != null && list.ListItems is { Count: 0 })
            {
                var siblings = list.SiblingBlocks;
                var parent = list.Parent;
                siblings?.Remove(list);
                CleanupContainer(siblings, parent);
            }
        }
        else if (ownerParent is TableCell or FlowDocument or Section)
        {
            var p = FlowFactory.CreateParagraph(Settings);
            owner.Add(p);
            Touch(p);
        }
    }

    /// <summary>Removes a top-level block (paragraph or table) from the document, keeping at
    /// least one paragraph.</summary>
    public void RemoveBlock(Block b)
    {
        // The container and its owner are captured before removal, since the block no longer knows
        // them once it is detached.
        var owner = b.SiblingBlocks;
        var ownerParent = b.Parent;
        owner?.Remove(b);
        CleanupContainer(owner, ownerParent);
    }

    /// <summary>Splits a paragraph at an offset; the new paragraph follows it in the same container.</summary>
    public Paragraph Split(Paragraph p, int offset)
    {
        // The length is read before Boundary splits anything. The split uses outsideLinks, so a
        // link straddling the offset becomes two links and only the part after the offset moves.
        // Everything in the paragraph's own collection from that index onward moves to the tail.
        Touch(p);
        int length = ParaModel.Length(p);
        int index = Boundary(p, offset, true).index;
        var tail = new Paragraph();
        tail.CopyValuesFrom(p); // block level properties
        tail.Tag = p.Tag;
        tail.KeepWithNext = p.KeepWithNext;
        var moved = p.Inlines.Skip(index).ToList();
        foreach (var m in moved)
            tail.Inlines.Add(m);
        // A split at the very end moves nothing, so the tail gets an empty run formatted like the
        // last run of p, without link colour or underline if that run was inside a link. When p
        // has no Run, the template is null and the run is unformatted.
        if (tail.Inlines.Count == 0)
        {
            // Empty paragraph: keep one zero-length run for the caret to sit in.
            var last = ParaModel.Leaves(p).LastOrDefault(l => l.Inline is Run);
            var r = new Run("");
            CopyFormat(last.Inline, r);
            if (last.Inline is Inline i && i.Parent is Hyperlink)
            {
                r.ClearValue(TextElement.ForegroundProperty);
                r.ClearValue(Inline.TextDecorationsProperty);
            }
            tail.Inlines.Add(r);
        }
        // Enter at the end of a styled paragraph (other than quote or code) yields a Normal paragraph.
        if (offset >= length && (p.Tag as string) is { } tag
            && tag != "Quote" && tag != "Code")
        {
            var normal = FlowFactory.FindStyle("Normal");
            if (normal != null)
            {
                FlowFactory.ApplyStyle(tail, normal, Settings);
                tail.ClearValue(TextElement.FontFamilyProperty);
                tail.ClearValue(TextElement.FontSizeProperty);
                tail.ClearValue(TextElement.ForegroundProperty);
                tail.ClearValue(TextElement.FontWeightProperty);
                tail.ClearValue(TextElement.FontStyleProperty);
                foreach (var r in tail.Inlines.OfType<Run>())
                    foreach (var prop in CharProps)
                        r.ClearValue(prop);
            }
        }
        // Inside a list, the tail starts a new item placed after the current one. Any blocks that
        // followed p within the old item, such as a nested list, move with it so that they stay
        // below the split-off text.
        if (p.Parent is ListItem li && li.List is { } list)
        {
            var newItem = new ListItem();
            newItem.Blocks.Add(tail);
            foreach (var b in li.Blocks.SkipWhile(x => !ReferenceEquals(x, p)).Skip(1).ToList())
                newItem.Blocks.Add(b);
            list.ListItems.InsertAfter(li, newItem);
        }
        else
        {
            p.SiblingBlocks!.InsertAfter(p, tail);
        }
        // Tidies p, since the split may have left an empty run or an emptied link behind.
        Cleanup(p);
        Touch(tail);
        return tail;
    }

    /// <summary>Merges <paramref name="next"/> (following in <paramref name="p"/>'s container) into <paramref name="p"/>.</summary>
    public int Merge(Paragraph p, Paragraph next)
    {
        Touch(p);
        // The seam offset is p's length before the merge, and it is returned for placing the
        // caret. An empty p drops its placeholder inlines so that only next's content and
        // formatting remain.
        int join = ParaModel.Length(p);
        if (join == 0) p.Inlines.Clear();
        foreach (var inline in next.Inlines.ToList())
            p.Inlines.Add(inline);
        var siblings = next.SiblingBlocks;
        var parent = next.Parent;
        siblings?.Remove(next);
        // Removing next can empty its list item or list, which CleanupContainer then removes.
        // Cleanup afterwards joins the runs that meet at the seam if they are formatted alike.
        CleanupContainer(siblings, parent);
        Cleanup(p);
        return join;
    }

    // ----- Range operations -----

    /// <summary>Deletes the text between two positions, merging the affected paragraphs.</summary>
    public TextPos DeleteRange(TextPos a, TextPos b,
        IReadOnlyList<Paragraph> order, IReadOnlyDictionary<Paragraph, int> index)
    {
        // Within one paragraph, this is a plain offset deletion.
        if (ReferenceEquals(a.Para, b.Para))
        {
            DeleteInParagraph(a.Para, a.Offset, b.Offset);
            return a;
        }
        // The indices come from the caller's index map and are assumed to place a before b in
        // order. Example: a in paragraph 3 at offset 5 and b in paragraph 6 at offset 2: paragraph
        // 3 keeps its first 5 characters, paragraph 6 loses its first 2, paragraphs 4 and 5 go,
        // and 6 is merged into 3.
        int i = index[a.Para], j = index[b.Para];
        DeleteInParagraph(a.Para, a.Offset, ParaModel.Length(a.Para));
        DeleteInParagraph(b.Para, 0, b.Offset);
        var middle = order.Skip(i + 1).Take(j - i - 1).ToList();
        // Remove blocks entirely covered by the deletion first.
        var middleSet = middle.ToHashSet();
        // A table is removed as a whole only when all of its paragraphs are in the middle range
        // and neither endpoint lies in it. Its paragraphs are then dropped from the set so that
        // they are not handled twice.
        foreach (var blk in middle.Select(TopBlock).OfType<Table>().Distinct().ToList())
        {
            var paras = DocumentIO.Walk([blk]).OfType<Paragraph>().ToList();
            if (paras.All(middleSet.Contains) && !ReferenceEquals(TopBlock(a.Para), blk)
                  && !ReferenceEquals(TopBlock(b.Para), blk))
            {
                RemoveBlock(blk);
                foreach (var q in paras)
                    middleSet.Remove(q);
            }
        }
        // A middle paragraph in a cell that neither endpoint shares is emptied rather than
        // removed, so the table keeps its shape. All other middle paragraphs are removed as
        // blocks.
        foreach (var p in middle.Where(middleSet.Contains))
        {
            if (CellOf(p) is { } c && c != CellOf(a.Para) && c != CellOf(b.Para))
                DeleteInParagraph(p, 0, ParaModel.Length(p)); // empty the cell paragraph
            else
                RemoveBlock(p);
        }
        var ta = TopBlock(a.Para);
        var tb = TopBlock(b.Para);
        var tblocks = ta.SiblingBlocks;
        // Image or shape containers sitting between the endpoints' top-level blocks are removed,
        // but only when both top blocks share one block collection.
        if (tblocks != null && ReferenceEquals(tblocks, tb.SiblingBlocks))
        {
            int lo = tblocks.IndexOf(ta), hi = tblocks.IndexOf(tb);
            for (int k = hi - 1; k > lo; k--) // images/shapes between the endpoints
                if (tblocks[k] is BlockUIContainer)
                    tblocks.RemoveAt(k);
        }
        // b is merged into a only when both are in the same innermost cell (or both outside
        // tables) and b is still attached.
        if (SameContainer(a.Para, b.Para) && b.Para.Parent != null)
            Merge(a.Para, b.Para);
        return a;
    }

    /// <summary>Applies a character-level change to a range (used for formatting).</summary>
    public void ApplyChar(TextPos a, TextPos b,
        IReadOnlyList<Paragraph> order, IReadOnlyDictionary<Paragraph, int> index,
        Action<TextElement> set)
    {
        // Each paragraph from a to b in the caller's order is clipped to the range: the first
        // starts at a's offset and the last ends at b's.
        int i = index[a.Para], j = index[b.Para];
        for (int k = i; k <= j; k++)
        {
            var p = order[k];
            int length = ParaModel.Length(p);
            int start = k == i ? a.Offset : 0;
            int end = k == j ? b.Offset : length;
            Touch(p);
            // An empty paragraph gets the change on itself and on its runs, so text typed into it
            // later inherits the formatting.
            if (length == 0)
            {
                set(p);
                foreach (var r in p.Inlines.OfType<Run>())
                    set(r);
                continue;
            }
            // A non-empty paragraph with no selected part is skipped. Example: b at offset 0 of
            // the last paragraph.
            if (end <= start) continue;
            Boundary(p, end);
            Boundary(p, start);
            // After the splits, each non-empty leaf lying wholly inside the range is passed to
            // set. When the whole paragraph is covered, set is also applied to the paragraph
            // itself.
            foreach (var leaf in ParaModel.Leaves(p))
                if (leaf.Start >= start && leaf.End <= end && leaf.Length > 0)
                    set(leaf.Inline);
            if (start == 0 && end >= length)
                set(p);
            Cleanup(p); // drop whichever links the change emptied
        }
    }

    // ----- Formatting reads -----

    /// <summary>Formatting at a collapsed position: the run before it, else the paragraph.</summary>
    public static RunFormat FormatAt(Paragraph p, int offset, bool selection)
    {
        // A paragraph with no leaves reports its own format.
        var leaves = ParaModel.Leaves(p);
        if (leaves.Count == 0)
            return ParaModel.Format(p);
        Leaf? pick = null;
        foreach (var l in leaves)
        {
            // For a caret (selection false), the leaf holding the character before the offset
            // wins; for a selection, it is the first non-empty leaf that ends after the offset.
            // Example: bold "ab" (0..2) then "cd" (2..4) at offset 2 gives bold for a caret and
            // the format of "cd" for a selection.
            if (selection ? l.End > offset && l.Length > 0 : l.End >= offset && l.Start < offset)
            {
                pick = l;
                break;
            }
        }
        // At offset 0 with no match, the first non-empty leaf or Run is used; otherwise the last
        // leaf. If the chosen entry has no Inline, the paragraph's format is used.
        pick ??= offset == 0
            ? leaves.FirstOrDefault(l => l.Length > 0 || l.Inline is Run)
            : leaves[^1];
        return ParaModel.Format(pick?.Inline ?? (TextElement)p);
    }

    // ----- Decorations -----

    public static void SetDecoration(TextElement e, TextDecorationLocation loc, bool on)
    {
        // Only inlines carry decorations, so a paragraph passed here is left as it is.
        if (e is not Inline inline) return;
        // The current collection is cloned, so any collection shared with other elements is never
        // changed. An empty result clears the local value, letting the inline inherit decorations
        // instead of holding an empty set.
        var current = inline.TextDecorations?.Clone() ?? new TextDecorationCollection();
        current.RemoveAll(d => d.Location == loc);
        if (on) current.Add(new TextDecoration(loc));
        if (current.Count == 0)
            inline.ClearValue(Inline.TextDecorationsProperty);
        else
            inline.TextDecorations = current;
    }

    /// <summary>Clears all character formatting; paragraph-level properties are kept.</summary>
    public static void ClearChar(TextElement e)
    {
        foreach (var prop in CharProps)
            e.ClearValue(prop);
    }

    // ----- Sequential paragraph actions -----

    /// <summary>Applies an action to each paragraph in order and marks it touched.</summary>
    public void ForParagraphs(IEnumerable<Paragraph> paragraphs, Action<Paragraph> action)
    {
        // The action runs before the paragraph is touched.
        foreach (var p in paragraphs)
        {
            action(p);
            Touch(p);
        }
    }

    public void ApplyStyle(IEnumerable<Paragraph> paragraphs, string styleId)
    {
        // An unknown style id changes nothing and touches nothing.
        var def = FlowFactory.FindStyle(styleId);
        if (def == null) return;
        ForParagraphs(paragraphs, p =>
        {
            FlowFactory.ApplyStyle(p, def, Settings);
            // Direct formatting was applied in this paragraph's original style; clear the
            // overrides it set so the new style shows through.
            foreach (var inline in ParaModel.Leaves(p).Select(l => l.Inline))
            {
                // Only family, size, foreground, weight and style are cleared on the inlines, so
                // highlight, decorations, baseline and capitals survive a style change.
                inline.ClearValue(TextElement.FontFamilyProperty);
                inline.ClearValue(TextElement.FontSizeProperty);
                inline.ClearValue(TextElement.ForegroundProperty);
                inline.ClearValue(TextElement.FontWeightProperty);
                inline.ClearValue(TextElement.FontStyleProperty);
            }
            if (styleId == "Normal") // "no style" must not carry over old formatting
            {
                p.ClearValue(TextElement.FontFamilyProperty);
                p.ClearValue(TextElement.FontSizeProperty);
                p.ClearValue(TextElement.ForegroundProperty);
                p.ClearValue(TextElement.FontWeightProperty);
                p.ClearValue(TextElement.FontStyleProperty);
            }
            // Runs that differed only in the cleared properties can now merge.
            MergeRuns(p.Inlines);
        });
    }

    // ----- Lists -----

    public static List? ListOf(Paragraph p) => (p.Parent as ListItem)?.List;

    public void ToggleList(IReadOnlyList<Paragraph> paragraphs, TextMarkerStyle style)
    {
        // There are three cases. When all paragraphs are already in lists with this marker, they
        // are removed from their lists, starting with the last. Example: removing all of [A,B,C]
        // takes C, then B, then A, leaving three plain paragraphs in their original order.
        var lists = paragraphs.Select(ListOf).ToList();
        if (lists.All(l => l != null && l.MarkerStyle == style))
        {
            foreach (var p in paragraphs.Reverse())
                RemoveFromList(p);
            return;
        }
        // When every paragraph is in some list but the markers differ, each distinct list is
        // restyled whole, including items outside the selection.
        if (lists.All(l => l != null))
        {
            foreach (var list in lists.Distinct())
                list!.MarkerStyle = style;
            foreach (var p in paragraphs)
                Touch(p);
            return;
        }
        // Group consecutive loose paragraphs; each group joins or starts one list.
        var loose = paragraphs.Where(p => ListOf(p) == null).ToList();
        var groups = new List<List<Paragraph>>();
        foreach (var p in loose)
        {
            var last = groups.LastOrDefault();
            // A paragraph joins the previous group only when it is the block directly after that
            // group's last paragraph in the same collection. Otherwise it starts a new group.
            if (last != null && ReferenceEquals(last[^1].SiblingBlocks, p.SiblingBlocks)
                  && ReferenceEquals(last[^1].NextBlock, p))
                last.Add(p);
            else
                groups.Add([p]);
        }
        foreach (var group in groups)
        {
            var container = group[0].SiblingBlocks!;
            var prev = group[0].PreviousBlock;
            var next = group[^1].NextBlock;
            List list;
            // A group joins a list of the same marker placed directly before it. Otherwise a new
            // list with zero margin and 24 left padding is inserted where the group begins.
            if (prev is List pl && pl.MarkerStyle == style)
                list = pl;
            else
            {
                list = new List { MarkerStyle = style, Margin = new(0), Padding = new(24, 0, 0, 0) };
                container.InsertBefore(group[0], list);
            }
            foreach (var p in group)
            {
                // The left margin is zeroed and the first-line indent removed, so the list padding
                // controls the indent. The bottom margin is capped at PointsToDip(4), and an unset
                // (NaN) bottom margin becomes 4 before the cap.
                p.Margin = new Thickness(0, p.Margin.Top, p.Margin.Right, Math.Min(double.IsNaN(p.Margin.Bottom) ? 4 : p.Margin.Bottom, RalsaTia.Core.Model.Units.PointsToDip(4)));
                p.TextIndent = 0;
                list.ListItems.Add(new ListItem(p));
                Touch(p);
            }
            // A list of the same marker directly after the grown list has its items moved in, and
            // the now empty list is removed, so neighbouring lists fuse.
            if (next is List nl && nl.MarkerStyle == style && !ReferenceEquals(nl, list)
                  && ReferenceEquals(list.NextBlock, nl))
            {
                foreach (var li in nl.ListItems.ToList())
                    list.ListItems.Add(li);
                container.Remove(nl);
            }
        }
        // In a mixed selection, the lists that already held some of the paragraphs are also given
        // the new marker.
        foreach (var list in lists.Where(l => l != null).Distinct()!)
            list!.MarkerStyle = style;
    }

    public void RemoveFromList(Paragraph p)
    {
        // Detached lists and paragraphs that are not in list items are ignored.
        if (p.Parent is not ListItem li || li.List is not { } list) return;
        var container = list.SiblingBlocks;
        if (container == null) return;
        var items = list.ListItems.ToList();
        int idx = items.IndexOf(li);
        var after = items.Skip(idx + 1).ToList();
        var lead = li.Blocks.ToList();
        list.ListItems.Remove(li);
        Block placed = list;
        // When p's item was the only item, the item's blocks replace the list at its position.
        if (list.ListItems.Count == 0)
        {
            foreach (var b in lead)
                container.InsertBefore(list, b);
            container.Remove(list);
            placed = lead[^1];
        }
        else
        {
            // Items after p's item are detached for now. If nothing remains before it, the list is
            // replaced by the item's blocks; otherwise those blocks go right after the shortened
            // list.
            foreach (var item in after)
                list.ListItems.Remove(item);
            if (list.ListItems.Count == 0)
            {
                foreach (var b in lead)
                    container.InsertBefore(list, b);
                container.Remove(list);
                placed = lead[^1];
            }
            else
            {
                Block anchor = list;
                foreach (var b in lead)
                {
                    container.InsertAfter(anchor, b);
                    anchor = b;
                }
                placed = anchor;
            }
            // The detached items form a new list after the freed blocks. Example: removing B from
            // [A,B,C] gives list [A], paragraph B, list [C]. A decimal list restarts at 1; other
            // lists keep their StartIndex.
            if (after.Count > 0)
            {
                // The remaining items form a new list; numbered lists restart at 1.
                var tail = new List { MarkerStyle = list.MarkerStyle, Margin = list.Margin, Padding = list.Padding,
                                      StartIndex = list.MarkerStyle == TextMarkerStyle.Decimal ? 1 : list.StartIndex };
                foreach (var item in after)
                    tail.ListItems.Add(item);
                container.InsertAfter(placed, tail);
            }
        }
        Touch(p);
    }

    /// <summary>
    /// Cycles decimal to lower Latin to lower Roman and back, and disc to circle to square and
    /// back. Other markers are kept.
    /// </summary>
    private static TextMarkerStyle NestedStyle(TextMarkerStyle s) => s switch
    {
        TextMarkerStyle.Decimal => TextMarkerStyle.LowerLatin,
        TextMarkerStyle.LowerLatin => TextMarkerStyle.LowerRoman,
        TextMarkerStyle.LowerRoman => TextMarkerStyle.Decimal,
        TextMarkerStyle.Disc => TextMarkerStyle.Circle,
        TextMarkerStyle.Circle => TextMarkerStyle.Square,
        TextMarkerStyle.Square => TextMarkerStyle.Disc,
        _ => s,
    };

    public bool IndentListItem(Paragraph p)
    {
        // The first item of a list cannot be indented, because there is no previous item to nest
        // under; false is returned.
        if (p.Parent is not ListItem li || li.List is not { } list || li.PreviousListItem is not { } prev)
            return false;
        List sub;
        // The item moves into a list at the end of the previous item. An existing list there is
        // reused whatever its marker; otherwise a new one gets the next nested marker.
        if (prev.Blocks.LastBlock is List nested)
            sub = nested;
        else
        {
            sub = new List { MarkerStyle = NestedStyle(list.MarkerStyle), Margin = new(0), Padding = list.Padding };
            prev.Blocks.Add(sub);
        }
        sub.ListItems.Add(li);
        // When the moved item itself ended in a nested list (after other blocks), that list's
        // items are hoisted up beside it. Example: indenting B, which holds [B1], under A gives
        // A's sublist [B, B1].
        if (li.Blocks.LastBlock is List followingNested && !ReferenceEquals(followingNested, sub) && li.Blocks.Count > 1)
        {
            foreach (var item in followingNested.ListItems.ToList())
                sub.ListItems.Add(item);
            li.Blocks.Remove(followingNested);
        }
        Touch(p);
        return true;
    }

    public void OutdentListItem(Paragraph p)
    {
        if (p.Parent is not ListItem li || li.List is not { } list) return;
        // This applies only to a list nested in an outer list item; a top-level item leaves its
        // list through RemoveFromList instead.
        if (list.Parent is ListItem outerItem && outerItem.List is { } outer)
        {
            var items = list.ListItems.ToList();
            int idx = items.IndexOf(li);
            var following = items.Skip(idx + 1).ToList();
            list.ListItems.Remove(li);
            // Items after the outdented one go into a new list appended to it, so they stay nested
            // beneath it. An inner list left empty is removed from the outer item.
            if (following.Count > 0)
            {
                var moved = new List { MarkerStyle = list.MarkerStyle, Margin = list.Margin, Padding = list.Padding };
                foreach (var item in following)
                    moved.ListItems.Add(item);
                li.Blocks.Add(moved);
            }
            if (list.ListItems.Count == 0)
                outerItem.Blocks.Remove(list);
            // The item is placed in the outer list directly after the item that contained it.
            outer.ListItems.InsertAfter(outerItem, li);
            Touch(p);
        }
        else
        {
            RemoveFromList(p);
        }
    }

    // ----- Tables -----

    public static TableCell NewCell(TableCell? like = null) => new(
        new Paragraph { Margin = new Thickness(0) })
    {
        // A cell built from another copies that cell's padding, border brush (even a null one) and
        // border thickness. Otherwise the fixed defaults are used, and the cell holds one
        // paragraph with zero margin.
        Padding = like?.Padding ?? new Thickness(7, 2, 7, 2),
        BorderBrush = like != null ? like.BorderBrush : System.Windows.Media.Brushes.Black,
        BorderThickness = like?.BorderThickness ?? new Thickness(0.5),
    };

    public Paragraph InsertTable(TextPos pos, int rows, int cols, double contentWidth)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, Core.Model.Units.PointsToDip(8)) };
        // Widths are floored, so the columns never total more than contentWidth. Example: 500
        // across 3 columns gives 166 each, 498 in all. Both rows and cols must be at least 1,
        // because the first cell is read back.
        double colWidth = Math.Floor(contentWidth / cols);
        for (int c = 0; c < cols; c++)
            table.Columns.Add(new TableColumn { Width = new GridLength(colWidth) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        for (int r = 0; r < rows; r++)
        {
            var row = new TableRow();
            for (int c = 0; c < cols; c++)
                row.Cells.Add(NewCell());
            group.Rows.Add(row);
        }
        // The returned first-cell paragraph is where the caret goes after insertion.
        InsertBlockAt(pos, table);
        var first = (Paragraph)group.Rows[0].Cells[0].Blocks.FirstBlock!;
        Touch(first);
        return first;
    }

    /// <summary>Inserts a block (table, image) at a paragraph position, splitting the paragraph.</summary>
    public void InsertBlockAt(TextPos pos, Block block)
    {
        var p = pos.Para;
        int len = ParaModel.Length(p);
        var siblings = p.SiblingBlocks;
        // An empty paragraph stays after the block, keeping an editable line below it.
        if (len == 0)
        {
            siblings.InsertBefore(p, block);
            Touch(p);
            return;
        }
        if (pos.Offset <= 0)
        {
            siblings.InsertBefore(p, block);
            return;
        }
        // In the middle, the paragraph is split and the block goes between the halves. At the end,
        // the block goes after the paragraph.
        if (pos.Offset < len)
        {
            var tail = Split(p, pos.Offset);
            tail.SiblingBlocks!.InsertBefore(tail, block);
        }
        else
        {
            siblings.InsertAfter(p, block);
            // A block at the end of its container gets a paragraph after it.
            if (block.NextBlock == null)
            {
                var after = FlowFactory.CreateParagraph(Settings);
                siblings.InsertAfter(block, after);
                Touch(after);
            }
        }
    }

    public static (Table table, TableRow row, TableCell cell)? TableContext(Paragraph p)
    {
        // Returns null unless the cell is in a row whose group belongs to a table.
        if (CellOf(p) is not { Row: { RowGroup.Table: { } t } row } cell)
            return null;
        return (t, row, cell);
    }

    /// <summary>Column index of a cell within its row by grid position.</summary>
    private static int GridColumn(Table t, TableRow row, TableCell cell)
    {
        // Simulates the table grid, including row spans. grid[c] counts the rows still covered by
        // a cell from above, and a row's cells skip those columns. Example: row 0 holds A (rowspan
        // 2) and B; row 1 holds C alone, and C lands in column 1.
        var rows = t.RowGroups.SelectMany(g => g.Rows).ToList();
        int widest = rows.Select(x => x.Cells.Sum(y => Math.Max(1, y.ColumnSpan))).DefaultIfEmpty(1).Max();
        // The grid is padded by 64 beyond the widest row or column count, leaving room for
        // row-spanned columns that push cells to the right.
        var grid = new int[Math.Max(t.Columns.Count, widest) + 64];
        foreach (var r in rows)
        {
            int col = 0;
            foreach (var c in r.Cells)
            {
                while (grid[col] > 0) col++;
                if (ReferenceEquals(c, cell)) return col;
                int span = Math.Max(1, c.ColumnSpan);
                for (int s = 0; s < span; s++) grid[col + s] = Math.Max(1, c.RowSpan);
                col += span;
            }
            // After each row, every column's coverage drops by one, so a rowspan of 1 frees its
            // column for the next row.
            for (int c = 0; c < grid.Length; c++) if (grid[c] > 0) grid[c]--;
            if (ReferenceEquals(r, row)) break;
        }
        // A cell that is never found reports column 0.
        return 0;
    }

    public Paragraph InsertRow(Paragraph p, bool below)
    {
        // The new row copies each cell's column span, background, padding and border from the
        // current row; row spans are not copied. The caller must be inside a table.
        var (t, row, cell) = TableContext(p)!.Value;
        var newRow = new TableRow();
        foreach (var c in row.Cells)
        {
            var nc = NewCell(c);
            nc.ColumnSpan = c.ColumnSpan;
            nc.Background = c.Background;
            newRow.Cells.Add(nc);
        }
        var group = row.RowGroup!;
        if (below)
            group.Rows.InsertAfter(row, newRow);
        else
            group.Rows.InsertBefore(row, newRow);
        TouchTable(t);
        return (Paragraph)newRow.Cells[0].Blocks.FirstBlock!;
    }

    public Paragraph? DeleteRow(Paragraph p)
    {
        var (t, row, _) = TableContext(p)!.Value;
        var group = row.RowGroup!;
        // The fallback row is chosen before removal, while the row still has neighbours. Emptying
        // the row group deletes the whole table.
        var fallback = row.NextRow() ?? row.PreviousRow();
        group.Rows.Remove(row);
        if (group.Rows.Count == 0)
            return DeleteTable(p, t);
        TouchTable(t);
        return fallback?.Cells.FirstOrDefault()?.Blocks.FirstBlock as Paragraph;
    }

    public Paragraph InsertColumn(Paragraph p, bool right)
    {
        var (t, row, cell) = TableContext(p)!.Value;
        // The target column is the cell's left grid column, or the column just past its span when
        // inserting to the right.
        int col = GridColumn(t, row, cell) + (right ? Math.Max(1, cell.ColumnSpan) : 0);
        Paragraph? caretPara = null;
        foreach (var r in t.RowGroups.SelectMany(g => g.Rows).ToList())
        {
            int x = 0;
            var cells = r.Cells.ToList();
            int i = 0;
            // Skips cells lying wholly before the target column. A cell that straddles it (x <
            // col) is widened rather than given a new neighbour.
            while (i < cells.Count && x + Math.Max(1, cells[i].ColumnSpan) <= col)
            {
                x += Math.Max(1, cells[i].ColumnSpan);
                i++;
            }
            var nc = NewCell(cells.Count > 0 ? cells[Math.Min(i, cells.Count - 1)] : null);
            if (i < cells.Count && x < col)
                cells[i].ColumnSpan++; // inside a merged cell: widen it
            else if (i < cells.Count)
                r.Cells.InsertBefore(cells[i], nc);
            else
                r.Cells.Add(nc);
            // The caret goes to the new cell in the current row, but only if that cell was
            // actually inserted.
            if (ReferenceEquals(r, row) && nc.Parent != null)
                caretPara = (Paragraph)nc.Blocks.FirstBlock!;
        }
        var columns = t.Columns;
        if (columns.Count > 0)
        {
            // The new column takes the average width; all fixed widths then shrink to the old total.
            double total = columns.Where(w => w.Width.IsAbsolute).Sum(w => w.Width.Value);
            double average = total / Math.Max(1, columns.Count);
            var column = new TableColumn { Width = new GridLength(Math.Max(20, average)) };
            if (col >= columns.Count)
                columns.Add(column);
            else
                columns.Insert(col, column);
            if (total > 0)
            {
                double grown = columns.Where(w => w.Width.IsAbsolute).Sum(w => w.Width.Value);
                foreach (var fixedColumn in columns.Where(w => w.Width.IsAbsolute).ToList())
                    fixedColumn.Width = new GridLength(fixedColumn.Width.Value * total / grown);
            }
        }
        TouchTable(t);
        return caretPara ?? p;
    }

    public Paragraph? DeleteColumn(Paragraph p)
    {
        var (t, row, cell) = TableContext(p)!.Value;
        int col = GridColumn(t, row, cell);
        // Grid columns are taken before any cell goes, so cells beside one spanning rows from
        // above keep their own columns.
        var rows = t.RowGroups.SelectMany(g => g.Rows).ToList();
        // The grid columns are computed for all cells while the table is still intact.
        var columnOf = rows.SelectMany(r => r.Cells).ToDictionary(c => c, c => GridColumn(t, c.Row, c));
        foreach (var r in rows)
        {
            foreach (var c in r.Cells.ToList())
            {
                int span = Math.Max(1, c.ColumnSpan);
                int x = columnOf[c];
                // In each row, only the first cell covering the column is affected: a spanning
                // cell narrows by one, and a single cell is removed.
                if (col >= x && col < x + span)
                {
                    if (span > 1) c.ColumnSpan--;
                    else r.Cells.Remove(c);
                    break;
                }
            }
        }
        // Example: four columns of 75 total 300. After one goes, the remaining 225 are scaled by
        // 300/225 back to 100 each.
        if (col < t.Columns.Count)
        {
            // The remaining fixed widths grow back to the old total.
            double total = t.Columns.Where(w => w.Width.IsAbsolute).Sum(w => w.Width.Value);
            t.Columns.RemoveAt(col);
            double shrunk = t.Columns.Where(w => w.Width.IsAbsolute).Sum(w => w.Width.Value);
            if (shrunk > 0)
                foreach (var fixedColumn in t.Columns.Where(w => w.Width.IsAbsolute).ToList())
                    fixedColumn.Width = new GridLength(fixedColumn.Width.Value * total / shrunk);
        }
        // Rows left with no cells are removed, and a table with no rows left is deleted.
        foreach (var r in t.RowGroups.SelectMany(g => g.Rows).Where(r => r.Cells.Count == 0).ToList())
            r.RowGroup!.Rows.Remove(r);
        if (!t.RowGroups.SelectMany(g => g.Rows).Any())
            return DeleteTable(p, t);
        TouchTable(t);
        return row.Cells.FirstOrDefault()?.Blocks.FirstBlock as Paragraph;
    }

    public bool MergeRight(Paragraph p)
    {
        var (t, row, cell) = TableContext(p)!.Value;
        var cells = row.Cells;
        int i = cells.IndexOf(cell);
        // Cells are counted by their position in the row, not by grid column, and the last cell
        // cannot merge rightward.
        if (i < 0 || i + 1 >= cells.Count) return false;
        var next = cells[i + 1];
        // Blocks move from the next cell unless that cell's only block is an empty paragraph. The
        // count is re-read as blocks leave, so an empty paragraph that ends up alone is also left
        // behind.
        foreach (var b in next.Blocks.ToList())
            if (b is not Paragraph pb || ParaModel.Length(pb) != 0 || next.Blocks.Count != 1)
                cell.Blocks.Add(b);
        // The merged cell's span grows by the next cell's span, counting at least 1.
        cell.ColumnSpan += Math.Max(1, next.ColumnSpan);
        cells.Remove(next);
        TouchTable(t);
        return true;
    }

    /// <summary>Splits a merged cell back into single columns.</summary>
    public bool SplitCell(Paragraph p)
    {
        var (t, row, cell) = TableContext(p)!.Value;
        if (cell.ColumnSpan <= 1)
            return false;
        // The content stays in the first cell. span-1 new cells follow it, copying its padding,
        // border and background.
        int span = cell.ColumnSpan;
        cell.ColumnSpan = 1;
        var after = cell;
        for (int k = 0; k < span - 1; k++)
        {
            var nc = NewCell(cell);
            nc.Background = cell.Background;
            row.Cells.InsertAfter(after, nc);
            after = nc;
        }
        TouchTable(t);
        return true;
    }

    /// <summary>Deletes the table around p, or the given one when p has already left it.</summary>
    public Paragraph? DeleteTable(Paragraph p, Table? table = null)
    {
        // Falls back from the given table to the paragraph's table, then to its top block when
        // that is a table.
        var t = table ?? TableContext(p)?.table ?? TopBlock(p) as Table;
        if (t == null) return null;
        var siblings = t.SiblingBlocks;
        // A paragraph directly after the table is preferred, then one before it. Otherwise a new
        // paragraph is appended to the container, and that paragraph is returned for the caret.
        var neighbour = t.NextBlock as Paragraph ?? t.PreviousBlock as Paragraph;
        // Without a neighbour the new paragraph goes in before the table is removed, so the
        // container is never left empty for RemoveBlock's cleanup to fill or remove.
        if (neighbour == null || neighbour.Parent == null)
        {
            neighbour = FlowFactory.CreateParagraph(Settings);
            siblings!.Add(neighbour);
        }
        RemoveBlock(t);
        Touch(neighbour);
        return neighbour;
    }

    public void TouchTable(Table t)
    {
        // Touches every paragraph in the table, including those in nested tables and lists.
        foreach (var p in DocumentIO.Walk([t]).OfType<Paragraph>())
            Touch(p);
    }

    public int InsertImage(TextPos pos, byte[] bytes, double maxWidth)
    {
        var inline = FlowFactory.CreateImage(bytes, FlowFactory.GuessContentType(bytes), 0, 0);
        // An image wider than maxWidth is scaled to keep its aspect ratio. Example: 1200×800 with
        // a maximum of 600 becomes 600×400.
        if (inline.Child is System.Windows.Controls.Image img && img.Width > maxWidth)
        {
            img.Height = img.Height * maxWidth / img.Width;
            img.Width = maxWidth;
        }
        // The image is inserted as a single inline, and the offset after it is returned.
        return InsertInlines(pos.Para, pos.Offset, [inline]);
    }

    public void SetLink(Paragraph p, int start, int end, Uri uri)
    {
        Touch(p);
        // A link may not overlap another link; remove existing links touching the range.
        foreach (var existing in p.Inlines.OfType<Hyperlink>().ToList())
        {
            // Links lying wholly at or before start, or at or after end, are kept. Every other
            // link, including one with no leaves, is unwrapped into its content.
            var leaves = ParaModel.Leaves(p).Where(l => ReferenceEquals(ParaModel.LinkOf(l.Inline), existing)).ToList();
            if (leaves.Count > 0 && (leaves[^1].End <= start || leaves[0].Start >= end))
                continue;
            RemoveLink(existing);
        }
        var link = new Hyperlink
        {
            NavigateUri = uri,
            Foreground = FlowFactory.Brush(0x0563C1u),
            TextDecorations = System.Windows.TextDecorations.Underline,
        };
        // An empty range inserts a new link whose text is the URI, at start and outside any other
        // link.
        if (end <= start)
        {
            var (owner, idx) = Boundary(p, start, true);
            link.Inlines.Add(new Run(uri.ToString()));
            owner.Insert(idx, link);
        }
        else
        {
            // The end split is made first, and the inline just after it is remembered by
            // reference. The start split then only inserts before that inline, so the recorded
            // reference still marks where the linked range stops.
            int next = Boundary(p, end, true).index;
            Inline? afterLink = next < p.Inlines.Count ? p.Inlines[next] : null;
            // The (possibly just split) start boundary is independent of the new span, so it
            // can be computed after both splits without changing either.
            int first = Boundary(p, start, true).index;
            int limit = afterLink == null ? p.Inlines.Count : p.Inlines.IndexOf(afterLink);
            // Everything between the two boundaries in the paragraph's own collection moves into
            // the new link, which takes their place.
            var moved = p.Inlines.Skip(first).Take(Math.Max(0, limit - first)).ToList();
            p.Inlines.Insert(first, link);
            foreach (var inline in moved)
                link.Inlines.Add(inline);
        }
    }

    /// <summary>Replaces a hyperlink with its display content.</summary>
    public void RemoveLink(Hyperlink h)
    {
        // A detached hyperlink is ignored. Its children are re-inserted where the link was, in the
        // same order.
        var owner = h.SiblingInlines;
        if (owner == null) return;
        int idx = owner.IndexOf(h);
        var children = h.Inlines.ToList();
        owner.Remove(h);
        for (int i = 0; i < children.Count; i++)
            owner.Insert(idx + i, children[i]);
        // Climbs from the first inline's parent to the enclosing paragraph and touches it; the
        // runs are not merged here.
        var container = owner.Count > 0 ? owner[0].Parent : null;
        while (container != null)
        {
            if (container is Paragraph para) { Touch(para); break; }
            container = (container as TextElement)?.Parent;
        }
    }

    public Paragraph InsertPageBreak(TextPos pos)
    {
        var p = pos.Para;
        var top = TopBlock(p);
        var siblings = top.SiblingBlocks!;
        // For a top-level paragraph with text, a break at offset 0 goes before it, and the same
        // paragraph is returned.
        if (ReferenceEquals(top, p))
        {
            int len = ParaModel.Length(p);
            if (pos.Offset == 0 && len > 0)
            {
                siblings.InsertBefore(p, FlowFactory.CreatePageBreak());
                return p;
            }
            // At the end of the text, the paragraph is split so that a new empty paragraph
            // follows. In the middle, or in an empty paragraph, it is split at the offset. The
            // break goes before the tail, and the tail is returned for the caret.
            var tail = pos.Offset >= len && len > 0
                ? Split(p, len) : (pos.Offset < len || len == 0 ? Split(p, pos.Offset) : p);
            siblings.InsertBefore(tail, FlowFactory.CreatePageBreak());
            return tail;
        }
        // For a paragraph inside a list or table, the break goes after the whole top-level block.
        // The paragraph after the break is reused or created, and returned for the caret.
        var br = FlowFactory.CreatePageBreak();
        siblings.InsertAfter(top, br);
        var after = br.NextBlock as Paragraph;
        if (after == null)
        {
            after = FlowFactory.CreateParagraph(Settings);
            siblings.InsertAfter(br, after);
        }
        Touch(after);
        return after;
    }

    /// <summary>
    /// These nine properties are what CopyFormat, PushDown, SameFormat, ClearChar and the style
    /// clearing in Split treat as character formatting. A property added here joins all of them.
    /// </summary>
    public static readonly DependencyProperty[] CharProps =
    [
        TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.ForegroundProperty,
        TextElement.FontWeightProperty, TextElement.FontStyleProperty, TextElement.BackgroundProperty,
        Inline.TextDecorationsProperty, Inline.BaselineAlignmentProperty, System.Windows.Documents.Typography.CapitalsProperty,
    ];
}

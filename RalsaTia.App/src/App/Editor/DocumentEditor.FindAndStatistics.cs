/*
 * Searches paragraph text in layout order, replaces matches, computes document statistics and
 * lists the heading paragraphs. Each paragraph's text is searched separately, so a match never
 * spans paragraphs. FindNext, ReplaceCurrent and ReplaceAll all build on FindAll and move the
 * selection through SetSelection or Edit.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using SkiaSharp;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor
{
    public List<(TextPos From, TextPos To)> FindAll(string query, bool matchCase, bool wholeWord)
    {
        EnsureLayout();
        var results = new List<(TextPos, TextPos)>();
        // An empty query finds nothing.
        if (query.Length == 0) return results;
        foreach (var para in _layout.Order)
        {
            string t = ParaModel.Text(para);
            int start = 0;
            while ((start = IndexOf(t, query, start, matchCase, wholeWord)) >= 0)
            {
                results.Add((new TextPos(para, start), new TextPos(para, start + query.Length)));
                // The search continues after the whole match, so hits do not overlap: "aa" in
                // "aaa" is found only at offset 0.
                start += Math.Max(1, query.Length);
            }
        }
        return results;
    }

    public static int IndexOf(string text, string query, int start, bool matchCase, bool wholeWord)
    {
        var comp = matchCase ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;
        // text.IndexOf jumps i to the next hit. When the whole-word test fails, the loop's i++
        // resumes one character later.
        for (int i = start; i <= text.Length - query.Length; i++)
        {
            i = text.IndexOf(query, i, comp);
            if (i < 0) return -1;
            if (!wholeWord) return i;
            // Only letters and digits count as word characters here, unlike WordBounds, which also
            // counts '_'. "cat" matches in "cat." but not in "cats".
            bool left = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
            bool right = i + query.Length >= text.Length || !char.IsLetterOrDigit(text[i + query.Length]);
            if (left && right) return i;
        }
        return -1;
    }

    public bool FindNext(string query, bool matchCase, bool wholeWord, bool backwards = false)
    {
        var all = FindAll(query, matchCase, wholeWord);
        if (all.Count == 0) return false;
        var (s, e) = SelectionRange;
        (TextPos From, TextPos To) next;
        // Forward search takes the first hit at or after the selection end (or the caret),
        // skipping a hit that starts at the selection start. It wraps to the first hit.
        if (!backwards)
        {
            next = all.FirstOrDefault(r => Compare(r.From, HasSelection ? e : _caret) >= 0 && r.From != s, all[0]);
        }
        else
        {
            // Backward search takes the last hit starting before the selection start, and wraps to
            // the last hit.
            next = all.LastOrDefault(r => Compare(r.From, s) < 0, all[^1]);
        }
        SetSelection(next.From, next.To);
        return true;
    }

    public bool ReplaceCurrent(string query, string replacement, bool matchCase, bool wholeWord)
    {
        // Replacing happens only when the selected text equals the query under the same case rule.
        // The search then always moves to the next hit.
        if (HasSelection && string.Equals(SelectedText(), query,
            matchCase ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
        {
            Edit(ops =>
            {
                var start = DeleteSelection(ops);
                int end = ops.InsertText(start.Para, start.Offset, replacement, null);
                return (new TextPos(start.Para, end), null);
            });
        }
        return FindNext(query, matchCase, wholeWord);
    }

    public int ReplaceAll(string query, string replacement, bool matchCase, bool wholeWord)
    {
        var all = FindAll(query, matchCase, wholeWord);
        if (all.Count == 0) return 0;
        var caret = _caret;
        Edit(ops =>
        {
            // Replacing from last to first keeps earlier offsets in the same paragraph valid.
            foreach (var (from, to) in all.AsEnumerable().Reverse())
            {
                ops.DeleteInParagraph(from.Para, from.Offset, to.Offset);
                ops.InsertText(from.Para, from.Offset, replacement, null);
            }
            // The caret stays in its paragraph, clamped to the new length.
            return (new TextPos(caret.Para, Math.Min(caret.Offset, ParaModel.Length(caret.Para))), null);
        });
        return all.Count;
    }

    public (int Words, int Chars, int CharsNoSpace, int Paragraphs, int Pages) Statistics()
    {
        EnsureLayout();
        int words = 0, chars = 0, nospace = 0, paras = 0;
        foreach (var p in _layout.Order)
        {
            // Object-replacement characters (U+FFFC) are ignored. Only paragraphs with non-blank
            // text count as paragraphs.
            string t = ParaModel.Text(p).Replace("\uFFFC", "");
            if (t.Trim().Length > 0) paras++;
            // Character counts exclude '\n', and words are whitespace-separated runs.
            chars += t.Replace("\n", "").Length;
            nospace += t.Count(c => !char.IsWhiteSpace(c));
            words += t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        }
        return (words, chars, nospace, paras, _layout.Pages.Count);
    }

    /// <summary>Headings in order for the navigation pane: (paragraph, level, text).</summary>
    public List<(Paragraph Paragraph, int Level, string Text)> Headings()
    {
        EnsureLayout();
        var res = new List<(Paragraph, int, string)>();
        foreach (var p in _layout.Order)
        {
            string? tag = p.Tag as string;
            // Tag must name a style that FlowFactory knows and must be one of the five names
            // below. Title is level 0, and paragraphs with empty text are skipped.
            if (tag == null || FlowFactory.FindStyle(tag) == null) continue;
            int level = tag switch { "Title" => 0, "Heading1" => 1, "Heading2" => 2, "Heading3" => 3, "Heading4" => 4, _ => -1 };
            if (level < 0) continue;
            string text = ParaModel.Text(p).Replace("\n", " ").Trim();
            if (text.Length > 0) res.Add((p, level, text));
        }
        return res;
    }
}

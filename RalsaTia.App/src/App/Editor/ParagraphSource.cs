/*
 * Supplies text runs for one paragraph of a flow document to the text formatter. The constructor
 * keeps only the non-empty leaves and computes their run properties once, in the same order.
 * GetTextRun maps a source index to a leaf through Find, which tries the last hit before a binary
 * search over the leaf ranges. It then returns characters, a line end, an image placeholder or the
 * paragraph end. LeafAt reuses the same lookup to anchor image overlays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using Avalonia.Media.TextFormatting;

namespace RalsaTia.App.Editor;

/// <summary>
/// ITextSource fuer die Text-Darstellung des Editors: liefert Laeufe aus den nicht leeren
/// Blaettern eines Paragraph des FlowDocuments.
/// </summary>
public sealed class ParagraphSource : ITextSource
{
    private readonly List<Leaf> _leaves;
    private readonly TextRunProperties[] _props;
    private readonly double _maxImageWidth;
    /// <summary>
    /// Index of the last leaf found; the formatter usually asks for increasing indices, so this
    /// often hits without a search.
    /// </summary>
    private int _last;

    public ParagraphSource(Paragraph p, double maxImageWidth)
    {
        Paragraph = p;
        _maxImageWidth = maxImageWidth;
        // Dropping empty leaves means every kept leaf covers at least one index, which the range
        // search needs.
        _leaves = ParaModel.Leaves(p).Where(l => l.Length > 0).ToList();
        _props = new TextRunProperties[_leaves.Count];
        for (int i = 0; i < _leaves.Count; i++)
            _props[i] = Paint.Props(ParaModel.Format(_leaves[i].Inline));
        // Zero for a paragraph with no leaves, so GetTextRun ends the paragraph immediately.
        Length = _leaves.Count == 0 ? 0 : _leaves[^1].End;
        DefaultProps = Paint.Props(ParaModel.Format(p));
    }

    public Paragraph Paragraph { get; }
    public int Length { get; }
    public TextRunProperties DefaultProps { get; }
    public IReadOnlyList<Leaf> Leaves => _leaves;

    private int Find(int index)
    {
        if (_last < _leaves.Count && _leaves[_last].Start <= index && index < _leaves[_last].End)
            return _last;
        int lo = 0, hi = _leaves.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // Example with leaves [0,5), [5,6), [6,10) and index 7: mid 1 ends at 6, so lo becomes
            // 2; mid 2 contains 7 and is returned and cached.
            if (_leaves[mid].End <= index) lo = mid + 1;
            else if (_leaves[mid].Start > index) hi = mid - 1;
            else return _last = mid;
        }
        // Returned for an index that no leaf covers.
        return -1;
    }

    public TextRun GetTextRun(int textSourceIndex)
    {
        if (textSourceIndex >= Length) return new TextEndOfParagraph(1);
        int i = Find(textSourceIndex);
        if (i < 0) return new TextEndOfParagraph(1);
        var leaf = _leaves[i];
        switch (leaf.Inline)
        {
            case Run r:
                // The run starts mid-leaf when the formatter resumes inside it, so the text is
                // sliced from this offset to the run's end.
                int offset = textSourceIndex - leaf.Start;
                return new TextCharacters(r.Text.AsMemory(offset), _props[i]);
            case LineBreak:
                return new TextEndOfLine(1);  // harter Zeilenumbruch
            case InlineUIContainer image:
                // An image takes one index; its size is limited to the width given at
                // construction.
                return new ImageTextRun(image, _maxImageWidth, _props[i]);
            default:
                return new TextEndOfParagraph(1);
        }
    }

    /// <summary>Blatt an einem Textindex (zum Ankern der Bild-Overlays); null ausserhalb der Blaetter.</summary>
    public Leaf? LeafAt(int index)
    {
        int i = Find(index);
        return i < 0 ? null : _leaves[i];
    }
}

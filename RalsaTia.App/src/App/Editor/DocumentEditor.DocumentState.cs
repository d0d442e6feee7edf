/*
 * Holds the edited document and its settings, defines the snapshot record the undo history stores,
 * and reports the character format that applies at the caret or selection start.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using System.Collections.Generic;
using Avalonia.Media;
using System.Windows;
using System.Windows.Documents;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor
{
    // --------------------------------------------------------- Dokument

    private FlowDocument _doc;
    private DocumentSettings _settings;
    /// <summary>
    /// Caret and anchor are stored as paragraph indices plus offsets, because the snapshot's
    /// document is a clone whose paragraphs are different objects.
    /// </summary>
    private sealed record Snapshot(FlowDocument Doc, DocumentSettings Settings, int CaretPara, int CaretOffset, int AnchorPara, int AnchorOffset);

    public RunFormat CurrentFormat()
    {
        EnsureLayout();
        // A pending format has no place in the document yet. A probe run is briefly added to the
        // caret paragraph so ParaModel.Format can resolve its values in context, and it is removed
        // before returning.
        if (_pending != null)
        {
            var probe = new Run("");
            _caret.Para.Inlines.Add(probe);
            EditOps.CopyFormat(_pending, probe);
            var format = ParaModel.Format(probe);
            _caret.Para.Inlines.Remove(probe);
            return format;
        }
        var start = SelectionRange.Start;
        return EditOps.FormatAt(start.Para, start.Offset, HasSelection);
    }
}

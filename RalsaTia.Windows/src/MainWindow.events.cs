/*
 * Connects the editor's events, the window's keyboard shortcuts, the clipboard, drag and drop,
 * find/replace and spelling to the editing code. InitEditorEvents attaches the handlers. The
 * TextChanged and SelectionChanged handlers ignore events while _loading is set, so loading a
 * document neither marks it dirty nor refreshes the ribbon. Typing restarts _refreshTimer, which
 * delays the headings and status refresh until typing pauses. Find and replace work on a TextMap,
 * which flattens the document into one string and maps string offsets back to TextPointers.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;
using RalsaTia.Dialogs;

namespace RalsaTia;

// ═══ editor events, keyboard shortcuts, clipboard, find ════════════════════
public partial class MainWindow
{
    private void InitEditorEvents()
    {
        Editor.TextChanged += (_, _) =>
        {
            if (_loading)
            {
                return;
            }
            MarkDirty();
            // Stop followed by Start restarts the countdown, so a burst of keystrokes causes one
            // refresh once the timer interval passes without further changes.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        };
        Editor.SelectionChanged += (_, _) =>
        {
            if (_loading)
            {
                return;
            }
            UpdateSelectionUi();
            // The page indicator updates on every caret move, not only after edits.
            var pages = EstimatePages(out var current);
            PageText.Text = $"SEITE {current} VON {pages}";
        };
        Editor.PreviewMouseLeftButtonDown += OnEditorMouseDown;
        // Deferred to Input priority so it runs after the current mouse-up handling has finished,
        // when the dragged selection is in place.
        Editor.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (_painter is not null)
            {
                Dispatcher.BeginInvoke(ApplyFormatPainter, DispatcherPriority.Input);
            }
        };
        // An empty menu is assigned up front, and OnEditorContextMenuOpening refills it each time.
        // That handler is registered with handledEventsToo, so it runs even when the event was
        // already marked handled.
        Editor.ContextMenu = new ContextMenu();
        Editor.AddHandler(ContextMenuOpeningEvent, new ContextMenuEventHandler(OnEditorContextMenuOpening), true);
        CommandManager.AddPreviewExecutedHandler(Editor, OnEditorPreviewExecuted);

        // Key, drag-over and drop handlers sit on the window, so shortcuts work wherever focus is.
        // The editor gets a second drag-over handler for handled events, so the copy effect is
        // still set when the editor has already handled the event.
        PreviewKeyDown += OnWindowPreviewKeyDown;
        PreviewDragOver += OnPreviewDragOver;
        PreviewDrop += OnPreviewDrop;
        Editor.AddHandler(DragOverEvent, new DragEventHandler(OnPreviewDragOver), true);
    }
    private void OnEditorPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // Pasting an image from the clipboard is handled before the
        // rich text control handles the command itself.
        if (e.Command == ApplicationCommands.Paste && PasteImageFromClipboard())
        {
            e.Handled = true;
        }
    }

    private void OnEditorMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Exactly Ctrl, with no Shift or Alt, plus a click on a link opens it instead of placing
        // the caret.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            var pointer = Editor.GetPositionFromPoint(e.GetPosition(Editor), snapToText: true);
            if (pointer is not null && CurrentHyperlink(pointer) is { } link)
            {
                e.Handled = true;
                OpenLink(link.NavigateUri);
                return;
            }
        }
        // A click on an embedded image or page break selects the whole element.
        if (e.OriginalSource is DependencyObject source)
        {
            // Walks up from the clicked element through the visual tree, or the logical tree where
            // there is no visual parent, until it reaches the editor. If an element's logical
            // parent is an inline or block UI container, that whole container is selected.
            // Reaching a FrameworkContentElement first means ordinary text was clicked, and normal
            // caret handling continues.
            for (DependencyObject? d = source; d is not null && d != Editor; d = System.Windows.Media.VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
            {
                var parent = LogicalTreeHelper.GetParent(d);
                if (parent is InlineUIContainer container)
                {
                    e.Handled = true;
                    Editor.Focus();
                    Editor.Selection.Select(container.ElementStart, container.ElementEnd);
                    Status("Bild markiert – Entf zum Löschen, LAYOUT › Bildgröße zum Ändern");
                    break;
                }
                else if (parent is BlockUIContainer block)
                {
                    e.Handled = true;
                    Editor.Focus();
                    Editor.Selection.Select(block.ElementStart, block.ElementEnd);
                    Status(FlowFactory.IsPageBreak(block) ? "Seitenumbruch markiert – Entf zum Löschen" : "Element markiert");
                    break;
                }
                else if (d is FrameworkContentElement)
                {
                    break;
                }
            }
        }
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        // Alt combinations arrive as Key.System, with the actual key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Exact comparisons keep combinations apart: the Ctrl case matches only with Shift up, the
        // Ctrl+Shift case only with both keys down.
        var ctrl = modifiers == ModifierKeys.Control;
        var ctrlShift = modifiers == (ModifierKeys.Control | ModifierKeys.Shift);
        var editorFocused = Editor.IsKeyboardFocusWithin;

        // Marks the key handled before running the action, so neither the window nor the editor
        // processes it further.
        void Run(Action action)
        {
            e.Handled = true;
            action();
        }

        // The first switch holds window-wide shortcuts and returns on a match. Everything after it
        // needs keyboard focus inside the editor.
        switch (key)
        {
            case Key.N when ctrl: Run(() => OnNew(this, e)); return;
            case Key.O when ctrl: Run(() => OnOpen(this, e)); return;
            case Key.S when ctrl: Run(() => Save()); return;
            case Key.S when ctrlShift: Run(() => SaveAs()); return;
            case Key.F12 when modifiers == ModifierKeys.None: Run(() => SaveAs()); return;
            case Key.P when ctrl: Run(Print); return;
            case Key.F when ctrl: Run(() => ShowFind(false)); return;
            case Key.H when ctrl: Run(() => ShowFind(true)); return;
            case Key.K when ctrl: Run(InsertOrEditLink); return;
            case Key.F7 when modifiers == ModifierKeys.None: Run(NextSpellingError); return;
            case Key.F11 when modifiers == ModifierKeys.None: Run(ToggleFullscreen); return;
            case Key.Escape when _fullscreen: Run(ToggleFullscreen); return;
            // Both the top-row 0 and the keypad 0 reset the zoom to 100 %.
            case Key.D0 or Key.NumPad0 when ctrl: Run(() => SetZoom(1)); return;
        }

        // shortcuts that only apply while the editor has focus
        if (!editorFocused)
        {
            return;
        }
        switch (key)
        {
            case Key.Enter when ctrl:
                Run(InsertPageBreak);
                return;
            // Plain Enter with an empty selection is consumed only when NewParagraphAfterHeading
            // did the work. Otherwise the editor inserts its normal paragraph break.
            case Key.Enter when modifiers == ModifierKeys.None && Editor.Selection.IsEmpty:
                if (NewParagraphAfterHeading())
                {
                    e.Handled = true;
                }
                return;
            case Key.OemQuestion when ctrl:
                Run(() => ToggleBaseline(BaselineAlignment.Subscript));
                return;
            case Key.Add or Key.OemPlus when ctrl:
                Run(() => ToggleBaseline(BaselineAlignment.Superscript));
                return;
            case Key.Space when ctrl:
                Run(ClearFormatting);
                return;
            // Tab and Shift+Tab are taken over only inside a table; elsewhere they reach the
            // editor unchanged.
            case Key.Tab when modifiers is ModifierKeys.None or ModifierKeys.Shift:
                if (HandleTableTab(backwards: modifiers == ModifierKeys.Shift))
                {
                    e.Handled = true;
                }
                return;
            // Escape while the format painter is armed cancels it and clears the status line.
            case Key.Escape when _painter is not null:
                Run(() =>
                {
                    _painter = null;
                    FormatPainterButton.IsChecked = false;
                    Status("");
                });
                return;
        }
    }

    /// <summary>Enter at the end of a styled paragraph starts a new plain paragraph
    /// instead of continuing the style (quotes and code keep their style).</summary>
    private bool NewParagraphAfterHeading()
    {
        // Applies only to paragraphs with a string Tag other than Quote or Code, and only when the
        // caret is at the end of the text. Untagged paragraphs keep the editor's default Enter.
        var paragraph = Editor.CaretPosition.Paragraph;
        if (paragraph?.Tag is not string tag || tag is "Quote" or "Code")
        {
            return false;
        }
        var after = new TextRange(Editor.CaretPosition, paragraph.ContentEnd).Text;
        if (after.Length > 0)
        {
            return false;
        }
        Editor.BeginChange();
        try
        {
            // The new paragraph from FlowFactory.CreateParagraph goes after the styled one, so the
            // next line does not carry the style over.
            var fresh = FlowFactory.CreateParagraph(_settings);
            paragraph.SiblingBlocks.InsertAfter(paragraph, fresh);
            Editor.CaretPosition = fresh.ContentStart;
        }
        finally
        {
            Editor.EndChange();
        }
        return true;
    }

    // ─── context menu ─────────────────────────────────────────────────────

    private void OnEditorContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The items are rebuilt on every opening, so they match the spelling error, link, image
        // and table at the caret.
        var menu = Editor.ContextMenu ?? new ContextMenu();
        menu.Items.Clear();
        // Spelling suggestions appear only when spell checking is on and there is an error at the
        // caret. Up to six are listed, followed by an ignore-all entry.
        var error = _app.SpellCheck ? Editor.GetSpellingError(Editor.CaretPosition) : null;

        if (error is not null)
        {
            var suggestions = error.Suggestions.Take(6).ToList();
            foreach (var suggestion in suggestions)
            {
                AddMenu(suggestion, () =>
                {
                    error.Correct(suggestion);
                    MarkDirty();
                }, bold: true);
            }
            if (suggestions.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "(keine Vorschläge)", IsEnabled = false });
            }
            AddMenu("Alle ignorieren", () => error.IgnoreAll());
            menu.Items.Add(new Separator());
        }

        AddMenu("Ausschneiden", () => ApplicationCommands.Cut.Execute(null, Editor), "Strg+X");
        AddMenu("Kopieren", () => ApplicationCommands.Copy.Execute(null, Editor), "Strg+C");
        // Goes through OnPaste, so pasted images are handled the same way as with Ctrl+V.
        AddMenu("Einfügen", () => OnPaste(this, new RoutedEventArgs()), "Strg+V");
        AddMenu("Als Text einfügen", PastePlainText);

        var link = CurrentHyperlink();
        if (link is not null)
        {
            menu.Items.Add(new Separator());
            AddMenu("Link öffnen", () => OpenLink(link.NavigateUri));
            AddMenu("Link bearbeiten …", InsertOrEditLink, "Strg+K");
            AddMenu("Link entfernen", () =>
            {
                Editor.BeginChange();
                RemoveLink(link);
                Editor.EndChange();
                MarkDirty();
            });
        }
        // The image size entries carry the Tags that OnImageSize reads: scale factors, "fit" and
        // "custom".
        var image = SelectedImage();
        if (image is not null)
        {
            menu.Items.Add(new Separator());
            var sizeMenu = new MenuItem { Header = "Bildgröße" };
            foreach (var (label, value) in new[] { ("25 %", "0.25"), ("50 %", "0.5"), ("75 %", "0.75"), ("Originalgröße", "1"),
                ("Seitenbreite", "fit"), ("Breite festlegen …", "custom") })
            {
                var item = new MenuItem { Header = label, Tag = value };
                item.Click += OnImageSize;
                sizeMenu.Items.Add(item);
            }
            menu.Items.Add(sizeMenu);
        }
        // The table submenu's Tags are the action names OnTableEdit switches on.
        if (CurrentCell() is not null)
        {
            menu.Items.Add(new Separator());
            var tableMenu = new MenuItem { Header = "Tabelle" };
            foreach (var (label, tag) in new[] { ("Zeile oberhalb einfügen", "rowAbove"), ("Zeile unterhalb einfügen", "rowBelow"),
                ("Spalte links einfügen", "colLeft"), ("Spalte rechts einfügen", "colRight"), ("Zeile löschen", "deleteRow"),
                ("Spalte löschen", "deleteCol"), ("Rahmen an/aus", "borders"), ("Tabelle löschen", "deleteTable") })
            {
                var item = new MenuItem { Header = label, Tag = tag };
                item.Click += OnTableEdit;
                tableMenu.Items.Add(item);
            }
            menu.Items.Add(tableMenu);
        }
        menu.Items.Add(new Separator());
        var styleMenu = new MenuItem { Header = "Formatvorlage" };
        foreach (var style in FlowFactory.Styles)
        {
            var item = new MenuItem { Header = style.Name };
            item.Click += (_, _) => ApplyParagraphStyle(style);
            styleMenu.Items.Add(item);
        }
        menu.Items.Add(styleMenu);
        var linkItem = AddMenu("Link einfügen …", InsertOrEditLink, "Strg+K");
        // The insert-link entry is hidden while the caret is in a link, where the edit entry takes
        // its place.
        linkItem.Visibility = CurrentHyperlink() is null ? Visibility.Visible : Visibility.Collapsed;
        AddMenu("Formatierung löschen", ClearFormatting, "Strg+Leertaste");

        if (Editor.ContextMenu != menu)
        {
            Editor.ContextMenu = menu;
        }

        // Local helper that adds an item to the menu being built and returns it. The gesture text
        // is only displayed and binds no key.
        MenuItem AddMenu(string header, Action action, string? gesture = null, bool bold = false)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
            if (bold)
            {
                item.FontWeight = FontWeights.SemiBold;
            }
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
    }

    // ─── clipboard ────────────────────────────────────────────────────────

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        // PasteImageFromClipboard handles clipboard images; anything else falls through to the
        // editor's standard Paste command.
        if (!PasteImageFromClipboard())
        {
            ApplicationCommands.Paste.Execute(null, Editor);
        }
        Editor.Focus();
    }

    /// <summary>
    /// Inserts clipboard text through InsertText, so its formatting is dropped. Clipboard
    /// exceptions are swallowed.
    /// </summary>
    private void PastePlainText()
    {
        try
        {
            if (Clipboard.ContainsText())
            {
                InsertText(Clipboard.GetText());
            }
        }
        catch
        {
            // clipboard busy
        }
    }

    private void OnCut(object sender, RoutedEventArgs e) { ApplicationCommands.Cut.Execute(null, Editor); Editor.Focus(); }
    private void OnCopy(object sender, RoutedEventArgs e) { ApplicationCommands.Copy.Execute(null, Editor); Editor.Focus(); }
    private void OnSelectAll(object sender, RoutedEventArgs e) { Editor.SelectAll(); Editor.Focus(); }
    private void OnUndo(object sender, RoutedEventArgs e) { Editor.Undo(); Editor.Focus(); }
    private void OnRedo(object sender, RoutedEventArgs e) { Editor.Redo(); Editor.Focus(); }

    // ─── drag & drop ──────────────────────────────────────────────────────

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted and shown as a copy; other data keeps its default drag
        // handling.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnPreviewDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }
        e.Handled = true;
        // Files with known image extensions, compared in lower case, are all inserted at the drop
        // point. When none of the files is an image, the first one is opened as a document after
        // ConfirmDiscard.
        var images = files.Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        if (images.Count > 0)
        {
            var pos = Editor.GetPositionFromPoint(e.GetPosition(Editor), true);
            foreach (var image in images)
            {
                InsertImageFile(image, pos);
            }
            return;
        }
        if (ConfirmDiscard())
        {
            // OpenFile's confirmed parameter defaults to true, so the user is not asked about
            // discarding a second time.
            OpenFile(files[0]);
        }
    }

    // ─── find & replace ───────────────────────────────────────────────────

    private void OnFind(object sender, RoutedEventArgs e) => ShowFind(false);
    private void OnReplace(object sender, RoutedEventArgs e) => ShowFind(true);

    private void ShowFind(bool replace)
    {
        // At most one find window exists at a time. Its Closed handler clears the field, so the
        // next call creates a new one, placed near the upper right of the main window.
        if (_findWindow is null)
        {
            _findWindow = new FindReplaceWindow(FindNext, ReplaceOne, ReplaceAll) { Owner = this, WindowStartupLocation = WindowStartupLocation.Manual };
            _findWindow.Closed += (_, _) => _findWindow = null;
            _findWindow.Left = Left + ActualWidth - 480;
            _findWindow.Top = Top + 170;
            _findWindow.Show();
        }
        // Each call prepares the window for find or replace, with the current selection as the
        // search text.
        _findWindow.Prepare(replace, Editor.Selection.Text);
        _findWindow.Activate();
    }

    /// <summary>Plain text of the document together with the start of every text run in it.</summary>
    private sealed class TextMap
    {
        /// <summary>
        /// Text holds the flattened document: runs verbatim, a '\n' at the end of each paragraph
        /// and at each LineBreak, and U+FFFC for each embedded element. Segments records, for each
        /// text run in order, its offset in Text, a pointer to its start and its length.
        /// </summary>
        public readonly StringBuilder Text = new();
        public readonly List<(int Offset, TextPointer Pointer, int Length)> Segments = new();

        /// <summary>
        /// Binary search over Segments, which are sorted by Offset. An index may equal a run's end,
        /// so a match ending at a run's last character maps to a pointer right after it. With runs
        /// at offset 0 (length 5) and offset 6 (length 3), index 5 maps to the end of the first run
        /// and index 6 to the start of the second. An index between two or more separators, such as
        /// inside an empty paragraph, matches no run and returns null.
        /// </summary>
        public TextPointer? PointerAt(int index)
        {
            var low = 0;
            var high = Segments.Count - 1;
            while (low <= high)
            {
                var middle = (low + high) / 2;
                var segment = Segments[middle];
                if (index < segment.Offset)
                {
                    high = middle - 1;
                }
                else if (index > segment.Offset + segment.Length)
                {
                    low = middle + 1;
                }
                else
                {
                    return segment.Pointer.GetPositionAtOffset(index - segment.Offset);
                }
            }
            return null;
        }

        /// <summary>
        /// Maps an editor pointer back to a Text offset by scanning the runs in order. A pointer
        /// inside a run, or at its end, gives that run's offset plus the distance into it. A
        /// pointer in the gap before a run snaps forward to that run's start, and a pointer after
        /// the last run gives Text.Length.
        /// </summary>
        public int OffsetOf(TextPointer pointer)
        {
            foreach (var segment in Segments)
            {
                if (segment.Pointer.CompareTo(pointer) > 0)
                {
                    return segment.Offset;
                }
                var end = segment.Pointer.GetPositionAtOffset(segment.Length);
                if (end is not null && end.CompareTo(pointer) >= 0)
                {
                    return segment.Offset + segment.Pointer.GetOffsetToPosition(pointer);
                }
            }
            return Text.Length;
        }
    }

    /// <summary>Builds the concatenated plain text of the document with the position of each text run.</summary>
    private TextMap BuildTextMap()
    {
        var map = new TextMap();
        // Visits every context position from the document start. A paragraph's end is detected at
        // the ElementEnd whose parent is the Paragraph itself, so runs ending inside it add
        // nothing.
        for (var p = Editor.Document.ContentStart; p is not null; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            var context = p.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text)
            {
                var run = p.GetTextInRun(LogicalDirection.Forward);
                map.Segments.Add((map.Text.Length, p, run.Length));
                map.Text.Append(run);
            }
            else if (context == TextPointerContext.ElementEnd && p.Parent is Paragraph)
            {
                map.Text.Append('\n');
            }
            else if (context == TextPointerContext.ElementStart && p.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
            {
                map.Text.Append('\n');
            }
            else if (context == TextPointerContext.EmbeddedElement)
            {
                map.Text.Append('\uFFFC');
            }
        }
        return map;
    }

    private static List<int> Matches(string text, string find, bool matchCase, bool wholeWord)
    {
        var result = new List<int>();
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;
        var index = 0;
        while (index < text.Length && (index = text.IndexOf(find, index, comparison)) >= 0)
        {
            if (!wholeWord || ((index == 0 || !char.IsLetterOrDigit(text[index - 1])) &&
                (index + find.Length >= text.Length || !char.IsLetterOrDigit(text[index + find.Length]))))
            {
                result.Add(index);
            }
            // Matches don't overlap: searching "aaa" for "aa" matches once, at 0. The Max call
            // keeps an empty search from looping forever, and the loop ends at the text's end.
            index += Math.Max(1, find.Length);
        }
        return result;
    }

    private bool FindNext(string find, bool matchCase, bool wholeWord, bool forward)
    {
        var map = BuildTextMap();
        var matches = Matches(map.Text.ToString(), find, matchCase, wholeWord);
        if (matches.Count == 0)
        {
            Status($"„{find}“ wurde nicht gefunden.");
            return false;
        }
        // A forward search starts at the selection end, so the current match is skipped. A
        // backward search looks for the last match that ends at or before the selection start.
        var from = forward ? map.OffsetOf(Editor.Selection.End) : map.OffsetOf(Editor.Selection.Start);
        var index = forward ? matches.FindIndex(m => m >= from) : matches.FindLastIndex(m => m + find.Length <= from && m < from);
        // When no match lies past the starting point, the search wraps to the first match
        // (forward) or the last (backward), and the status reports the wrap.
        var wrapped = index < 0;
        if (wrapped)
        {
            index = forward ? 0 : matches.Count - 1;
        }
        var start = map.PointerAt(matches[index]);
        var end = map.PointerAt(matches[index] + find.Length);
        // If a match's start or end cannot be mapped to a pointer, the search ends without
        // selecting anything.
        if (start is null || end is null)
        {
            return false;
        }
        Editor.Selection.Select(start, end);
        ScrollToPointer(start);
        // The status gives the match's position counting from 1, out of the total, in document
        // order.
        Status($"Treffer {index + 1} von {matches.Count}{(wrapped ? $" (am Dokument{(forward ? "anfang" : "ende")} fortgesetzt)" : "")}");
        return true;
    }

    private bool ReplaceOne(string find, string replacement, bool matchCase, bool wholeWord)
    {
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;
        // Replaces only when the current selection equals the search text under the same case
        // rule, so the first call just finds a match. It then moves on to the next match.
        if (string.Equals(Editor.Selection.Text, find, comparison))
        {
            Editor.Selection.Text = replacement;
            var after = Editor.Selection.End;
            Editor.Selection.Select(after, after);
            MarkDirty();
        }
        return FindNext(find, matchCase, wholeWord, forward: true);
    }

    private int ReplaceAll(string find, string replacement, bool matchCase, bool wholeWord)
    {
        var map = BuildTextMap();
        // All matches are mapped to pointers before anything changes; matches that cannot be
        // mapped are dropped.
        var ranges = Matches(map.Text.ToString(), find, matchCase, wholeWord)
            .Select(m => (Start: map.PointerAt(m), End: map.PointerAt(m + find.Length)))
            .Where(r => r.Start is not null && r.End is not null).ToList();
        if (ranges.Count == 0)
        {
            return 0;
        }
        Editor.BeginChange();
        try
        {
            // back to front so earlier offsets stay valid
            for (var i = ranges.Count - 1; i >= 0; i--)
            {
                new TextRange(ranges[i].Start!, ranges[i].End!).Text = replacement;
            }
        }
        finally
        {
            Editor.EndChange();
        }
        MarkDirty();
        Status($"{ranges.Count} Stelle(n) ersetzt");
        return ranges.Count;
    }

    // ─── spelling and language ────────────────────────────────────────────

    private void OnToggleSpell(object sender, RoutedEventArgs e)
    {
        // The toggle state is stored in the app settings, applied to the editor and saved at once.
        _app.SpellCheck = SpellToggle.IsChecked == true;
        SpellCheck.SetIsEnabled(Editor, _app.SpellCheck);
        _app.Save();
        UpdateStatus();
    }

    private void OnNextSpellingError(object sender, RoutedEventArgs e) => NextSpellingError();

    private void NextSpellingError()
    {
        if (!_app.SpellCheck)
        {
            SpellToggle.IsChecked = true;
            OnToggleSpell(this, new RoutedEventArgs());
        }
        var sel = Editor.Selection;
        // Searches from the end of the selection and wraps to the start of the document. Spell
        // checking is switched on first if it was off.
        var position = Editor.GetNextSpellingErrorPosition(sel.End, LogicalDirection.Forward)
            ?? Editor.GetNextSpellingErrorPosition(Editor.Document.ContentStart, LogicalDirection.Forward);
        if (position is null)
        {
            MessageDialog.Show(this, "Rechtschreibprüfung",
                "Keine Rechtschreibfehler gefunden.\n\nHinweis: Die Prüfung verwendet die in Windows installierten Sprachpakete.",
                icon: DialogIcon.Info);
            return;
        }
        var range = Editor.GetSpellingErrorRange(position);
        if (range is null)
        {
            return;
        }
        Editor.Selection.Select(range.Start, range.End);
        ScrollToPointer(range.Start);
        Editor.Focus();
        // Up to four suggestions are listed in the status line; corrections are made through the
        // context menu.
        var suggestions = Editor.GetSpellingError(range.Start)?.Suggestions.Take(4).ToList() ?? new List<string>();
        Status($"Möglicher Fehler: „{range.Text}“" + (suggestions.Count > 0 ? $" – Vorschläge: {string.Join(", ", suggestions)} (Rechtsklick zum Korrigieren)" : ""));
    }

    private void OnLanguage(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag })
        {
            return;
        }
        // The language tag is stored and set on the editor, on the document and on all of its
        // text, so runs with their own Language value switch too. An ArgumentException from the
        // range is ignored.
        _app.Language = tag;
        _app.Save();
        var language = System.Windows.Markup.XmlLanguage.GetLanguage(tag);
        Editor.Language = language;
        Editor.Document.Language = language;
        try
        {
            new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd)
                .ApplyPropertyValue(FrameworkElement.LanguageProperty, language);
        }
        catch (ArgumentException)
        {
        }
        // Re-check with the new language.
        SpellCheck.SetIsEnabled(Editor, false);
        SpellCheck.SetIsEnabled(Editor, _app.SpellCheck);
        UpdateStatus();
        Status($"Sprache: {LanguageName(tag)}");
    }

    private void OnWordCount(object sender, RoutedEventArgs e)
    {
        // Counts the selection when there is one, otherwise the whole document's plain text. The
        // character count leaves out line breaks, and paragraphs are counted as non-blank lines.
        // The page count is always the estimate for the whole document.
        var hasSelection = !Editor.Selection.IsEmpty;
        var text = hasSelection ? Editor.Selection.Text : DocumentIO.PlainText(Editor.Document);
        var words = CountWords(text);
        var characters = text.Count(c => c is not ('\n' or '\r'));
        var charactersNoSpaces = text.Count(c => !char.IsWhiteSpace(c));
        var paragraphs = text.Split('\n').Count(l => l.Trim().Length > 0);
        MessageDialog.Show(this, "Wörter zählen",
            $"{(hasSelection ? "Markierter Text" : "Gesamtes Dokument")}\n\n" +
            $"Seiten (ca.):\t\t{EstimatePages(out _):N0}\n" +
            $"Wörter:\t\t\t{words:N0}\n" +
            $"Zeichen (ohne Leerzeichen):\t{charactersNoSpaces:N0}\n" +
            $"Zeichen (mit Leerzeichen):\t{characters:N0}\n" +
            $"Absätze:\t\t\t{paragraphs:N0}",
            icon: DialogIcon.Info);
    }
}

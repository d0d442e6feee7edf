/*
 * Builds the chrome around the editor: the ribbon tab strip, the ribbon frame, the warning bar, a
 * body grid holding the navigation pane, the editor with its overlay and custom scroll bars, the
 * accessory formatting bar and the status bar. Each Build method fills a shared field or a new
 * container and returns a control for the caller to place. Editor changes come back through
 * OnDocumentChanged and OnSelectionChanged, which update the title and undo buttons at once and
 * use one-shot timers to delay format, page and word-count updates. SyncScrollBars copies the
 * editor's extent, viewport and offset onto the scroll bars, and dragging a bar writes the offset
 * back to the editor.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Neo.Ui;
using RalsaTia.App.Dialogs;
using RalsaTia.App.Editor;
using RalsaTia.App.Services;

namespace RalsaTia.App;

public sealed partial class MainView : UserControl
{
    private Control BuildTabStrip()
    {
        Border frame = new() { Padding = new Thickness(6, 2, 6, 0) };
        // Binding to the resource observable rather than reading the brush once keeps the
        // background in step when the "Bg1" resource changes, for example on a theme switch.
        frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("Bg1"));
        (string key, string title)[] tabs =
        {
            ("Datei", "DATEI"), ("Start", "START"), ("Einfügen", "EINFÜGEN"), ("Tabelle", "TABELLE"), ("Layout", "LAYOUT"), ("Ansicht", "ANSICHT")
        };
        foreach ((string key, string title) in tabs)
        {
            // All tabs share one GroupName, so checking one unchecks the rest; Tag holds the key
            // so a button can later be compared with _currentTab.
            RadioButton rb = new() { Content = title, GroupName = "RibbonTabs", Tag = key };
            rb.Classes.Add("tab");
            rb.Click += (_, _) =>
            {
                // "Datei" opens the backstage instead of a ribbon tab, so its own check is cleared
                // and the button whose Tag equals _currentTab is re-checked, leaving the strip on
                // the tab that is really shown.
                if (key == "Datei")
                {
                    rb.IsChecked = false;
                    foreach (RadioButton button in TabStrip.Children.OfType<RadioButton>())
                        button.IsChecked = (string)button.Tag == _currentTab;
                    ShowBackstage();
                }
                else SelectTab(key);
            };
            TabStrip.Children.Add(rb);
        }
        // The strip sits in a horizontal scroller so the tabs stay reachable when the window is
        // narrower than the tab row.
        frame.Child = UiKit.HScroll(TabStrip);
        return frame;
    }

    private Control BuildRibbonHost()
    {
        Border host = new() { Padding = new Thickness(6, 4), BorderThickness = new Thickness(0, 1) };
        host.Bind(Border.BackgroundProperty, host.GetResourceObservable("Bg1"));
        host.Bind(Border.BorderBrushProperty, host.GetResourceObservable("Line"));
        host.Child = RibbonHost;
        return host;
    }

    private Control BuildWarningBar()
    {
        _warningBar.Bind(Border.BackgroundProperty, _warningBar.GetResourceObservable("Bg2"));
        _warningBar.Bind(Border.BorderBrushProperty, _warningBar.GetResourceObservable("Warning"));
        DockPanel row = new();
        // The close button is added first and docked right, so the icon docks left and
        // _warningText, as the last child, fills the width between them.
        Button close = UiKit.Tool(MaterialIconKind.Close, "Hinweis schließen", () => _warningBar.IsVisible = false);
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        MaterialIcon icon = UiKit.Icon(MaterialIconKind.Alert, 18);
        icon.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, icon.GetResourceObservable("Warning"));
        icon.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(_warningText);
        _warningBar.Child = row;
        return _warningBar;
    }

    private Control BuildBody()
    {
        // Columns are navigation pane, editor and vertical bar; rows are content and horizontal
        // bar.
        Grid body = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), RowDefinitions = new RowDefinitions("*,Auto") };

        // navigation pane
        _navPane.Bind(Border.BackgroundProperty, _navPane.GetResourceObservable("Bg1"));
        _navPane.Bind(Border.BorderBrushProperty, _navPane.GetResourceObservable("Line"));
        DockPanel navigation = new();
        DockPanel navHeader = new() { Margin = new Thickness(10, 8, 4, 2) };
        Button navClose = UiKit.Tool(MaterialIconKind.Close, "Navigationsbereich schließen", () => ToggleNavigation(false));
        DockPanel.SetDock(navClose, Dock.Right);
        navHeader.Children.Add(navClose);
        navHeader.Children.Add(new TextBlock { Text = "NAVIGATION", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(navHeader, Dock.Top);
        navigation.Children.Add(navHeader);
        navigation.Children.Add(new ScrollViewer { Content = _navList, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        _navPane.Child = navigation;
        // Spanning both rows keeps the horizontal bar from reaching under the navigation pane; it
        // starts at the editor column.
        Grid.SetRowSpan(_navPane, 2);
        body.Children.Add(_navPane);
        // On mobile the pane starts hidden even when the saved setting asks for it.
        _navPane.IsVisible = _settings.ShowNavigation && !_mobile;

        // editor + overlays
        Panel center = new();
        center.Bind(Panel.BackgroundProperty, center.GetResourceObservable("Bg0"));
        center.Children.Add(Editor);
        // Added after the editor, the overlay is drawn on top of it.
        center.Children.Add(_overlay);
        Grid.SetColumn(center, 1);
        body.Children.Add(center);

        // Each bar moves one axis and takes the other from the editor's current offset, so
        // dragging one never resets the other.
        _vBar.Scroll += (_, _) => Editor.ScrollTo(new Vector(Editor.Offset.X, _vBar.Value));
        _hBar.Scroll += (_, _) => Editor.ScrollTo(new Vector(_hBar.Value, Editor.Offset.Y));
        _vBar.Visibility = _mobile ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Visible;
        _hBar.Visibility = _mobile ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Auto;
        Grid.SetColumn(_vBar, 2);
        body.Children.Add(_vBar);
        Grid.SetColumn(_hBar, 1);
        Grid.SetRow(_hBar, 1);
        body.Children.Add(_hBar);
        return body;
    }

    private void SyncScrollBars()
    {
        Size extent = Editor.Extent;
        Size viewport = Editor.Viewport;
        // Maximum is the scrollable distance, clamped at 0 when content fits: with extent height
        // 3000 and viewport 800, Maximum is 2200 and LargeChange is 760, leaving a 40 px overlap
        // per page step.
        _vBar.Maximum = Math.Max(0, extent.Height - viewport.Height);
        _vBar.ViewportSize = viewport.Height;
        _vBar.LargeChange = Math.Max(20, viewport.Height - 40);
        _vBar.SmallChange = 40;
        _vBar.Value = Editor.Offset.Y;
        _hBar.Maximum = Math.Max(0, extent.Width - viewport.Width);
        _hBar.ViewportSize = viewport.Width;
        _hBar.Value = Editor.Offset.X;
        UpdatePageText();
        // Comparing with the last offset hides the selection toolbar only on real scrolling, not
        // when a resize or zoom calls this with the same offset.
        if (Editor.Offset != _lastScrollOffset) HideSelectionToolbar();
        _lastScrollOffset = Editor.Offset;
    }

    private Control BuildAccessoryBar()
    {
        _accessoryBar.Bind(Border.BackgroundProperty, _accessoryBar.GetResourceObservable("Bg1"));
        _accessoryBar.Bind(Border.BorderBrushProperty, _accessoryBar.GetResourceObservable("Line"));
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(4, 2) };
        // Local helper that appends one tool button to the scrollable formatting row.
        void add(MaterialIconKind kind, string tip, Action action) => row.Children.Add(UiKit.Tool(kind, tip, action));
        add(MaterialIconKind.FormatBold, "Fett", Editor.ToggleBold);
        add(MaterialIconKind.FormatItalic, "Kursiv", Editor.ToggleItalic);
        add(MaterialIconKind.FormatUnderline, "Unterstrichen", Editor.ToggleUnderline);
        add(MaterialIconKind.Marker, "Hervorheben", () => Editor.SetHighlight(_settings.HighlightColor));
        add(MaterialIconKind.FormatListBulleted, "Aufzählung", () => Editor.ToggleList(System.Windows.TextMarkerStyle.Disc));
        add(MaterialIconKind.FormatListNumbered, "Nummerierung", () => Editor.ToggleList(System.Windows.TextMarkerStyle.Decimal));
        add(MaterialIconKind.FormatIndentDecrease, "Einzug verkleinern", () => Editor.ChangeIndent(-1));
        add(MaterialIconKind.FormatIndentIncrease, "Einzug vergrößern", () => Editor.ChangeIndent(1));
        add(MaterialIconKind.FormatHeader1, "Überschrift 1", () => Editor.SetStyle("Heading1"));
        add(MaterialIconKind.FormatClear, "Standard", () => Editor.SetStyle("Normal"));
        // The task is discarded, so the sheet opens without the click handler waiting for it.
        add(MaterialIconKind.Palette, "Weitere Formatierung …", () => _ = ShowFormatSheetAsync());

        // trailing keyboard controls (pinned right, always visible)
        DockPanel dock = new();
        StackPanel keys = new() { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(0, 2, 4, 2) };
        Button undoBtn = UiKit.Tool(MaterialIconKind.Undo, "Rückgängig", Editor.Undo);
        // Moving focus to this view takes it off the editor, which is how the keyboard is
        // dismissed.
        Button hide = UiKit.Tool(MaterialIconKind.Keyboard, "Tastatur ausblenden", () => Focus());
        undoBtn.Focusable = hide.Focusable = false; // preserve the text field's focus
        keys.Children.Add(undoBtn);
        keys.Children.Add(hide);
        // The keys panel is added before the scroller, so the scroller as last child takes the
        // remaining width.
        DockPanel.SetDock(keys, Dock.Right);
        dock.Children.Add(keys);
        dock.Children.Add(UiKit.HScroll(row));
        _accessoryBar.Child = dock;
        return _accessoryBar;
    }

    private Control BuildStatusBar()
    {
        _statusBar.Bind(Border.BackgroundProperty, _statusBar.GetResourceObservable("Bg0"));
        _statusBar.Bind(Border.BorderBrushProperty, _statusBar.GetResourceObservable("Line"));
        DockPanel row = new();
        StackPanel pages = new() { Orientation = Orientation.Horizontal };
        pages.Children.Add(PageText);
        // A borderless, transparent button makes the word count look like plain text while still
        // clickable.
        Button words = new() { Content = WordsText, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        ToolTip.SetTip(words, "Wörter zählen");
        words.Click += (_, _) => _ = ShowWordCountAsync();
        pages.Children.Add(words);
        DockPanel.SetDock(pages, Dock.Left);
        row.Children.Add(pages);
        StackPanel zoom = new() { Orientation = Orientation.Horizontal };
        // Zoom steps by a factor of 1.1: from 1.0, minus gives about 0.909 and plus gives 1.1.
        zoom.Children.Add(UiKit.Tool(MaterialIconKind.Minus, "Verkleinern", () => Editor.SetZoom(Editor.Zoom / 1.1, null)));
        Button pct = new() { Content = ZoomText, Padding = new Thickness(2) };
        pct.Classes.Add("tool");
        ToolTip.SetTip(pct, "Zoom auf 100 %");
        pct.Click += (_, _) => Editor.SetZoom(1, null);
        zoom.Children.Add(pct);
        zoom.Children.Add(UiKit.Tool(MaterialIconKind.Plus, "Vergrößern", () => Editor.SetZoom(Editor.Zoom * 1.1, null)));
        zoom.Children.Add(UiKit.Tool(MaterialIconKind.ArrowExpandHorizontal, "Seitenbreite", () => { Editor.FitWidth = true; }));
        DockPanel.SetDock(zoom, Dock.Right);
        row.Children.Add(zoom);
        // StatusText is the last child, so it fills the space between the page info and the zoom
        // controls.
        StatusText.Margin = new Thickness(16, 0, 8, 0);
        row.Children.Add(StatusText);
        _statusBar.Child = row;
        return _statusBar;
    }

    private void OnDocumentChanged()
    {
        UpdateTitle();
        UpdateUndoButtons();
        // Find highlights are recomputed only while the find panel is shown.
        if (_find.IsVisible) RefreshFindHighlights();
    }

    private void OnSelectionChanged()
    {
        UpdateUndoButtons();
        (_selectionTimer ??= CreateTimer(80, () => { UpdateFormatUi(); UpdatePageText(); })).Stop();
        // Stop followed by Start restarts the 80 ms delay, so rapid selection moves refresh the
        // format UI and page text once, after the last move.
        _selectionTimer.Start();
        // Hide the floating toolbar once the selection moves away from where it targets.
        if (_selectionToolbar is not null && Editor.SelectionRange != _toolbarSelection)
            HideSelectionToolbar();
    }

    /// <summary>
    /// Same restart pattern with a 400 ms delay; the navigation outline is rebuilt only if its pane
    /// is visible.
    /// </summary>
    private void ScheduleStats()
    {
        (_statsTimer ??= CreateTimer(400, () =>
        {
            (int words, _, _, _, _) = Editor.Statistics();
            // Exactly one word uses the singular; other counts use N0, so 12345 prints with the
            // culture's group separator.
            WordsText.Text = words == 1 ? "1 Wort" : $"{words:N0} Wörter";
            UpdatePageText();
            if (_navPane.IsVisible) RebuildNavigation();
        })).Stop();
        _statsTimer.Start();
    }

    private static DispatcherTimer CreateTimer(int ms, Action action)
    {
        DispatcherTimer t = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(ms) };
        // Tick stops the timer before running the action, making each Start fire at most once.
        t.Tick += (_, _) => { t.Stop(); action(); };
        return t;
    }

    private void UpdatePageText()
    {
        // At least 1, so an empty layout still reads "von 1".
        int pages = Math.Max(1, Editor.PageCount);
        // The page comes from the caret's layout line; when LineOf returns null the editor's
        // CurrentPage is used. Pages are zero-based, so page 0 shows as "Seite 1".
        int current = Editor.Layout.LineOf(Editor.Caret.Para, Editor.Caret.Offset)?.Page ?? Editor.CurrentPage;
        PageText.Text = $"Seite {current + 1} von {pages}";
    }

    private void UpdateZoomUi()
    {
        // Zoom 1.25 shows as "125 %".
        ZoomText.Text = $"{Editor.Zoom * 100:0} %";
        // The setting stores a percentage, with 0 meaning fit to width; mobile zoom is never
        // written.
        if (!_mobile) _settings.Zoom = Editor.FitWidth ? 0 : Editor.Zoom * 100;
        SyncScrollBars();
    }

    private void UpdateTitle()
    {
        TitleText.Text = _docName;
        DirtyMarker.IsVisible = Editor.IsModified;
        // The window title gets a leading "● " while the document has unsaved changes.
        TitleChanged?.Invoke(this, (Editor.IsModified ? "● " : "") + _docName + " – RalsaTia");
    }

    private void UpdateUndoButtons()
    {
        UndoButton.IsEnabled = Editor.CanUndo;
        RedoButton.IsEnabled = Editor.CanRedo;
    }

    /// <summary>
    /// On mobile the editor is focused only while _keyboardOpen is set.
    /// </summary>
    private void FocusEditor() { if (!_mobile || _keyboardOpen) Editor.Focus(); }

    private void ToggleNavigation(bool? show = null)
    {
        // A null argument toggles the current state.
        bool visible = show ?? !_navPane.IsVisible;
        // In compact layout, showing opens a sheet instead; the pane and the saved setting stay
        // unchanged.
        if (_compact && visible) { _ = ShowNavigationSheetAsync(); return; }
        _navPane.IsVisible = visible;
        _settings.ShowNavigation = visible;
        // The choice is saved at once, so it holds for the next start.
        _settings.Save();
        if (visible) RebuildNavigation();
        UpdateViewToggles();
    }
}

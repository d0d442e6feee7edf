/*
 * Builds the writer's main view and wires its editor into the surrounding UI: the constructor lays
 * out the ribbon, search and filter bars, editor with its scroll bar and status strip, and
 * forwards editor events to UI refreshes. On mobile, attaching to the visual tree switches to
 * edge-to-edge drawing and pads the view by the safe area and the on-screen keyboard. Start runs
 * at once when a licence exists, otherwise only after the activation panel reports success. The
 * remaining methods fill the context menu, touch toolbars and keyboard accessory bar with editor
 * commands, save through a cloned document on a worker thread, and show the page setup and format
 * dialogs, which apply changes through the editor.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Neo.Ui;
using RalsaTia.App.Dialogs;
using RalsaTia.App.Editor;
using RalsaTia.App.Services;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;
using BaselineAlignment = System.Windows.BaselineAlignment;
using TextAlignment = System.Windows.TextAlignment;
using TextMarkerStyle = System.Windows.TextMarkerStyle;

namespace RalsaTia.App;

/// <summary>The whole writer: a backstage-style menu, the formatting bar and the editor.</summary>
public sealed partial class MainView : UserControl
{
    public MainView()
    {
        Focusable = true;

        // The editor exists before any handler below is attached, and the table-border setting is
        // taken from _settings at creation time.
        Editor = new DocumentEditor { ShowTableBorders = _settings.ShowTableBorders };
        Dialogs = new DialogHost();

        Editor.DocumentChanged += (_, _) => OnDocumentChanged();
        Editor.SelectionChanged += (_, _) => OnSelectionChanged();
        Editor.ZoomChanged += (_, _) => UpdateZoomUi();
        Editor.LayoutChanged += (_, _) => SyncScrollBars();
        Editor.TouchContextRequested += (_, pt) => ShowEditorMenu(pt);
        Editor.StructureChanged += (_, _) => ScheduleStats();
        Editor.GotFocus += (_, _) => _accessoryBar.IsVisible = true;
        // The check is posted rather than run inline, so it reads Editor.IsFocused after the
        // current focus change has been processed; the bar also stays visible while the on-screen
        // keyboard is open.
        Editor.LostFocus += (_, _) => Dispatcher.UIThread.Post(() => _accessoryBar.IsVisible = Editor.IsFocused || _keyboardOpen);
        AttachedToVisualTree += (_, _) =>
        {
            // Without a top level there is nothing to hook, so back handling and insets are
            // skipped entirely.
            TopLevel? top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            top.BackRequested += OnBackRequested;
            // Mobile: draw edge-to-edge and lift the content above the on-screen keyboard via `Padding`.
            if (!_mobile || top.InsetsManager is not { } insets) return;
            insets.DisplayEdgeToEdge = true;
            insets.IsSystemBarVisible = true;
            insets.SystemBarColor = Palette.Current.Bg1;
            insets.SafeAreaChanged += (_, _) => ApplyInsets();
            if (top.InputPane is { } inputPane) inputPane.StateChanged += (_, _) => ApplyInsets();
            ApplyInsets();
            // Binding to the resource rather than reading it once lets the background follow later
            // theme resource changes.
            this.Bind(BackgroundProperty, this.GetResourceObservable("Bg1"));

            void ApplyInsets()
            {
                Thickness safe = insets.SafeAreaPadding;
                bool keyboard = top.InputPane is { State: InputPaneState.Open };
                // The keyboard's height is how far its occluded rectangle reaches up from the
                // bottom of the client area, e.g. a client height of 800 and an occluded top of
                // 500 give 300; a negative difference is clamped to 0.
                double keyboardHeight = keyboard ? Math.Max(0, top.ClientSize.Height - top.InputPane!.OccludedRect.Top) : 0;
                _keyboardOpen = keyboard;
                // The bottom padding is the larger of the safe-area inset and the keyboard height,
                // so content is lifted just enough to clear whichever is taller.
                Padding = new Thickness(safe.Left, safe.Top, safe.Right, Math.Max(safe.Bottom, keyboardHeight));
                _accessoryBar.IsVisible = _keyboardOpen || Editor.IsFocused;
                // Scrolling the caret into view is posted at Background priority so it runs after
                // the new padding has been laid out.
                Dispatcher.UIThread.Post(Editor.ScrollCaretIntoView, DispatcherPriority.Background);
            }
        };

        _backHistory.Clear();
        Root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid content = new() { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto") };
        _ribbonBar = BuildRibbon();
        content.Children.Add(_ribbonBar);
        content.Children.Add(_tabContent);
        _filterBar.IsVisible = false;
        content.Children.Add(_filterBar);
        Grid.SetRow(_searchBar, 2);
        _searchBar.IsVisible = false;
        content.Children.Add(_searchBar);
        Grid editorRow = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        editorRow.Children.Add(Editor);
        // The vertical scroll bar sits in the Auto column beside the editor; SyncScrollBars,
        // called on every layout change, keeps it in step with the editor.
        _scrollBarV = new ScrollBar { Orientation = Avalonia.Layout.Orientation.Vertical, Visibility = ScrollBarVisibility.Visible, Width = 10 };
        Grid.SetColumn(_scrollBarV, 1);
        editorRow.Children.Add(_scrollBarV);
        // Row 3 is the only star row of the content grid, so the editor row takes whatever height
        // the bars above and below leave.
        Grid.SetRow(editorRow, 3);
        content.Children.Add(editorRow);
        content.Children.Add(BuildStatusStrip());
        Grid.SetRow(content, 1);
        Root.Children.Add(content);
        Root.Children.Add(Dialogs);
        _tabContent.Child = BuildHomeTab();   // Start tab by default
        // On mobile the ribbon, search and filter bars are hidden, leaving editing to the
        // accessory bar, touch toolbar and format sheet.
        if (_mobile)
        {
            _ribbonBar.IsVisible = false;
            _searchBar.IsVisible = false;
            _filterBar.IsVisible = false;
        }
        BuildTableContext();
        Content = Root;
        BuildSelectionToolbar();

        // The startup file is copied into a local so the activation handler below starts with the
        // value read during construction.
        string? startupFile = _startupFile;

        if (CurrentLicense is null)
        {
            // No valid licence yet: show the activation panel first.
            ActivationPanel activation = new();
            // After activation the panel removes itself, a toast names the licensed company when
            // one is given, and only then does Start open the document.
            activation.Activated += (_, info) =>
            {
                _root.Children.Remove(activation);
                Dialogs.Toast("NeoOffice ist aktiviert" + (info.Company.Length > 0 ? " – " + info.Company : "") + ".", 3.2);
                Start(startupFile);
            };
            _root.Children.Add(activation);
            Debug.WriteLine("NeoOffice: unlicensed.");
        }
        else Start(startupFile);
    }

    // ---- Context menus ----

    private void BuildSelectionContext(ContextMenu menu, out MenuItem linkOpen, out MenuItem linkEdit)
    {
        // Each entry runs its action through Run; the gesture string is parsed only to show the
        // shortcut beside the header.
        void Add(string header, System.Action action, bool enabled = true, string? gesture = null)
        {
            MenuItem item = new() { Header = header, IsEnabled = enabled, InputGesture = gesture is null ? null : KeyGesture.Parse(gesture) };
            item.Click += (_, _) => Run(action);
            menu.Items.Add(item);
        }

        // 1. Edit
        menu.Items.Add(new MenuItem { Header = Strings.Get("Context.Edit"), IsEnabled = false, FontWeight = FontWeight.SemiBold, Foreground = Brush("Accent2") });
        // The edit entries call the editor's clipboard methods; the unformatted paste passes true
        // to PasteAsync.
        Add(Strings.Get("Context.Cut"), () => Editor.CutAsync(), gesture: "Ctrl+X");
        Add(Strings.Get("Context.Copy"), () => Editor.CopyAsync(), gesture: "Ctrl+C");
        Add(Strings.Get("Context.Paste"), () => Editor.PasteAsync(), gesture: "Ctrl+V");
        Add(Strings.Get("Context.PasteUnformatted"), () => Editor.PasteAsync(true), gesture: "Ctrl+Shift+V");
        menu.Items.Add(new Separator());

        // 2. Link
        menu.Items.Add(new MenuItem { Header = Strings.Get("Context.Link"), IsEnabled = false, FontWeight = FontWeight.SemiBold, Foreground = Brush("Accent2") });
        // Both link entries start disabled; the out parameters hand them back so the caller can
        // enable them when the selection holds a link.
        linkOpen = new MenuItem { Header = Strings.Get("Context.OpenLink"), IsEnabled = false };
        // LinkUri is read when the entry is clicked, not when the menu is built, so it reflects
        // the selection at that moment; a null link does nothing.
        linkOpen.Click += (_, _) => { if (LinkUri is Uri uri) Platform.Current.OpenUrl(uri.ToString()); };
        menu.Items.Add(linkOpen);
        linkEdit = new MenuItem { Header = Strings.Get("Context.EditLink"), IsEnabled = false };
        linkEdit.Click += (_, _) => InsertLinkAsync();
        menu.Items.Add(linkEdit);
        MenuItem insertLink = new() { Header = Strings.Get("Context.InsertLink") };
        insertLink.Click += (_, _) => InsertLinkAsync();
        menu.Items.Add(insertLink);
        menu.Items.Add(new Separator());

        // 3. Picture
        menu.Items.Add(new MenuItem { Header = Strings.Get("Context.Picture"), IsEnabled = false, FontWeight = FontWeight.SemiBold, Foreground = Brush("Accent2") });
        MenuItem imageSize = new() { Header = Strings.Get("Context.PictureSize") };
        // ImageRun is likewise read at click time and passed to the size dialog.
        imageSize.Click += (_, _) => ImageSizeAsync(ImageRun);
        menu.Items.Add(imageSize);
        menu.Items.Add(new Separator());

        // 4. Format
        menu.Items.Add(new MenuItem { Header = Strings.Get("Context.Format"), IsEnabled = false, FontWeight = FontWeight.SemiBold, Foreground = Brush("Accent2") });
        MenuItem formatItem = new() { Header = Strings.Get("Context.FormatMenu") };
        formatItem.Click += (_, _) => ShowFormatSheetAsync();
        menu.Items.Add(formatItem);
    }

    /// <summary>
    /// Each entry passes a fixed command key to TableCmd; the separators group row, column, shading
    /// and vertical-alignment commands.
    /// </summary>
    private void BuildTableCommands(MenuItem table)
    {
        void Add(string header, string cmd)
        {
            MenuItem item = new() { Header = header };
            item.Click += (_, _) => TableCmd(cmd);
            table.Items.Add(item);
        }

        Add("Zeile davor einfügen", "rowBefore");
        Add("Zeile danach einfügen", "rowAfter");
        Add("Zeile löschen", "delRow");
        table.Items.Add(new Separator());
        Add("Spalte davor einfügen", "colLeft");
        Add("Spalte danach einfügen", "colRight");
        Add("Spalte löschen", "delCol");
        table.Items.Add(new Separator());
        Add("Zelle heller", "shadeLighter");
        Add("Zelle dunkler", "shadeDarker");
        Add("Zelle einmal heller", "shadeOnce");
        Add("Zelle einmal dunkler", "shadeOnceDarker");
        table.Items.Add(new Separator());
        Add("Zelle vertikal oben ausrichten", "vTop");
        Add("Zelle vertikal mittig ausrichten", "vCenter");
        Add("Zelle vertikal unten ausrichten", "vBottom");
    }

    private void SelectionToolbar(StackPanel row, bool mobile)
    {
        // Unlike the context menu, the toolbar captures the link and image once while building, so
        // its buttons act on the selection that existed when it was shown.
        Uri? uri = LinkUri;
        InlineUIContainer? img = ImageRun;

        void Add(string text, System.Action action)
        {
            Button b = new() { Content = text, Padding = new Thickness(12, 8), Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 14 };
            b.Focusable = false;
            // The toolbar is hidden before the action runs, so commands that open dialogs or
            // change the selection do not leave it floating over the page.
            b.Click += (_, _) => { HideSelectionToolbar(); Run(action); };
            row.Children.Add(b);
        }

        Add(Strings.Get("Context.Cut"), () => Editor.CutAsync());
        Add(Strings.Get("Context.Copy"), () => Editor.CopyAsync());
        Add(Strings.Get("Context.Paste"), () => Editor.PasteAsync());
        // Selects the word around the caret: WordBounds gives its start and end, and SetSelection
        // spans them.
        Add(Strings.Get("Context.Word"), () => { (TextPos a, TextPos b) = Editor.WordBounds(Editor.Caret); Editor.SetSelection(a, b, false); });
        // The link and picture buttons are added only when the captured values are non-null, so
        // the toolbar shrinks to the plain edit commands otherwise.
        if (uri is not null) Add(Strings.Get("Context.OpenLink"), () => Platform.Current.OpenUrl(uri.ToString()));
        if (img is not null) Add(Strings.Get("Context.PictureSize"), () => ImageSizeAsync(img));
        Add(Strings.Get("Context.Format"), () => ShowFormatSheetAsync());
    }

    private Control BuildAccessoryBar()
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
        void Add(MaterialIconKind icon, string label, System.Action action)
        {
            // Buttons are made non-focusable so tapping them keeps focus, and with it the
            // keyboard, on the editor.
            Button b = UiKit.Toggle(icon, label, action);
            b.Focusable = false;
            row.Children.Add(b);
        }

        Add(MaterialIconKind.FormatBold, Strings.Get("Format.Bold"), Editor.ToggleBold);
        Add(MaterialIconKind.FormatItalic, Strings.Get("Format.Italic"), Editor.ToggleItalic);
        Add(MaterialIconKind.FormatUnderline, Strings.Get("Format.Underline"), Editor.ToggleUnderline);
        // Highlight acts as a toggle: any existing background colour at the caret is cleared,
        // otherwise the highlight colour from settings is applied.
        Add(MaterialIconKind.FormatColorHighlight, Strings.Get("Format.Highlight"), () => { uint? current = Editor.CurrentFormat().Background; Editor.SetHighlight(current is not null ? null : _settings.HighlightColor); });
        Add(MaterialIconKind.FormatListBulleted, Strings.Get("Format.Bullets"), () => Editor.ToggleList(TextMarkerStyle.Disc));
        Add(MaterialIconKind.FormatListNumbered, Strings.Get("Format.Numbering"), () => Editor.ToggleList(TextMarkerStyle.Decimal));
        Add(MaterialIconKind.FormatIndentDecrease, Strings.Get("Format.Outdent"), () => Editor.ChangeIndent(-1));
        Add(MaterialIconKind.FormatIndentIncrease, Strings.Get("Format.Indent"), () => Editor.ChangeIndent(1));
        Add(MaterialIconKind.FormatHeader1, Strings.Get("Format.Heading1"), () => Editor.SetStyle("Heading1"));
        Add(MaterialIconKind.FormatParagraph, Strings.Get("Format.Normal"), () => Editor.SetStyle("Normal"));
        Add(MaterialIconKind.Format, Strings.Get("Format.BarMenu"), () => ShowFormatSheetAsync());
        // Clearing focus lets LostFocus hide this bar and the platform dismiss the keyboard.
        Add(MaterialIconKind.OpenInNew, "Eingabefeld schließen", () => { TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus(); Focus(); });
        // The row sits in a horizontal scroll viewer so all buttons remain reachable on narrow
        // screens.
        Border bar = new() { Background = Brush("Bg2"), Child = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = row }, MinHeight = 46, BorderBrush = Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0) };
        // The bar starts hidden; the editor focus handlers and ApplyInsets switch it on and off.
        bar.IsVisible = false;
        return bar;
    }

    /// <summary>
    /// Returns false when no location is chosen, true once the working copy has been written and
    /// handed to storage.
    /// </summary>
    private async Task<bool> SaveLocationAsync(bool saveAs)
    {
        // A picker is shown when saving is forced as a new file or no location exists yet,
        // provided the storage can pick and save; otherwise the current location is reused, and
        // with neither a location nor picking support the result is null and nothing is saved.
        DocumentLocation? location = Storage.CanPickAndSave && (saveAs || _location is null) ? await Storage.SaveAsAsync(Path.GetFileNameWithoutExtension(DocumentTitle), FormatRegistry.ForPath(DocumentTitle)) : _location ?? (Storage.CanPickAndSave ? await Storage.SaveAsAsync(Path.GetFileNameWithoutExtension(DocumentTitle), FormatRegistry.ForPath(DocumentTitle)) : null);
        if (location is null) return false;
        ApplyLocation(location);
        // The working file name is the location id with a .neosave suffix.
        string working = $"{location.Id}.neosave";
        // Settings and format are read on the UI thread before the worker starts, so the
        // background write never touches view state.
        RalsaTia.Core.Model.DocumentSettings settings = _settings;
        string format = FormatRegistry.ForPath(DocumentTitle);
        // Serialising and the atomic write run off the UI thread on a copy, as edits go on, and
        // the working file is named from the location id.
        FlowDocument doc = Editor.Document.Clone();
        bool editedMeanwhile = false;
        // Any Changed event during the awaits below flags the save as stale; the handler is
        // removed in finally so it never outlives this call.
        EventHandler onEdit = (_, _) => editedMeanwhile = true;
        Editor.Changed += onEdit;
        try
        {
            // Serialising and the atomic write both run inside Task.Run; only handing the file to
            // storage is awaited afterwards.
            await Task.Run(() => DocumentIO.WriteAtomic(working, DocumentIO.Write(doc, settings, format)));
            await Storage.SaveWorkingCopyAsync(location.Id, working);
        }
        finally
        {
            Editor.Changed -= onEdit;
        }
        // The document is marked saved only after the working copy has been handed to storage, and
        // only when no edit came in meanwhile. If either step throws, the document stays dirty and
        // the recovery entry is kept.
        if (!editedMeanwhile) Editor.MarkSaved();
        _recovery.Remove(_recoveryPath ?? Editor.AutoSaveKey);
        return true;
    }

    // ---- Format sheet & dialogs ----

    private async Task ShowPageSetupAsync()
    {
        // Mobile gets a wider panel, two field columns and more rows; desktop uses three columns
        // in two rows.
        StackPanel panel = new() { MinWidth = _mobile ? 640 : 520, Spacing = 16 };
        Grid fields = new() { ColumnDefinitions = new ColumnDefinitions(_mobile ? "*,*" : "*,*,*"), RowDefinitions = new RowDefinitions(_mobile ? "Auto,Auto,Auto,Auto,Auto" : "Auto,Auto"), ColumnSpacing = 16, RowSpacing = 14 };
        ComboBox size = Neo.Ui.UiKit.Styled(new ComboBox());
        // Page sides are stored in device-independent pixels; DipToCm times 10 gives millimetres
        // for matching against the paper table.
        double wMm = Units.DipToCm(_settings.PageWidth) * 10, hMm = Units.DipToCm(_settings.PageHeight) * 10;
        foreach (string name in PaperSizes.Select(p => p.Item1)) size.Items.Add(name);
        // A paper size matches when both sides lie within 1 mm of the page, e.g. a page 210.4 mm
        // wide matches an entry of 210 mm; FindIndex returns -1 when nothing matches.
        size.SelectedIndex = Array.FindIndex(PaperSizes, p => Math.Abs(p.Width - wMm) < 1 && Math.Abs(p.Height - hMm) < 1);
        size.Width = _mobile ? 600 : 220;
        // With no match the first paper size is preselected.
        if (size.SelectedIndex < 0) size.SelectedIndex = 0;
        // Page sides are limited to 5–120 cm in the boxes. Margins below are limited to 0–10 cm.
        NumericUpDown width = NumberBox(5, 120, Units.DipToCm(_settings.PageWidth), "0.0") , height = NumberBox(5, 120, Units.DipToCm(_settings.PageHeight), "0.0");
        size.SelectionChanged += (_, _) =>
        {
            // Choosing a paper size copies its millimetre sides into the boxes, divided by 10 to
            // give centimetres; the bounds check guards against a cleared selection.
            if (size.SelectedIndex >= 0 && size.SelectedIndex < PaperSizes.Length) { width.Value = (decimal)(PaperSizes[size.SelectedIndex].Width / 10); height.Value = (decimal)(PaperSizes[size.SelectedIndex].Height / 10); }
        };
        NumericUpDown ml = NumberBox(0, 10, Units.DipToCm(_settings.MarginLeft), "0.0"), mr = NumberBox(0, 10, Units.DipToCm(_settings.MarginRight), "0.0"),
            mt = NumberBox(0, 10, Units.DipToCm(_settings.MarginTop), "0.0"), mb = NumberBox(0, 10, Units.DipToCm(_settings.MarginBottom), "0.0");
        Grid mg = new() { ColumnDefinitions = new ColumnDefinitions(_mobile ? "*,*" : "*,*"), RowDefinitions = new RowDefinitions(_mobile ? "Auto,Auto,Auto" : "Auto,Auto,Auto,Auto,Auto"), ColumnSpacing = 16, RowSpacing = 14 };
        // Orientation is taken from the current page before the dialog opens and is kept when the
        // new size is applied.
        bool landscape = _settings.PageWidth > _settings.PageHeight;
        // Each field stacks a label over its control and places the stack at the given cell of the
        // margin grid.
        void field(string label, Control c, int row, int col)
        {
            StackPanel s = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            s.Children.Add(Label(label));
            s.Children.Add(c);
            Grid.SetRow(s, row);
            Grid.SetColumn(s, col);
            mg.Children.Add(s);
        }
        if (_mobile)
        {
            field(Strings.Get("PageSetup.Width"), width, 0, 0); field(Strings.Get("PageSetup.Height"), height, 0, 1);
            field(Strings.Get("PageSetup.MarginLeft"), ml, 1, 0); field(Strings.Get("PageSetup.MarginRight"), mr, 1, 1);
            field(Strings.Get("PageSetup.MarginTop"), mt, 2, 0); field(Strings.Get("PageSetup.MarginBottom"), mb, 2, 1);
        }
        else {
            field(Strings.Get("PageSetup.Width"), width, 0, 0); field(Strings.Get("PageSetup.Height"), height, 0, 1); field(Strings.Get("PageSetup.MarginLeft"), ml, 1, 0);
            field(Strings.Get("PageSetup.MarginRight"), mr, 1, 1); field(Strings.Get("PageSetup.MarginTop"), mt, 2, 0); field(Strings.Get("PageSetup.MarginBottom"), mb, 2, 1);
        }
        // The size pickers write their chosen width and height straight into the two boxes, which
        // remain the source read on confirmation.
        mg.Children.Add(SizePickers(_settings.PageWidth, _settings.PageHeight, _mobile , (wd, he) => { width.Value = (decimal)wd; height.Value = (decimal)he; }));
        // The paper-size label goes in row 0 and its combo box in row 1 of the outer grid.
        fields.Children.Add(Row(Label(Strings.Get("PageSetup.PaperSize")).WithGrid(0, 0), size.WithGrid(1, 0)));
        fields.Children.Add(mg);
        panel.Children.Add(fields);
        // Changes are applied only when the dialog is confirmed; cancelling leaves the page setup
        // untouched.
        bool ok = await Dialogs.ShowAsync(Strings.Get("Dialog.PageSetup.Title"), panel, Strings.Get("Dialog.PageSetup.Button"));
        if (ok) {
            // An empty side box falls back to the current page side in DIPs.
            double w = width.Value is decimal wv ? Units.CmToDip((double)wv) : _settings.PageWidth, h = height.Value is decimal hv ? Units.CmToDip((double)hv) : _settings.PageHeight;
            // Sides are reordered to keep the orientation, e.g. boxes of 21 by 29.7 cm on a
            // landscape page give a width of 29.7 cm and a height of 21 cm; empty margin boxes
            // fall back to 2.5 cm, or 2 cm at the bottom.
            Editor.ChangePageSetup(x => { x.PageWidth = landscape ? Math.Max(w, h) : Math.Min(w, h); x.PageHeight = landscape ? Math.Min(w, h) : Math.Max(w, h); x.MarginLeft = Units.CmToDip((double)(ml.Value ?? 2.5m)); x.MarginRight = Units.CmToDip((double)(mr.Value ?? 2.5m)); x.MarginTop = Units.CmToDip((double)(mt.Value ?? 2.5m)); x.MarginBottom = Units.CmToDip((double)(mb.Value ?? 2)); });
        }
    }

    private async Task ShowFormatSheetAsync()
    {
        // Format and paragraph are read once, so the sheet's initial states show the caret's
        // formatting when it opened.
        RunFormat f = Editor.CurrentFormat();
        Paragraph p = Editor.CurrentParagraph();
        StackPanel panel = Responsive(); panel.MaxWidth = 520;
        panel.Children.Add(Label(Strings.Get("Format.Font")));
        // The font list preselects the entry whose name equals the primary name of the current
        // family, ignoring case; picking another applies it at once.
        ComboBox family = FontPicker(t=>t.Equals(FontMap.PrimaryName(f.Family), StringComparison.OrdinalIgnoreCase)); family.SelectionChanged += (_, _) => { if (family.SelectedItem is string name) Editor.SetFontFamily(name); };
        // Sizes are parsed with the current culture, so under a comma-decimal culture "10,5"
        // yields 10.5 points; text that does not parse is ignored.
        ComboBox size = FontSizePicker(f.Size); size.SelectionChanged += (_, _) => { if (size.SelectedItem is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double points)) Editor.SetFontSize(points); };
        panel.Children.Add(Row(family, size));
        // Each toggle starts checked from the captured format and calls its editor action when
        // pressed.
        WrapPanel toggles = Group(); void toggle(MaterialIconKind icon, string tip, bool on, System.Action a) { ToggleButton b = Neo.Ui.UiKit.Toggle(icon, tip, a); b.IsChecked = on; toggles.Children.Add(b); }
        toggle(MaterialIconKind.FormatBold, Strings.Get("Format.Bold.Tip"), f.Bold, Editor.ToggleBold); toggle(MaterialIconKind.FormatItalic, Strings.Get("Format.Italic.Tip"), f.Italic, Editor.ToggleItalic); toggle(MaterialIconKind.FormatUnderline, Strings.Get("Format.Underline.Tip"), f.Underline, Editor.ToggleUnderline); toggle(MaterialIconKind.FormatStrikethrough, Strings.Get("Format.Strike.Tip"), f.Strike, Editor.ToggleStrike);
        toggle(MaterialIconKind.FormatSuperscript, Strings.Get("Format.Super"), f.Baseline == BaselineAlignment.Superscript, () => Editor.ToggleBaseline(BaselineAlignment.Superscript)); toggle(MaterialIconKind.FormatSubscript, Strings.Get("Format.Sub"), f.Baseline == BaselineAlignment.Subscript, () => Editor.ToggleBaseline(BaselineAlignment.Subscript));
        Button color = Command(Strings.Get("Format.Color")); color.Click += (_, _) => PickFontColor(color); Button hl = Command(Strings.Get("Format.Highlight")); hl.Click += (_, _) => PickHighlight(hl);
        panel.Children.Add(toggles); panel.Children.Add(Row(color, hl));
        panel.Children.Add(Label(Strings.Get("Format.Alignment")));
        WrapPanel align = Group();
        // Exactly the button for the paragraph's current alignment starts checked.
        void al(MaterialIconKind icon, string tip, TextAlignment a) { ToggleButton b = Neo.Ui.UiKit.Toggle(icon, tip, () => Editor.SetAlignment(a)); b.IsChecked = p.TextAlignment == a; align.Children.Add(b); }
        al(MaterialIconKind.FormatAlignLeft, Strings.Get("Align.Left.Tip"), TextAlignment.Left); al(MaterialIconKind.FormatAlignCenter, Strings.Get("Align.Center.Tip"), TextAlignment.Center); al(MaterialIconKind.FormatAlignRight, Strings.Get("Align.Right.Tip"), TextAlignment.Right); al(MaterialIconKind.FormatAlignJustify, Strings.Get("Align.Justify.Tip"), TextAlignment.Justify);
        WrapPanel lists = Group(); lists.Children.Add(Neo.Ui.UiKit.Toggle(MaterialIconKind.FormatListBulleted, Strings.Get("Format.Bullets.Tip"), () => Editor.ToggleList(TextMarkerStyle.Disc)));
        lists.Children.Add(Neo.Ui.UiKit.Toggle(MaterialIconKind.FormatListNumbered, Strings.Get("Format.Numbering.Tip"), () => Editor.ToggleList(TextMarkerStyle.Decimal))); lists.Children.Add(Neo.Ui.UiKit.Toggle(MaterialIconKind.FormatIndentDecrease, Strings.Get("Format.Outdent.Tip"), () => Editor.ChangeIndent(-1))); lists.Children.Add(Neo.Ui.UiKit.Toggle(MaterialIconKind.FormatIndentIncrease, Strings.Get("Format.Indent.Tip"), () => Editor.ChangeIndent(1)));
        panel.Children.Add(Row(align, lists));
        // LineSpacing maps the paragraph's line height to one of the four entries.
        ComboBox spacing = Neo.Ui.UiKit.Styled(new ComboBox()); spacing.Items.Add(Strings.Get("Format.Spacing1")); spacing.Items.Add(Strings.Get("Format.Spacing2")); spacing.Items.Add(Strings.Get("Format.Spacing3")); spacing.Items.Add(Strings.Get("Format.Spacing4")); spacing.SelectedIndex = LineSpacing(p.LineHeight);
        // Entries map to factors 1.15, 1.5 and 2 for indices 1 to 3; index 0 and a cleared
        // selection of -1 both give single spacing.
        spacing.SelectionChanged += (_, _) => Editor.SetLineSpacing(spacing.SelectedIndex switch { 1 => 1.15, 2 => 1.5, 3 => 2, _ => 1 }); panel.Children.Add(Row(Label(Strings.Get("Format.Spacing")), spacing));
        // A style button applies the paragraph style by id and closes the sheet via CancelTop,
        // whereas other controls leave it open.
        WrapPanel styles = Group(); foreach (ParagraphStyleDef style in Editor.Styles.All) styles.Children.Add(CommandButton(style.Name, () => { Editor.SetStyle(style.Id); Dialogs.CancelTop(); })); panel.Children.Add(Label(Strings.Get("Format.ParagraphStyles"))); panel.Children.Add(styles);
        // The sheet has only a close button; every change has already been applied through the
        // editor, so the dialog's result is not used.
        await Dialogs.ShowAsync(Strings.Get("Dialog.Format.Title"), panel, Strings.Get("Dialog.Close.Button"));
    }
}

/*
 * Builds the whole editor UI in code and connects the document editor's events to the title,
 * status, zoom, scroll and selection handlers. The constructor stacks an eight-row grid of header,
 * tab strip, ribbon, warning bar, find bar, body, accessory bar and status bar. A backstage layer
 * and a dialog layer span every row on top of it. Startup waits until the view is attached; if the
 * platform requires a license and none is valid, an activation panel blocks the view until
 * activation calls Start. Start runs its work once, then opens the startup file or a fresh
 * document.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using RalsaTia.App.Dialogs;
using RalsaTia.App.Editor;
using RalsaTia.App.Services;
using Neo.Ui;
using System.Threading.Tasks;
using Avalonia.Input.Platform;

namespace RalsaTia.App;

/// <summary>The whole application UI: editor + ribbon + backstage + status bar. Hosted in a desktop window or a browser page.</summary>
public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Read once from RalsaTiaApp.Settings; it supplies the saved zoom, the navigation-pane
    /// preference and the startup update check.
    /// </summary>
    readonly AppSettings _settings;
    /// <summary>
    /// Drives the touch class, the editor's touch mode, the focus handlers that show the accessory
    /// bar, and whether the saved zoom and the initial editor focus are applied.
    /// </summary>
    readonly bool _mobile;

    readonly Grid _root;
    public readonly DocumentEditor Editor = new();
    readonly ScrollBar _vBar = new() { Orientation = Orientation.Vertical, AllowAutoHide = false };
    readonly ScrollBar _hBar = new() { Orientation = Orientation.Horizontal, AllowAutoHide = false, Visibility = ScrollBarVisibility.Auto };
    readonly TextBlock TitleText = new() { FontSize = 14, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// An 8×8 border with corner radius 4 draws as a dot; it starts hidden and its background is
    /// bound to the Accent3 resource in BuildHeader.
    /// </summary>
    readonly Border DirtyMarker = new() { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    readonly TextBlock StatusText = new() { FontSize = 12, Classes = { "dim" }, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock PageText = new() { FontSize = 12, Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock WordsText = new() { FontSize = 12, Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
    readonly TextBlock ZoomText = new() { FontSize = 12, Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center, MinWidth = 44, TextAlignment = TextAlignment.Center };
    readonly ContentControl RibbonHost = new();
    readonly StackPanel TabStrip = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    readonly DialogHost Dialogs = new();

    readonly Border _warningBar = new() { Padding = new Thickness(12, 6), IsVisible = false, BorderThickness = new Thickness(0, 0, 0, 1) };
    readonly Border _statusBar = new() { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(10, 3), MinHeight = 26 };
    readonly Border _accessoryBar = new() { BorderThickness = new Thickness(0, 1, 0, 0), IsVisible = false };
    /// <summary>
    /// Shown only when the layout is not compact and settings.ShowNavigation is on; OnSizeChanged
    /// forces it hidden in compact mode.
    /// </summary>
    readonly Border _navPane = new() { Width = 250, BorderThickness = new Thickness(0, 0, 1, 0), IsVisible = false };
    readonly TextBlock _warningText = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel _navList = new() { Spacing = 1, Margin = new Thickness(6) };
    readonly Canvas _overlay = new() { IsHitTestVisible = true };

    DocumentLocation? _location;
    string _docName = "Dokument1.docx";
    /// <summary>
    /// _compact starts false, so a first size of 760 or wider returns early in OnSizeChanged and
    /// keeps the initial bar visibility.
    /// </summary>
    bool _compact, _updatingUi;
    string _currentTab = "Start";
    readonly Panel _backstageLayer = new() { IsVisible = false };
    bool _keyboardOpen;
    /// <summary>
    /// Assigned in BuildHeader, which the constructor calls before anything can use these buttons.
    /// </summary>
    Button UndoButton = null!;
    Button RedoButton = null!;

    // find bar
    readonly Border _find = new() { IsVisible = false, Padding = new Thickness(8, 4), BorderThickness = new Thickness(0, 0, 0, 1) };
    readonly TextBox _findBox = new() { Width = 220, PlaceholderText = "Suchen …" };
    readonly TextBox _replaceBox = new() { Width = 220, PlaceholderText = "Ersetzen durch …" };
    readonly TextBlock _findCount = new() { Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
    readonly CheckBox _matchCase = new() { Content = "Groß-/Kleinschreibung", Margin = new Thickness(4, 0) };
    readonly CheckBox _wholeWord = new() { Content = "Ganzes Wort", Margin = new Thickness(4, 0) };
    StackPanel _replaceRow = null!;

    // ribbon state
    readonly Dictionary<string, Control> _tabs = new();
    readonly List<Control> _tableOnly = new();
    AutoCompleteBox FontFamilyBox = null!;
    ComboBox FontSizeBox = null!, StyleBox = null!;
    ToggleButton BoldButton = null!, ItalicButton = null!, UnderlineButton = null!, StrikeButton = null!, SuperButton = null!, SubButton = null!,
        AlignLeftButton = null!, AlignCenterButton = null!, AlignRightButton = null!, AlignJustifyButton = null!,
        BulletsButton = null!, NumberingButton = null!, FormatPainterButton = null!, NavToggle = null!, NeonToggle = null!, DarkToggle = null!;
    Border FontColorBar = null!, HighlightBar = null!, ShadingBar = null!;
    (System.Windows.Documents.Run Char, System.Windows.Documents.Paragraph Para)? _formatPainter;
    Border? _selectionToolbar;
    (TextPos Start, TextPos End) _toolbarSelection;
    Vector _lastScrollOffset;
    DispatcherTimer? _selectionTimer, _statsTimer;
    bool _updateRunning;

    public event EventHandler<string>? TitleChanged;
    public event EventHandler? QuitRequested;

    /// <summary>
    /// Guards Start so that a repeated attach or a repeated Activated event cannot run startup
    /// twice.
    /// </summary>
    bool _started;
    readonly TaskCompletionSource _startedTcs = new();

    public MainView(string? startupFile = null)
    {
        _settings = RalsaTiaApp.Settings;
        _mobile = Platform.Current.IsMobile;
        if (_mobile) Classes.Add("touch");
        Focusable = true;
        // Foreground and background are bound to resource observables rather than set once, so
        // they follow theme changes.
        Bind(ForegroundProperty, this.GetResourceObservable("Text"));
        Bind(BackgroundProperty, this.GetResourceObservable("Bg0"));
        FontSize = 13;

        Editor.TouchMode = _mobile;
        // Every document change both refreshes document-dependent UI and schedules a statistics
        // update through the stats timer.
        Editor.Changed += (_, _) => { OnDocumentChanged(); ScheduleStats(); };
        Editor.SelectionChanged += (_, _) => OnSelectionChanged();
        Editor.ZoomChanged += (_, _) => UpdateZoomUi();
        Editor.ScrollChanged += (_, _) => SyncScrollBars();
        // Exceptions from building the context menu are swallowed so they never escape the
        // editor's event.
        Editor.MenuRequested += (_, pt) => { try { ShowEditorMenu(pt); } catch { } };
        Editor.LinkActivated += (_, uri) => Platform.Current.OpenUrl(uri.ToString());
        if (_mobile)
        {
            // Focus in and out toggles the accessory bar; losing focus also hides the floating
            // selection toolbar.
            Editor.GotFocus += (_, _) => { _keyboardOpen = true; ApplyAdaptiveChrome(); };
            Editor.LostFocus += (_, _) => { _keyboardOpen = false; ApplyAdaptiveChrome(); HideSelectionToolbar(); };
        }
        // Zoom is stored as a percentage, so 125 becomes 1.25; a stored value of 0 or less falls
        // back to 100%. On mobile the editor keeps its own default.
        if (!_mobile) Editor.Zoom = _settings.Zoom > 0 ? _settings.Zoom / 100.0 : 1.0;

        // ---------- layout ----------
        _root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto,Auto") };
        _root.Children.Add(Row(BuildHeader(), 0));
        _root.Children.Add(Row(BuildTabStrip(), 1));
        _root.Children.Add(Row(BuildRibbonHost(), 2));
        _root.Children.Add(Row(BuildWarningBar(), 3));
        _root.Children.Add(Row(BuildFindBar(), 4));
        _root.Children.Add(Row(BuildBody(), 5));
        _root.Children.Add(Row(BuildAccessoryBar(), 6));
        _root.Children.Add(Row(BuildStatusBar(), 7));
        // The backstage and dialog layers span all eight rows and are added last, so they draw
        // above the chrome, with Dialogs topmost.
        Grid.SetRowSpan(_backstageLayer, 8);
        _root.Children.Add(_backstageLayer);
        Grid.SetRowSpan(Dialogs, 8);
        _root.Children.Add(Dialogs);
        Content = _root;

        SelectTab("Start");

        // Keyboard for everything: intercept before child controls.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        // Drag & drop a file => open it.
        AddHandler(DragDrop.DropEvent, OnDrop);
        // Without AllowDrop the view would not receive the drop events that the handler above
        // listens for.
        DragDrop.SetAllowDrop(this, true);

        // Load the startup file once we're actually attached (so top-level services are available).
        AttachedToVisualTree += (_, _) =>
        {
            // The license is checked only on platforms that demand one; an invalid or missing
            // license shows its error text in the activation panel.
            if (Platform.Current.RequiresLicense)
            {
                var lic = RalsaTia.App.Services.License.Current();
                if (lic is null || !lic.Valid)
                {
                    var activation = new RalsaTia.App.Dialogs.ActivationPanel("RalsaTia", lic?.Error ?? "");
                    Grid.SetRowSpan(activation, 8);
                    // Inserting at the index of Dialogs places the activation panel above the rest
                    // of the UI but still below the dialog layer.
                    _root.Children.Insert(_root.Children.IndexOf(Dialogs), activation);
                    activation.Activated += (_, _) => Start(startupFile);
                    return;
                }
            }
            Start(startupFile);
        };
    }

    /// <summary>Startup work that needs the top-level services (dialogs, theme) — runs after we're attached.</summary>
    void Start(string? startupFile)
    {
        if (_started) return;
        _started = true;
        // Posting at Background priority lets pending layout finish before files open or dialogs
        // appear.
        Dispatcher.UIThread.Post(async () =>
        {
            // The completion source is set first, before any awaited open or update work.
            _startedTcs.TrySetResult();
            if (startupFile is not null)
                await OpenLocalPathAsync(startupFile, null, fallbackToNew: true);
            else if (_location is null)
                NewDocument(null); // start with a fresh document
            if (!_mobile) Editor.Focus();
            // The update check runs only when enabled in the settings and only after the document
            // is ready.
            if (_settings.CheckUpdatesOnStartup) await CheckUpdatesAsync(false);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Sets the grid row on the control and returns it, so layout construction can chain it into
    /// Children.Add.
    /// </summary>
    static Control Row(Control c, int row) { Grid.SetRow(c, row); return c; }

    /// <summary>On touch devices the accessory bar stands in for the ribbon while the keyboard is open.</summary>
    void ApplyAdaptiveChrome() => _accessoryBar.IsVisible = _keyboardOpen;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // A width of 700 makes c true; if the stored state is already true the method returns
        // early, so the ribbon is rebuilt only when compact mode flips.
        bool c = e.NewSize.Width < 760;
        if (c == _compact) return;
        _compact = c;
        _statusBar.IsVisible = !_compact;
        _brandText.IsVisible = !_compact;
        // Leaving compact mode restores the user's navigation preference instead of leaving the
        // pane hidden.
        if (_compact) _navPane.IsVisible = false; else _navPane.IsVisible = _settings.ShowNavigation;
        RebuildRibbon();
    }

    // ------------------------------------------------------------------ header

    TextBlock _brandText = null!;
    Control BuildHeader()
    {
        var bar = new Border { Padding = new Thickness(10, 6, 6, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Bg1"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("Line"));

        var dock = new DockPanel(); // buttons dock to the right so the title can never push them off-screen
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // If the logo asset fails to load, the header shows only the brand text.
        try
        {
            using var s = Avalonia.Platform.AssetLoader.Open(new Uri("avares://RalsaTia.App/Assets/logo.png"));
            brand.Children.Add(new Image { Source = new Bitmap(s), Width = 24, Height = 24 });
        }
        catch { }
        _brandText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, LetterSpacing = 1.5 };
        // The brand is two runs: the first is bold in the Accent brush, the second is light
        // weight.
        _brandText.Inlines!.Add(new Run("NEO") { FontWeight = FontWeight.Bold, Foreground = Palette.Brush("Accent") });
        _brandText.Inlines!.Add(new Run("WRITE") { FontWeight = FontWeight.Light });
        brand.Children.Add(_brandText);
        DockPanel.SetDock(brand, Dock.Left);
        dock.Children.Add(brand);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // After undo or redo, focus goes back to the editor so typing can continue without
        // clicking the page.
        UndoButton = UiKit.Tool(MaterialIconKind.Undo, "Rückgängig (Strg+Z)", () => { Editor.Undo(); FocusEditor(); });
        RedoButton = UiKit.Tool(MaterialIconKind.Redo, "Wiederholen (Strg+Y)", () => { Editor.Redo(); FocusEditor(); });
        actions.Children.Add(UndoButton);
        actions.Children.Add(RedoButton);
        // The save task is discarded; the button does not wait for it to finish.
        actions.Children.Add(UiKit.Tool(MaterialIconKind.ContentSave, "Speichern (Strg+S)", () => _ = SaveDocumentAsync(saveAs: false)));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Magnify, "Suchen (Strg+F)", () => ShowFind(false)));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Menu, "Datei-Menü", ShowBackstage));
        // Both side panels are docked before the title panel is added; as the last undocked child,
        // the title panel fills whatever width is left.
        DockPanel.SetDock(actions, Dock.Right);
        dock.Children.Add(actions);

        // Inside this panel the dirty dot docks left and the title fills the rest, trimming with
        // an ellipsis when space runs short.
        var right = new DockPanel { Margin = new Thickness(14, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        DirtyMarker.Bind(Border.BackgroundProperty, DirtyMarker.GetResourceObservable("Accent3"));
        DirtyMarker.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(DirtyMarker, Dock.Left);
        right.Children.Add(DirtyMarker);
        right.Children.Add(TitleText);
        dock.Children.Add(right);

        bar.Child = dock;
        return bar;
    }
}

/*
 * Builds the editor's right-click menu, the touch selection toolbar and the ribbon tabs, plus
 * small helpers for ribbon layout and color conversion. ShowEditorMenu hands off to
 * ShowSelectionToolbar on mobile, and each menu or toolbar entry runs its action and then returns
 * focus to the editor. Ribbon tabs are built on first use by SelectTab and cached in _tabs until
 * RebuildRibbon empties the cache and rebuilds the current tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Material.Icons;
using Material.Icons.Avalonia;
using Neo.Ui;
using RalsaTia.App.Editor;

namespace RalsaTia.App;

public sealed partial class MainView : UserControl
{
    private void ShowEditorMenu(Point pt)
    {
        // On mobile the floating toolbar replaces the context menu, and pt is passed on so the
        // toolbar can be placed at the touch point.
        if (_mobile) { ShowSelectionToolbar(pt); return; }
        var menu = new ContextMenu();
        // Cut and copy are disabled without a selection, while both paste entries stay enabled
        // whatever the clipboard holds.
        bool sel = Editor.HasSelection;
        Item("Ausschneiden", () => _ = Editor.CutAsync(), sel, "Ctrl+X");
        Item("Kopieren", () => _ = Editor.CopyAsync(), sel, "Ctrl+C");
        Item("Einfügen", () => _ = Editor.PasteAsync(false), true, "Ctrl+V");
        Item("Nur Text einfügen", () => _ = Editor.PasteAsync(true), true, "Ctrl+Shift+V");
        menu.Items.Add(new Separator());
        var link = Editor.HyperlinkAtCaret();
        // Open, edit and remove are offered only when the hyperlink at the caret has a
        // NavigateUri; otherwise a single insert entry is added, without its own separator.
        if (link?.NavigateUri is { } linkUri)
        {
            Item("Link öffnen", () => Services.Platform.Current.OpenUrl(linkUri.ToString()));
            Item("Link bearbeiten …", () => _ = InsertLinkAsync());
            Item("Link entfernen", () => Editor.RemoveLink());
            menu.Items.Add(new Separator());
        }
        else Item("Link einfügen …", () => _ = InsertLinkAsync(), key: "Ctrl+K");
        var img = Editor.ImageAtCaret();
        if (img != null) { Item("Bildgröße …", () => _ = ImageSizeAsync(img)); menu.Items.Add(new Separator()); }
        // The table submenu appears only when EditOps.TableContext returns a value for the caret's
        // paragraph.
        if (EditOps.TableContext(Editor.Caret.Para).HasValue)
        {
            var tbl = new MenuItem { Header = "Tabelle" };
            // Each table entry passes its action key string to TableCmd and then refocuses the
            // editor.
            void MI(string label, string act) { var it = new MenuItem { Header = label }; it.Click += (_, _) => { TableCmd(act); Editor.Focus(); }; tbl.Items.Add(it); }
            MI("Zeile oberhalb einfügen", "RowAbove");
            MI("Zeile unterhalb einfügen", "RowBelow");
            MI("Spalte links einfügen", "ColLeft");
            MI("Spalte rechts einfügen", "ColRight");
            tbl.Items.Add(new Separator());
            MI("Zeile löschen", "DeleteRow");
            MI("Spalte löschen", "DeleteCol");
            MI("Mit rechter Zelle verbinden", "MergeRight");
            MI("Zelle teilen", "SplitCell");
            MI("Tabelle löschen", "DeleteTable");
            menu.Items.Add(tbl);
            menu.Items.Add(new Separator());
        }
        Item("Schrift und Absatz …", () => _ = ShowFormatSheetAsync());
        Item("Formatierung löschen", () => Editor.ClearFormatting(), key: null);
        Item("Alles markieren", () => Editor.SelectAll(), key: "Ctrl+A");
        menu.PlacementTarget = Editor;
        // Pointer placement opens the menu at the mouse position, so pt itself is not used on this
        // path.
        menu.Placement = PlacementMode.Pointer;
        menu.Open(Editor);

        // The shortcut is only shown as text after the title, for example "Kopieren    Ctrl+X"; it
        // is not registered as a key gesture here.
        void Item(string title, Action click, bool enabled = true, string? key = null)
        {
            var it = new MenuItem { Header = key == null ? title : $"{title}    {key}", IsEnabled = enabled };
            it.Click += (_, _) => { click(); Editor.Focus(); };
            menu.Items.Add(it);
        }
    }

    private void ShowSelectionToolbar(Point pt)
    {
        // Any earlier toolbar is removed first, so at most one stays in the overlay.
        HideSelectionToolbar();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        bool sel = Editor.HasSelection;
        // Every toolbar button hides the toolbar before running its action, then refocuses the
        // editor.
        void Add(string t, Action a) => row.Children.Add(Neo.Ui.UiKit.TextTool(t, t, () => { HideSelectionToolbar(); a(); Editor.Focus(); }));
        if (sel) { Add("Ausschneiden", () => _ = Editor.CutAsync()); Add("Kopieren", () => _ = Editor.CopyAsync()); }
        Add("Einfügen", () => _ = Editor.PasteAsync(false));
        // Selects the word around the caret, then calls ShowEditorMenu with the same point; on
        // mobile this rebuilds the toolbar, now with cut and copy.
        if (!sel) Add("Markieren", () => { var (ws, we) = Editor.WordBounds(Editor.Caret); Editor.SetSelection(ws, we); ShowEditorMenu(pt); });
        Add("Alles", () => Editor.SelectAll());
        if (Editor.HyperlinkAtCaret()?.NavigateUri is { } linkUri) Add("Link öffnen", () => Services.Platform.Current.OpenUrl(linkUri.ToString()));
        if (Editor.ImageAtCaret() is { } img) Add("Bildgröße", () => _ = ImageSizeAsync(img));
        Add("Format", () => _ = ShowFormatSheetAsync());

        var toolbar = new Border
        {
            Child = Neo.Ui.UiKit.HScroll(row),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 16 0 #60000000"),
            MaxWidth = Math.Max(200, Editor.Bounds.Width - 16),
        };
        // Background and border are bound to the "Bg2" and "Line" resources through observables,
        // so they follow resource changes instead of being fixed once.
        toolbar.Bind(Border.BackgroundProperty, toolbar.GetResourceObservable("Bg2"));
        toolbar.Bind(Border.BorderBrushProperty, toolbar.GetResourceObservable("Line"));
        _overlay.Children.Add(toolbar);
        _selectionToolbar = toolbar;
        // The selection range at show time is kept next to the toolbar reference.
        _toolbarSelection = Editor.SelectionRange;
        // Measuring with unlimited space yields the toolbar's natural size, which the centering
        // and clamping below depend on.
        toolbar.Measure(Size.Infinity);
        double width = Math.Min(toolbar.DesiredSize.Width, toolbar.MaxWidth);
        double height = toolbar.DesiredSize.Height;
        var caret = Editor.CaretViewRect() ?? new Rect(pt, new Size(1, 20));
        // The toolbar sits 12 px above the caret; if that puts it above 6 px, it moves below the
        // caret's bottom plus 30. Example: caret top 20 and height 40 give -32, so it goes below.
        double top = caret.Top - height - 12; if (top < 6) top = caret.Bottom + 22 + 8;
        // The toolbar is centered on pt and kept 8 px from the edges. Math.Max stops the upper
        // bound from falling below 8, because Math.Clamp throws when min exceeds max. Example:
        // editor 300 wide and toolbar 320 give a bound of max(8, -28), so left is 8.
        Canvas.SetLeft(toolbar, Math.Clamp(pt.X - width / 2, 8, Math.Max(8, Editor.Bounds.Width - width - 8)));
        Canvas.SetTop(toolbar, Math.Clamp(top, 6, Math.Max(6, Editor.Bounds.Height - height - 6)));
    }

    private void HideSelectionToolbar()
    {
        // Calling this when no toolbar is shown does nothing.
        if (_selectionToolbar == null) return;
        _overlay.Children.Remove(_selectionToolbar);
        _selectionToolbar = null;
    }

    private void SelectTab(string key)
    {
        _currentTab = key;
        // A tab button is checked exactly when its Tag equals the key.
        foreach (var rb in TabStrip.Children.OfType<RadioButton>()) rb.IsChecked = (string?)rb.Tag == key;
        if (!_tabs.TryGetValue(key, out var content))
        {
            // Unknown keys fall back to the start tab, which is then cached under that unknown
            // key.
            content = key switch
            {
                "Einfügen" => BuildInsertTab(),
                "Tabelle" => BuildTableTab(),
                "Layout" => BuildLayoutTab(),
                "Ansicht" => BuildViewTab(),
                _ => BuildStartTab(),
            };
            _tabs[key] = content;
        }
        RibbonHost.Content = content;
        // After a switch, the format and view controls are refreshed to match the new content.
        UpdateFormatUi();
        UpdateViewToggles();
    }

    private void RebuildRibbon()
    {
        // _tableOnly is cleared together with the tab cache before the current tab is rebuilt.
        _tabs.Clear(); _tableOnly.Clear();
        SelectTab(_currentTab);
    }

    private static StackPanel Strip(params Control[] items)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        foreach (var i in items) sp.Children.Add(i);
        return sp;
    }

    private static Control Ribbon(params Control[] groups)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        // A vertical separator goes between groups, never before the first one.
        for (int i = 0; i < groups.Length; i++) { if (i > 0) sp.Children.Add(Neo.Ui.UiKit.VSep()); sp.Children.Add(groups[i]); }
        return Neo.Ui.UiKit.HScroll(sp);
    }

    /// <summary>Button mit Flyout-Menü und Pfeil hinter dem Icon.</summary>
    private static Button Menu(MaterialIconKind kind, string tip, string label, params (string Name, Action? Click)[] items)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3,
            Children = { Neo.Ui.UiKit.IconLabel(kind, label, 18), Neo.Ui.UiKit.Icon(MaterialIconKind.MenuDown, 13) } };
        var b = new Button { Content = content };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        var fly = new MenuFlyout();
        foreach (var (name, click) in items)
        {
            // The name "-" adds a separator, and a null Click gives an entry with no handler.
            if (name == "-") { fly.Items.Add(new Separator()); continue; }
            var mi = new MenuItem { Header = name };
            if (click != null) mi.Click += (_, _) => click();
            fly.Items.Add(mi);
        }
        b.Flyout = fly;
        return b;
    }

    private Control ColorSplit(MaterialIconKind kind, string tip, Action apply, Action<Control> pick,
        out Border bar)
    {
        var glyph = new Grid { Width = 22, Height = 22, Children =
        {
            new MaterialIcon { Kind = kind, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center },
            new Border { Height = 4, CornerRadius = new CornerRadius(1), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(2, 0) },
        } };
        // The thin strip under the icon is returned so the caller can color it to show the current
        // color.
        bar = (Border)glyph.Children[1];
        var b = new Button { Content = glyph, Padding = new Thickness(6, 4, 2, 4) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        // The main button reapplies the current color, while the chevron calls pick with the whole
        // row as the anchor.
        b.Click += (_, _) => apply();
        var chev = new Button { Content = Neo.Ui.UiKit.Icon(MaterialIconKind.MenuDown, 13), Padding = new Thickness(1, 4), MinWidth = _mobile ? 26 : 18 };
        chev.Classes.Add("tool");
        ToolTip.SetTip(chev, tip + " – Farbe wählen");
        var row = Strip(b, chev);
        chev.Click += (_, _) => pick(row);
        return row;
    }

    /// <summary>
    /// Unpacks 0xRRGGBB, so 0x336699 gives R 0x33, G 0x66, B 0x99; the byte casts drop bits above
    /// 24.
    /// </summary>
    private static Color ToColor(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    /// <summary>
    /// Packs the color back into 0xRRGGBB; alpha is dropped.
    /// </summary>
    private static uint ToRgb(Color c) => (uint)c.R << 16 | (uint)c.G << 8 | c.B;
}

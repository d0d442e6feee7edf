/*
 * Builds the Insert-table, Layout and View ribbon tabs, keeps the formatting controls in step with
 * the caret, and runs the format painter. Each tab builder puts Tool, Menu and Toggle buttons into
 * Strip rows and returns them as one Ribbon. Button actions call Editor, mostly wrapped in Run;
 * page changes go through Editor.EditSettings. UpdateFormatUi reads the run format and paragraph
 * at the caret and sets checked states, the font and size boxes and the style box, and it enables
 * the table-only rows. The format painter stores a captured format in _formatPainter and hooks a
 * pointer-release handler on Editor; the next release applies the format once and unhooks the
 * handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Material.Icons;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalsaTia.App.Controls;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Neo.Ui;
using static Neo.Ui.UiKit;
using RalsaTia.Core.Model;
using RalsaTia.App.Editor;
using BaselineAlignment = System.Windows.BaselineAlignment;
using TextAlignment = System.Windows.TextAlignment;
using TextMarkerStyle = System.Windows.TextMarkerStyle;

namespace RalsaTia.App;

/// <summary>Hauptansicht: Ribbon (Einfügen/Layout/Ansicht), Formatanzeige und Format übertragen.</summary>
public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Picker filter for raster images, matched by extension and by MIME type.
    /// </summary>
    private static readonly FilePickerFileType ImageType = new("Bilder") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp" }, MimeTypes = new[] { "image/png", "image/jpeg", "image/gif", "image/bmp" } };
    /// <summary>
    /// Currency, typographic, math, arrow, check-mark and accented characters, all kept in one
    /// string.
    /// </summary>
    private static readonly string Symbols =
        "€£$¥¢©®™§¶†‡•·…–—„“”‚‘’«»‹›°±×÷≈≠≤≥∞√∑∏πΩµαβγδλσ←→↑↓↔⇒⇔✓✗★☆♥♦♣♠☐☑½¼¾¹²³‰ÄÖÜäöüßÀÁÂÉÈÊÍÌÎÓÒÔÚÙÛÇçÑñ";
    private static readonly FilePickerFileType DocxType = new("Word-Dokument") { Patterns = new[] { "*.docx", "*.docm", "*.dotx", "*.dotm" }, MimeTypes = new[] { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/vnd.ms-word.document.macroEnabled.12", "application/vnd.openxmlformats-officedocument.wordprocessingml.template" } };
    private static readonly FilePickerFileType OdtType = new("OpenDocument-Text") { Patterns = new[] { "*.odt", "*.ott" }, MimeTypes = new[] { "application/vnd.oasis.opendocument.text" } };
    private static readonly FilePickerFileType RtfType = new("Rich Text") { Patterns = new[] { "*.rtf" }, MimeTypes = new[] { "application/rtf", "text/rtf" } };
    private static readonly FilePickerFileType HtmlType = new("Webseite") { Patterns = new[] { "*.html", "*.htm" }, MimeTypes = new[] { "text/html" } };
    private static readonly FilePickerFileType TextType = new("Nur Text") { Patterns = new[] { "*.txt", "*.md" }, MimeTypes = new[] { "text/plain", "text/markdown" } };
    private static readonly FilePickerFileType PdfType = new("PDF") { Patterns = new[] { "*.pdf" }, MimeTypes = new[] { "application/pdf" } };
    /// <summary>
    /// Static initializers run in declaration order, so DocxType, OdtType and RtfType are already
    /// set here and their MimeTypes can be concatenated; PDF is not part of this combined filter.
    /// </summary>
    private static readonly FilePickerFileType AllDocs = new("Alle Dokumente")
    {
        Patterns = new[] { "*.docx", "*.docm", "*.dotx", "*.dotm", "*.odt", "*.ott", "*.rtf", "*.txt", "*.md", "*.htm", "*.html" },
        MimeTypes = DocxType.MimeTypes!.Concat(OdtType.MimeTypes!).Concat(RtfType.MimeTypes!).Concat(new[] { "text/plain", "text/html" }).ToArray()
    };
    /// <summary>
    /// Preset sizes, including the half step 10.5.
    /// </summary>
    private static readonly double[] FontSizes = { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
    /// <summary>
    /// W and H are in millimetres in portrait; SetPaper swaps them when the page is in landscape.
    /// </summary>
    private static readonly (string Name, double W, double H)[] PaperSizes =
    {
        ("A4 (21 × 29,7 cm)", 210, 297), ("A5 (14,8 × 21 cm)", 148, 210), ("A3 (29,7 × 42 cm)", 297, 420),
        ("Letter (21,6 × 27,9 cm)", 215.9, 279.4), ("Legal (21,6 × 35,6 cm)", 215.9, 355.6)
    };

    /// <summary>
    /// The entry labels show the time at which the menu was built, but each click formats
    /// DateTime.Now again, so the inserted text shows the time of the click. The fixed de-DE
    /// culture gives German month and weekday names whatever the UI culture is.
    /// </summary>
    private Button DateMenu(string label)
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        string[] formats = { "dd.MM.yyyy", "d. MMMM yyyy", "dddd, d. MMMM yyyy", "HH:mm", "dd.MM.yyyy HH:mm" };
        var items = new List<(string, Action)>();
        foreach (string fmt in formats)
        {
            // The foreach variable is new on each pass, so each closure keeps its own format
            // string.
            items.Add((DateTime.Now.ToString(fmt, de), () =>
                Run(() => Editor.InsertText(DateTime.Now.ToString(fmt, de)))));
        }
        return Menu(MaterialIconKind.Calendar, "Datum und Uhrzeit", label, items.ToArray());
    }

    /// <summary>
    /// Writes both text and alignment into the header or the footer slot, replacing whatever text
    /// that slot held before.
    /// </summary>
    private void SetPageNumbers(string text, HeaderFooterAlign align, bool header)
    {
        Editor.EditSettings(s =>
        {
            if (header) { s.HeaderText = text; s.HeaderAlign = align; }
            else { s.FooterText = text; s.FooterAlign = align; }
        });
        SetStatus("Seitenzahlen eingefügt.");
    }

    private void RemovePageNumbers()
    {
        Editor.EditSettings(s =>
        {
            // The whole header or footer text is cleared, not just the placeholder, if it contains
            // {SEITE} in any letter case; text without the placeholder is kept.
            if (s.FooterText.Contains("{SEITE}", StringComparison.OrdinalIgnoreCase)) s.FooterText = "";
            if (s.HeaderText.Contains("{SEITE}", StringComparison.OrdinalIgnoreCase)) s.HeaderText = "";
        });
    }
    // ---------------------------------------------------------------- Einfügen: Tabellen

    private Control BuildTableTab()
    {
        // The returned task is discarded, so the click handler does not wait for the dialog.
        var row1 = Strip(Tool(MaterialIconKind.TablePlus, "Neue Tabelle einfügen", () => _ = InsertTableAsync(), InsertLabel("Neu")));
        var row2 = Strip(
            Tool(MaterialIconKind.TableRowPlusBefore, "Zeile oberhalb einfügen", () => TableCmd("RowAbove")),
            Tool(MaterialIconKind.TableRowPlusAfter, "Zeile unterhalb einfügen", () => TableCmd("RowBelow")),
            Tool(MaterialIconKind.TableColumnPlusBefore, "Spalte links einfügen", () => TableCmd("ColLeft")),
            Tool(MaterialIconKind.TableColumnPlusAfter, "Spalte rechts einfügen", () => TableCmd("ColRight")));
        var row3 = Strip(
            Tool(MaterialIconKind.TableRowRemove, "Zeile löschen", () => TableCmd("DeleteRow")),
            Tool(MaterialIconKind.TableColumnRemove, "Spalte löschen", () => TableCmd("DeleteCol")),
            Tool(MaterialIconKind.TableRemove, "Tabelle löschen", () => TableCmd("DeleteTable")));
        var row4 = Strip(
            Tool(MaterialIconKind.TableMergeCells, "Mit rechter Zelle verbinden", () => TableCmd("MergeRight")),
            Tool(MaterialIconKind.TableSplitCell, "Verbundene Zelle teilen", () => TableCmd("SplitCell")));
        StackPanel row5;
        // The main part applies the fixed RGB value 0xDDEBF7 to the cell. The drop-down palette
        // passes null for "Keine Füllung", which clears the shading. The extra out value is not
        // used.
        var shadeBtn = ColorSplit(MaterialIconKind.FormatColorFill, "Zellfarbe",
            () => Run(() => Editor.SetCellShading(0xDDEBF7u)),
            t => ColorPalette.Show(t, "Keine Füllung", c => Run(() => Editor.SetCellShading(c.HasValue ? ToRgb(c.Value) : null)), _mobile),
            out _);
        row5 = Strip(shadeBtn,
            Tool(MaterialIconKind.TableBorder, "Rahmenlinien ein/aus", () => Run(() => Editor.ToggleTableBorders())));
        // Rows 2 to 5 need a table at the caret; UpdateFormatUi enables them only then. Row 1
        // stays enabled because a new table can be inserted anywhere.
        foreach (var c in new Control[] { row2, row3, row4, row5 })
            _tableOnly.Add(c);
        return Ribbon(row1, row2, row3, row4, row5);
    }

    /// <summary>
    /// Checks that the caret paragraph lies inside a table before the command name is passed on. If
    /// it does not, only a status hint is shown and the editor is not touched.
    /// </summary>
    private void TableCmd(string cmd)
    {
        var t = EditOps.TableContext(Editor.Caret.Para);
        if (!t.HasValue)
        {
            SetStatus("Bitte zuerst in eine Tabelle klicken.");
            return;
        }
        Run(() => Editor.TableCommand(cmd));
    }

    // ---------------------------------------------------------------- Menü: Layout

    private Control BuildLayoutTab()
    {
        var sizeItems = new List<(string, Action?)>();
        foreach (var p in PaperSizes)
        {
            // The size is copied into locals so each menu closure keeps its own width and height.
            double w = p.Item2, h = p.Item3;
            sizeItems.Add((p.Item1, () => SetPaper(w, h)));
        }
        // A "-" entry with a null action acts as a separator.
        sizeItems.Add(("-", null));
        sizeItems.Add(("Seite einrichten …", () => _ = PageSetupAsync()));
        var sizes = Menu(MaterialIconKind.FileDocumentOutline, "Seitenformat", LayoutLabel("Format"), sizeItems.ToArray());

        var orient = Strip(
            Tool(MaterialIconKind.FileDocumentOutline, "Hochformat", () => SetOrientation(false), LayoutLabel("Hoch")),
            Tool(MaterialIconKind.FileDocumentOutline, "Querformat", () => SetOrientation(true), LayoutLabel("Quer")));
        // zweiten Eintrag drehen, damit das Icon „Querformat" zeigt
        if (orient.Children[1] is Button qb)
            if (qb.Content is Control qc) ((qc as Panel)?.Children[0] ?? qc).RenderTransform = new Avalonia.Media.RotateTransform(90);

        // The arguments are in centimetres, in the order left, top, right, bottom.
        var margins = Menu(MaterialIconKind.PageLayoutBody, "Seitenränder", LayoutLabel("Ränder"),
            ("Normal (2,5 cm, unten 2 cm)", () => SetMargins(2.5, 2.5, 2.5, 2.0)),
            ("Schmal (1,27 cm)", () => SetMargins(1.27, 1.27, 1.27, 1.27)),
            ("Mittel (1,91 / 2,54 cm)", () => SetMargins(1.91, 2.54, 1.91, 2.54)),
            ("Breit (5,08 / 2,54 cm)", () => SetMargins(5.08, 2.54, 5.08, 2.54)),
            ("DIN 5008 Brief (2,5 / 4,5 / 2 cm)", () => SetMargins(2.5, 4.5, 2.0, 2.0)),
            ("-", null),
            ("Benutzerdefiniert …", () => _ = PageSetupAsync()));

        var other = Strip(
            Tool(MaterialIconKind.FormatHeader1, "Kopf- und Fußzeile", () => _ = EditHeaderFooterAsync(), LayoutLabel("Kopf-/Fußzeile")),
            Tool(MaterialIconKind.FileCog, "Seite einrichten", () => _ = PageSetupAsync(), LayoutLabel("Einrichten")),
            Tool(MaterialIconKind.FileDocumentEditOutline, "Dokumenteigenschaften", () => _ = EditPropertiesAsync(), LayoutLabel("Eigenschaften")));

        return Ribbon(sizes, orient, margins, other);

    }

    /// <summary>
    /// Landscape is read before the edit. In landscape the millimetre values are swapped, so A4
    /// gives a width of 297 mm and a height of 210 mm, each converted to DIP.
    /// </summary>
    private void SetPaper(double wMm, double hMm)
    {
        bool landscape = Editor.Settings.Landscape;
        Editor.EditSettings(s =>
        {
            double wDip = Units.MmToDip(wMm), hDip = Units.MmToDip(hMm);
            s.PageWidth = landscape ? hDip : wDip;
            s.PageHeight = landscape ? wDip : hDip;
        });
    }

    /// <summary>
    /// Does nothing if the page is already in the requested orientation. Otherwise it only swaps
    /// width and height; the Landscape flag itself is not written here.
    /// </summary>
    private void SetOrientation(bool landscape)
    {
        if (Editor.Settings.Landscape == landscape) return;
        Editor.EditSettings(s =>
        {
            var w = s.PageWidth;
            s.PageWidth = s.PageHeight;
            s.PageHeight = w;
        });
    }

    /// <summary>
    /// Converts each centimetre value to DIP before storing it.
    /// </summary>
    private void SetMargins(double left, double top, double right, double bottom)
    {
        Editor.EditSettings(s =>
        {
            s.MarginLeft = Units.CmToDip(left);
            s.MarginTop = Units.CmToDip(top);
            s.MarginRight = Units.CmToDip(right);
            s.MarginBottom = Units.CmToDip(bottom);
        });
    }

    // ---------------------------------------------------------------- Menü: Ansicht

    private Control BuildViewTab()
    {
        // Each step scales the zoom by 1.1 (1.0 → 1.1 → 1.21), and the minus button divides it
        // back. "Seitenbreite" switches to FitWidth instead of setting a factor.
        var zoom = Strip(
            Tool(MaterialIconKind.Minus, "Verkleinern", () => Editor.SetZoom(Editor.Zoom / 1.1, null)),
            Tool(MaterialIconKind.Plus, "Vergrößern", () => Editor.SetZoom(Editor.Zoom * 1.1, null)),
            Tool(MaterialIconKind.Percent, "100 %", () => Editor.SetZoom(1.0, null), ViewLabel("100 %")),
            Tool(MaterialIconKind.ArrowExpandHorizontal, "Seitenbreite", () => Editor.FitWidth = true, ViewLabel("Seitenbreite")));
        NavToggle = Toggle(MaterialIconKind.TextBoxOutline, "Navigationsbereich (Überschriften)", () => ToggleNavigation(), ViewLabel("Navigation"));
        // The tooltip and label read "Firma" when a company palette exists. Both variants call
        // SetTheme("Neon"), and SetTheme then applies the company palette in place of Neon.
        NeonToggle = Toggle(MaterialIconKind.Flower, RalsaTia.App.Services.CompanyBranding.CompanyPalette() != null ? "Firmen-Design" : "Neon-Design", () => SetTheme("Neon"), ViewLabel(RalsaTia.App.Services.CompanyBranding.CompanyPalette() != null ? "Firma" : "Neon"));
        DarkToggle = Toggle(MaterialIconKind.WeatherNight, "Dark Mode", () => SetTheme("Dark"), ViewLabel("Dark"));
        var show = Strip(Tool(MaterialIconKind.Counter, "Wörter zählen", () => _ = ShowWordCountAsync(), ViewLabel("Wörter")));
        UpdateViewToggles();
        return Ribbon(zoom, Strip(NavToggle), Strip(NeonToggle, DarkToggle), show);
    }

    /// <summary>
    /// Saves the theme choice in the settings before applying it. Any theme name other than "Dark"
    /// gets the company palette if there is one, and Neon otherwise.
    /// </summary>
    private void SetTheme(string theme)
    {
        _settings.Theme = theme;
        _settings.Save();
        if (Avalonia.Application.Current is {} a) Palette.Apply(a, theme == "Dark" ? Palette.Dark : (RalsaTia.App.Services.CompanyBranding.CompanyPalette() ?? Palette.Neon));
        UpdateViewToggles();
        var insets = TopLevel.GetTopLevel(this)?.InsetsManager;
        // Palette.Current is read after Apply, so the system bar gets the new background. This
        // runs only when the top level has an insets manager.
        if (insets != null) insets.SystemBarColor = Palette.Current.Bg1;
    }

    /// <summary>
    /// The toggles stay null until BuildViewTab has run, so each one is checked for null. Neon and
    /// Dark follow Palette.IsDark, so exactly one of them shows as checked.
    /// </summary>
    private void UpdateViewToggles()
    {
        if (NavToggle != null) NavToggle.IsChecked = _navPane.IsVisible;
        if (NeonToggle != null) NeonToggle.IsChecked = !Palette.IsDark;
        if (DarkToggle != null) DarkToggle.IsChecked = Palette.IsDark;
    }

    // ---------------------------------------------------------------- Format-Übertragung
    //
    // Format-Painter: klick, dann die Ziel-Stelle/Auswahl markieren; ein Klick = einmal anwenden.

    private void UpdateFormatUi()
    {
        RunFormat fmt;
        // If the current format cannot be read, the controls are left as they are.
        try { fmt = Editor.CurrentFormat(); } catch { return; }
        var para = Editor.Caret.Para;
        // The flag is set for the whole update and cleared in finally, even if a setter throws.
        _updatingUi = true;
        try
        {
            // The family box is not overwritten while the user is typing in it.
            if (FontFamilyBox != null && !FontFamilyBox.IsKeyboardFocusWithin)
                FontFamilyBox.Text = FontMap.PrimaryName(fmt.Family);
            // Hoch-/Tiefgestelltes wird auf 75 % verkleinert dargestellt; hier auf die Grundgröße
            // zurückgerechnet und auf 0,5 pt gerundet.
            bool superOrSub = fmt.Baseline is BaselineAlignment.Superscript or BaselineAlignment.Subscript;
            // Example: a superscript run stored as 9 pt shows 9 / 0.75 = 12 pt. A value of 10.3 pt
            // becomes 20.6 → 21 → 10.5.
            double show = Math.Round(Units.DipToPoints(superOrSub ? fmt.Size / 0.75 : fmt.Size) * 2) / 2;
            if (FontSizeBox != null)
            {
                string txt = show.ToString(CultureInfo.CurrentCulture);
                // SelectedItem becomes null when no list entry matches the text. The placeholder
                // still shows the value, formatted with the current culture.
                FontSizeBox.SelectedItem = (FontSizeBox.ItemsSource as IEnumerable<string>)?.FirstOrDefault(x => x == txt);
                FontSizeBox.PlaceholderText = txt;
            }
            if (BoldButton != null) BoldButton.IsChecked = fmt.Bold;
            if (ItalicButton != null) ItalicButton.IsChecked = fmt.Italic;
            if (UnderlineButton != null) UnderlineButton.IsChecked = fmt.Underline;
            if (StrikeButton != null) StrikeButton.IsChecked = fmt.Strike;
            if (SuperButton != null) SuperButton.IsChecked = fmt.Baseline == BaselineAlignment.Superscript;
            if (SubButton != null) SubButton.IsChecked = fmt.Baseline == BaselineAlignment.Subscript;
            var al = para.TextAlignment;
            if (AlignLeftButton != null) AlignLeftButton.IsChecked = al == TextAlignment.Left;
            if (AlignCenterButton != null) AlignCenterButton.IsChecked = al == TextAlignment.Center;
            if (AlignRightButton != null) AlignRightButton.IsChecked = al == TextAlignment.Right;
            if (AlignJustifyButton != null) AlignJustifyButton.IsChecked = al == TextAlignment.Justify;
            var lst = EditOps.ListOf(para);
            // The "is … or …" pattern binds tighter than &&, so the null check guards the whole
            // marker test. Disc, circle, square and box count as bullets; decimal, Latin and Roman
            // markers count as numbering.
            if (BulletsButton != null) BulletsButton.IsChecked = lst != null && lst.MarkerStyle is TextMarkerStyle.Disc or TextMarkerStyle.Circle or TextMarkerStyle.Square or TextMarkerStyle.Box;
            if (NumberingButton != null) NumberingButton.IsChecked = lst != null && lst.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman;
            if (StyleBox != null)
            {
                // The paragraph Tag holds the style name. If the Tag is not a string or the name
                // is not found, the first style is shown.
                var st = FlowFactory.FindStyle(para.Tag as string) ?? FlowFactory.Styles[0];
                StyleBox.SelectedItem = st.Name;
            }
            bool withTable = EditOps.TableContext(para).HasValue;
            // Enables the table-only ribbon rows only while the caret is in a table.
            foreach (var c in _tableOnly) c.IsEnabled = withTable;
            if (FormatPainterButton != null) FormatPainterButton.IsChecked = _formatPainter != null;
        }
        finally { _updatingUi = false; }
    }

    /// <summary>
    /// A second click while a format is stored cancels the painter. The handler is removed before
    /// it is added so it is never registered twice. The final true lets it fire even when the
    /// editor has already marked the release as handled.
    /// </summary>
    private void OnFormatPainter()
    {
        if (_formatPainter != null) { CancelFormatPainter(); return; }
        _formatPainter = Editor.CaptureFormat();
        SetStatus("Format übertragen: Text markieren, auf den das Format angewendet werden soll.");
        Editor.RemoveHandler(InputElement.PointerReleasedEvent, ApplyFormatPainterOnRelease);
        Editor.AddHandler(InputElement.PointerReleasedEvent, ApplyFormatPainterOnRelease, RoutingStrategies.Bubble, true);
        UpdateFormatUi();
    }

    /// <summary>
    /// The work is posted at Background priority so it runs after the editor has finished its own
    /// handling of the release and the selection and caret are current.
    /// </summary>
    private void ApplyFormatPainterOnRelease(object? sender, PointerReleasedEventArgs e)
    {
        if (_formatPainter is not { } src) return;
        // per Dispatcher: Auswahl und Caret sind zu diesem Zeitpunkt aktuell
        Dispatcher.UIThread.Post(() =>
        {
            // If several releases were posted, or the painter was cancelled in between, only the
            // first queued call still finds a format and applies it.
            if (_formatPainter == null) return;   // bereits zurückgesetzt
            _formatPainter = null;
            Editor.RemoveHandler(InputElement.PointerReleasedEvent, ApplyFormatPainterOnRelease);
            Run(() => Editor.ApplyCapturedFormat(src));
            SetStatus("Format übertragen.");
            UpdateFormatUi();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Also clears the status hint and updates the painter button.
    /// </summary>
    private void CancelFormatPainter()
    {
        _formatPainter = null;
        Editor.RemoveHandler(InputElement.PointerReleasedEvent, ApplyFormatPainterOnRelease);
        SetStatus("");
        UpdateFormatUi();
    }

    // ---------------------------------------------------------------- Hilfen

    internal static TextBox MultiLineBox(string text) => new TextBox { Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56 };

    /// <summary>
    /// The enum's integer value is used as the index into Links, Zentriert, Rechts.
    /// </summary>
    internal static ComboBox AlignBox(HeaderFooterAlign a)
    {
        var c = new ComboBox { ItemsSource = new[] { "Links", "Zentriert", "Rechts" }, SelectedIndex = (int)a };
        c.MinWidth = 140;
        return c;
    }

    /// <summary>
    /// Shows a DIP value in centimetres (DIP → mm → /10) with two decimals, in the range 0 to 10 cm
    /// and steps of 0.1.
    /// </summary>
    internal static NumericUpDown CmBox(double dip) =>
        Number(Units.DipToMm(dip) / 10.0, 0, 10, 0.1, "0.00");

    internal static TextBox TextField(string t) => new TextBox { Text = t };

    // Schmale Breite: Beschriftung am Knopf weglassen (Tooltip bleibt)
    private string? StartLabel(string s) => _compact ? null : s;
    /// <summary>
    /// Each tab has its own label helper, all using the same compact rule.
    /// </summary>
    private string? InsertLabel(string s) => _compact ? null : s;
    private string? LayoutLabel(string s) => _compact ? null : s;
    private string? ViewLabel(string s) => _compact ? null : s;
}

/*
 * Builds the modal dialogs of the main view in code: header and footer text, page size and
 * margins, document metadata, word counts and the formatting sheet, plus starting a new document
 * after asking about unsaved changes. Most dialogs read current values from Editor.Settings, build
 * an Avalonia panel, await Dialogs.ShowAsync and write edits back in one Editor.EditSettings
 * callback only when button index 0 was chosen. The formatting sheet instead changes the editor at
 * once from each control while it stays open. NewAsync must run ConfirmDiscardAsync before
 * NewDocument, because NewDocument replaces the content without asking.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Material.Icons;
using Neo.Ui;
using RalsaTia.App.Editor;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;
using RalsaTia.App.Services;

namespace RalsaTia.App;

public sealed partial class MainView : UserControl
{
    // ---------------------------------------------------------------- page setup

    private async Task EditHeaderFooterAsync()
    {
        var s = Editor.Settings;
        var panel = new StackPanel { Spacing = 2, MinWidth = 340 };
        var header = MultiLineBox(s.HeaderText);
        var headerAlign = AlignBox(s.HeaderAlign);
        var footer = MultiLineBox(s.FooterText);
        var footerAlign = AlignBox(s.FooterAlign);
        // Remembers which text box last had focus so the placeholder buttons insert there; it
        // starts as the footer, so tokens go to the footer before either box has been focused.
        TextBox last = footer;
        header.GotFocus += (_, _) => last = header;
        footer.GotFocus += (_, _) => last = footer;

        panel.Children.Add(Label("Kopfzeile"));
        panel.Children.Add(header);
        panel.Children.Add(headerAlign);
        panel.Children.Add(Label("Fußzeile"));
        panel.Children.Add(footer);
        panel.Children.Add(footerAlign);

        var tokens = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var placeholders = new (string Label, string Token)[]
        {
            ("Seite", "{SEITE}"),
            ("Seitenzahl gesamt", "{SEITEN}"),
            ("Datum", "{DATUM}"),
            ("Dateiname", "{DATEI}")
        };
        foreach (var (label, token) in placeholders)
        {
            var b = UiKit.Ghost("+ " + label, () =>
            {
                var target = last ?? footer;
                int caret = target.CaretIndex;
                // The caret is clamped to the text length before inserting; with text "Seite " and
                // caret 6 the result is "Seite {SEITE}".
                target.Text = (target.Text ?? "").Insert(Math.Clamp(caret, 0, (target.Text ?? "").Length), token);
                // The caret moves past the inserted token, so caret 6 plus the 7 characters of
                // "{SEITE}" becomes 13 and a second click appends after it.
                target.CaretIndex = caret + token.Length;
            });
            b.Margin = new Thickness(0, 0, 6, 6);
            tokens.Children.Add(b);
        }
        panel.Children.Add(tokens);
        panel.Children.Add(new TextBlock
        {
            Text = "Platzhalter werden beim Anzeigen, Drucken und im PDF ersetzt.",
            Classes = { "mute" },
            FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        // ShowAsync returns the index of the chosen button; anything other than 0 leaves the
        // settings untouched.
        if (await Dialogs.ShowAsync("Kopf- und Fußzeile", panel,
            new[] { "Übernehmen", "Abbrechen" }) != 0) return;
        Editor.EditSettings(x =>
        {
            // Carriage returns are removed so only \n separates lines, and blank lines at the
            // start and end are trimmed while inner blank lines stay; "\r\nA\r\n" becomes "A".
            x.HeaderText = (header.Text ?? "").Replace("\r", "").Trim('\n');
            x.FooterText = (footer.Text ?? "").Replace("\r", "").Trim('\n');
            // Math.Max maps an unselected box (index -1) to enum value 0; otherwise the index is
            // cast straight to HeaderFooterAlign.
            x.HeaderAlign = (HeaderFooterAlign)Math.Max(0, headerAlign.SelectedIndex);
            x.FooterAlign = (HeaderFooterAlign)Math.Max(0, footerAlign.SelectedIndex);
        });
    }

    /// <summary>
    /// Paper format, orientation and margins are combined on one page.
    /// The size is picked first, then width and height can also be typed directly;
    /// choosing a paper size fills in the dimensions.
    /// </summary>
    private async Task PageSetupAsync()
    {
        var d = Editor.Settings;
        var panel = new StackPanel { Spacing = 2 };
        // The list is every PaperSizes name followed by "Benutzerdefiniert", so the custom entry
        // sits at index PaperSizes.Length.
        var sizes = PaperSizes.Select(p => p.Item1).Append("Benutzerdefiniert").ToList();
        var size = new ComboBox { ItemsSource = sizes, MinWidth = 220 };

        // The stored page size is already swapped for landscape, so it is swapped back here to
        // compare against the presets; a landscape page stored as 297 × 210 mm gives wMm 210 and
        // hMm 297.
        double wMm = Units.DipToMm(d.Landscape ? d.PageHeight : d.PageWidth);
        double hMm = Units.DipToMm(d.Landscape ? d.PageWidth : d.PageHeight);
        // A preset matches only when both dimensions lie within 0.5 mm of its millimetre values;
        // with no match the custom entry is selected.
        int match = Array.FindIndex(PaperSizes,
            p => Math.Abs(p.Item2 - wMm) < 0.5 && Math.Abs(p.Item3 - hMm) < 0.5);
        size.SelectedIndex = match >= 0 ? match : PaperSizes.Length;

        // The fields edit centimetres, so the millimetre values are divided by 10.
        var width = Number(wMm / 10, 5, 120, 0.1, "0.0");
        var height = Number(hMm / 10, 5, 120, 0.1, "0.0");
        // Choosing a preset overwrites the width and height fields, while choosing the custom
        // entry returns early and keeps what was typed; typing a size does not move the selection
        // back to custom.
        size.SelectionChanged += (_, _) =>
        {
            int i = size.SelectedIndex;
            if (i < 0 || i >= PaperSizes.Length) return;
            width.Value = (decimal)PaperSizes[i].Item2 / 10;
            height.Value = (decimal)PaperSizes[i].Item3 / 10;
        };
        var orient = new ComboBox
        {
            ItemsSource = new[]
            {
                "Hochformat",
                "Querformat"
            },
            SelectedIndex = d.Landscape ? 1 : 0,
            MinWidth = 220
        };
        var ml = CmBox(d.MarginLeft);
        var mr = CmBox(d.MarginRight);
        var mt = CmBox(d.MarginTop);
        var mb = CmBox(d.MarginBottom);

        panel.Children.Add(Label("Papierformat"));
        panel.Children.Add(size);
        var dims = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        var w = new StackPanel(); w.Children.Add(Label("Breite (cm)")); w.Children.Add(width);
        var h = new StackPanel(); h.Children.Add(Label("Höhe (cm)")); h.Children.Add(height);
        dims.Children.Add(w);
        dims.Children.Add(h);
        panel.Children.Add(dims);
        panel.Children.Add(Label("Ausrichtung"));
        panel.Children.Add(orient);
        panel.Children.Add(Label("Seitenränder (cm)"));
        var margins = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        Cell("Oben", mt, 0, 0);
        Cell("Unten", mb, 0, 1);
        Cell("Links", ml, 1, 0);
        Cell("Rechts", mr, 1, 1);
        panel.Children.Add(margins);

        if (await Dialogs.ShowAsync("Seite einrichten", new ScrollViewer { Content = panel, MaxHeight = 560 },
            new[] { "Übernehmen", "Abbrechen" }) != 0) return;

        // Values are edited in centimetres; the document stores device-independent units.
        double pageWidth = Units.CmToDip((double)(width.Value ?? 21m));
        // An empty field falls back to 21 × 29.7 cm.
        double pageHeight = Units.CmToDip((double)(height.Value ?? 29.7m));
        // Orientation is not stored as a separate size; the portrait-style width and height are
        // swapped below when landscape is chosen, so 21 × 29.7 cm landscape is stored as 29.7 cm
        // wide and 21 cm high.
        bool landscape = orient.SelectedIndex == 1;
        Editor.EditSettings(x =>
        {
            x.PageWidth = landscape ? pageHeight : pageWidth;
            x.PageHeight = landscape ? pageWidth : pageHeight;
            x.MarginLeft = MarginDip(ml.Value, x.MarginLeft);
            x.MarginRight = MarginDip(mr.Value, x.MarginRight);
            x.MarginTop = MarginDip(mt.Value, x.MarginTop);
            x.MarginBottom = MarginDip(mb.Value, x.MarginBottom);
        });

        // An empty margin field keeps the current margin instead of setting it to zero.
        static double MarginDip(decimal? cm, double current)
            => cm is { } value ? Units.CmToDip((double)value) : current;

        // Top and bottom share the first logical row and left and right the second, each in its
        // own column.
        void Cell(string text, Control box, int row, int column)
        {
            var label = Label(text);
            // Every logical row uses two grid rows, the label on the even one and the box below
            // it, so logical row 1 lands in grid rows 2 and 3, matching the four row definitions.
            Grid.SetRow(label, row * 2);
            Grid.SetColumn(label, column);
            Grid.SetRow(box, row * 2 + 1);
            Grid.SetColumn(box, column);
            margins.Children.Add(label);
            margins.Children.Add(box);
        }
    }

    // ----------------------------------------------------------- document properties

    private async Task EditPropertiesAsync()
    {
        HideBackstage();
        var s = Editor.Settings;
        var panel = new StackPanel { Spacing = 2, MinWidth = 320 };
        var title = TextField(s.Title);
        // An empty document author falls back to the application-wide author name.
        var author = TextField(s.Author.Length > 0 ? s.Author : _settings.AuthorName);
        var subject = TextField(s.Subject);
        var keywords = TextField(s.Keywords);
        panel.Children.Add(Label("Titel"));
        panel.Children.Add(title);
        panel.Children.Add(Label("Autor"));
        panel.Children.Add(author);
        panel.Children.Add(Label("Betreff"));
        panel.Children.Add(subject);
        panel.Children.Add(Label("Stichwörter"));
        panel.Children.Add(keywords);

        if (await Dialogs.ShowAsync("Dokumenteigenschaften", panel,
            new[] { "Übernehmen", "Abbrechen" }) != 0) return;
        Editor.EditSettings(x =>
        {
            x.Title = title.Text?.Trim() ?? "";
            x.Author = author.Text?.Trim() ?? "";
            x.Subject = subject.Text?.Trim() ?? "";
            x.Keywords = keywords.Text?.Trim() ?? "";
        });
        // Only a non-blank author replaces the saved default, so clearing the field does not erase
        // it; the setting is saved immediately.
        if ((author.Text ?? "").Trim().Length > 0)
        {
            // Typing an author here also becomes the default for new documents.
            _settings.AuthorName = author.Text!.Trim();
            _settings.Save();
        }
    }

    // ---------------------------------------------------------------- statistics

    private async Task ShowWordCountAsync()
    {
        var (words, chars, noSpaces, paras, pages) = Editor.Statistics();
        string selInfo = "";
        if (Editor.HasSelection)
        {
            var selText = Editor.SelectedText();
            // A null separator array splits on any whitespace, and RemoveEmptyEntries makes runs
            // of whitespace count once, so "a  b\nc" gives 3 words.
            int selWords = selText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            // Only \n is removed before counting, so spaces and tabs in the selection count as
            // characters; "ab\ncd" counts 4.
            selInfo = $"\n\nMarkierung: {selWords:N0} Wörter, {selText.Replace("\n", "").Length:N0} Zeichen";
        }
        await Dialogs.MessageAsync("Wörter zählen",
            $"Seiten: {pages:N0}\nWörter: {words:N0}\nZeichen (mit Leerzeichen): {chars:N0}\nZeichen (ohne Leerzeichen): {noSpaces:N0}\nAbsätze: {paras:N0}" + selInfo,
            DialogKind.Info);
    }

    // ------------------------------------------------------------- format dialog

    /// <summary>
    /// The formatting dialog: a readout of the selection plus buttons for style,
    /// weight and alignment. It stays open while formatting so several properties
    /// can be applied in a row.
    /// </summary>
    private async Task ShowFormatSheetAsync()
    {
        // The format is read once when the dialog opens; the on state of the toggle buttons below
        // reflects that snapshot and this code does not refresh it.
        var format = Editor.CurrentFormat();
        var panel = new StackPanel { Spacing = 4 };

        panel.Children.Add(Label("Formatvorlage"));
        var styles = new WrapPanel();
        foreach (var style in FlowFactory.Styles)
        {
            var b = UiKit.Ghost(style.Name, () =>
            {
                Editor.SetStyle(style.Id);
                FocusEditor();
            });
            b.Margin = new Thickness(0, 0, 6, 6);
            styles.Children.Add(b);
        }
        panel.Children.Add(styles);

        panel.Children.Add(Label("Schrift"));
        var family = new ComboBox { ItemsSource = FontMap.Available(), MinWidth = 200 };
        // The current family is matched case-insensitively; when it is not among the available
        // fonts nothing is selected, and since the handler is attached afterwards the initial
        // selection does not call SetFontFamily.
        family.SelectedItem = FontMap.Available().FirstOrDefault(
            f => string.Equals(f, format.Family, StringComparison.OrdinalIgnoreCase));
        family.SelectionChanged += (_, _) =>
        {
            if (family.SelectedItem is string f)
                Editor.SetFontFamily(f);
            FocusEditor();
        };
        var size = new ComboBox
        {
            ItemsSource = FontSizes.Select(x => x.ToString(CultureInfo.CurrentCulture)).ToList(),
            MinWidth = 90
        };
        // format.Size is in DIPs; it is converted to points and rounded to the nearest half point,
        // so 11.2 pt gives Math.Round(22.4) / 2 = 11, and the box shows it only if that string
        // equals a FontSizes entry in the same culture.
        size.SelectedItem = (Math.Round(Units.DipToPoints(format.Size) * 2) / 2)
            .ToString(CultureInfo.CurrentCulture);
        size.SelectionChanged += (_, _) =>
        {
            // Parsing uses the current culture, matching how the entries were formatted, so a
            // German "10,5" reads as 10.5 points.
            if (size.SelectedItem is string t && double.TryParse(t,
                NumberStyles.Float, CultureInfo.CurrentCulture, out double pt) && pt > 0)
                Editor.SetFontSize(pt);
            FocusEditor();
        };
        var fonts = new WrapPanel();
        fonts.Children.Add(family);
        size.Margin = new Thickness(8, 0, 0, 0);
        fonts.Children.Add(size);
        panel.Children.Add(fonts);

        var toggles = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        Toggle(MaterialIconKind.FormatBold, "Fett", format.Bold, Editor.ToggleBold);
        Toggle(MaterialIconKind.FormatItalic, "Kursiv", format.Italic, Editor.ToggleItalic);
        Toggle(MaterialIconKind.FormatUnderline, "Unterstrichen", format.Underline, Editor.ToggleUnderline);
        Toggle(MaterialIconKind.FormatStrikethrough, "Durchgestrichen", format.Strike, Editor.ToggleStrike);
        Toggle(MaterialIconKind.FormatSuperscript, "Hochgestellt",
            format.Baseline == System.Windows.BaselineAlignment.Superscript, () =>
                Editor.ToggleBaseline(System.Windows.BaselineAlignment.Superscript));
        Toggle(MaterialIconKind.FormatSubscript, "Tiefgestellt",
            format.Baseline == System.Windows.BaselineAlignment.Subscript, () =>
                Editor.ToggleBaseline(System.Windows.BaselineAlignment.Subscript));
        // The pickers need the button itself, which the constructor's action cannot reference
        // because the variable is not yet assigned, so the real handler is attached through Click
        // afterwards.
        var color = UiKit.Tool(MaterialIconKind.FormatColorText, "Schriftfarbe", () => { });
        color.Click += (_, _) => PickFontColor(color);
        var hl = UiKit.Tool(MaterialIconKind.FormatColorHighlight, "Hervorhebung", () => { });
        hl.Click += (_, _) => PickHighlight(hl);
        toggles.Children.Add(color);
        toggles.Children.Add(hl);
        toggles.Children.Add(UiKit.Tool(MaterialIconKind.FormatClear, "Formatierung löschen", Editor.ClearFormatting));
        panel.Children.Add(toggles);

        panel.Children.Add(Label("Absatz"));
        var align = new WrapPanel();
        // The caret paragraph is captured once; the paragraph buttons do nothing when the caret
        // had no paragraph when the dialog opened, and their highlighted state is not refreshed
        // while it stays open.
        var p = Editor.Caret.Para;
        AlignButton(MaterialIconKind.FormatAlignLeft, "Links", System.Windows.TextAlignment.Left);
        AlignButton(MaterialIconKind.FormatAlignCenter, "Zentriert", System.Windows.TextAlignment.Center);
        AlignButton(MaterialIconKind.FormatAlignRight, "Rechts", System.Windows.TextAlignment.Right);
        AlignButton(MaterialIconKind.FormatAlignJustify, "Blocksatz", System.Windows.TextAlignment.Justify);
        align.Children.Add(UiKit.Tool(MaterialIconKind.FormatListBulleted, "Aufzählung", () =>
        {
            if (p is null) return;
            Editor.ToggleList(System.Windows.TextMarkerStyle.Disc);
            UpdateFormatUi();
        }));
        align.Children.Add(UiKit.Tool(MaterialIconKind.FormatListNumbered, "Nummerierung", () =>
        {
            if (p is null) return;
            Editor.ToggleList(System.Windows.TextMarkerStyle.Decimal);
            UpdateFormatUi();
        }));
        align.Children.Add(UiKit.Tool(MaterialIconKind.FormatIndentDecrease, "Einzug verkleinern",
            () => Editor.ChangeIndent(-1)));
        align.Children.Add(UiKit.Tool(MaterialIconKind.FormatIndentIncrease, "Einzug vergrößern",
            () => Editor.ChangeIndent(1)));
        panel.Children.Add(align);

        var spacing = new ComboBox
        {
            ItemsSource = new[] { "Zeilenabstand 1,0", "1,15", "1,5", "2,0" },
            MinWidth = 200
        };
        // NaN means the paragraph has no explicit line height, shown as single spacing.
        double lineHeight = p?.LineHeight ?? double.NaN;
        int spacingIndex;
        if (double.IsNaN(lineHeight))
        {
            spacingIndex = 0;
        }
        else
        {
            // Line height is compared with FontSize × 1.17 as a single-spaced line, with cut-offs
            // between the four choices; FontSize 12 and LineHeight 21 give 21 / 14.04 ≈ 1.50,
            // index 2 ("1,5").
            double ratio = lineHeight / (p.FontSize * 1.17);
            spacingIndex = ratio < 1.07 ? 0 : ratio < 1.3 ? 1 : ratio < 1.75 ? 2 : 3;
        }
        // The index is set before the handler is attached, so showing the current spacing does not
        // apply it again.
        spacing.SelectedIndex = spacingIndex;
        spacing.SelectionChanged += (_, _) =>
        {
            if (p is null || spacing.SelectedIndex < 0) return;
            // The multipliers are in the same order as the combo box items.
            Editor.SetLineSpacing(new[] { 1.0, 1.15, 1.5, 2.0 }[spacing.SelectedIndex]);
            UpdateFormatUi();
        };
        panel.Children.Add(spacing);

        // The single "Fertig" button only closes the sheet, since every change was already
        // applied; focus then returns to the editor.
        await Dialogs.ShowAsync("Formatierung", new ScrollViewer { Content = panel, MaxHeight = 560 },
            new[] { "Fertig" }, 0, 0, null, null, 480);
        FocusEditor();

        // The on flag marks the button as active according to the snapshot taken when the dialog
        // opened.
        void Toggle(MaterialIconKind kind, string tip, bool on, Action action)
        {
            toggles.Children.Add(UiKit.Tool(kind, tip, action, null, on));
        }

        void AlignButton(MaterialIconKind kind, string tip, System.Windows.TextAlignment alignment)
        {
            align.Children.Add(UiKit.Tool(kind, tip, () =>
            {
                if (p is null) return;
                Editor.SetAlignment(alignment);
                UpdateFormatUi();
            }, null, p?.TextAlignment == alignment));
        }
    }

    // ----------------------------------------------------------------- file: shell

    private IStorageProvider? Storage => TopLevel.GetTopLevel(this)?.StorageProvider;

    /// <summary>Discards the current contents and starts a blank, unsaved document, optionally from a template.</summary>
    private void NewDocument(string? template = null)
    {
        // New document settings take the application's default author name.
        var settings = new DocumentSettings { Author = _settings.AuthorName };
        var doc = template is null ? FlowFactory.CreateDocument(settings) : Templates.Create(template, settings, _settings.AuthorName);
        // Guarantees at least one paragraph even when the factory or template returns an empty
        // document.
        if (doc.Blocks.Count == 0) doc.Blocks.Add(FlowFactory.CreateParagraph(settings));
        // Clearing the location leaves the document without a file path, so it counts as unsaved.
        _location = null;
        // Unknown template keys and a null template both get the generic default name.
        _docName = template switch
        {
            "letter" => "Brief.docx",
            "report" => "Bericht.docx",
            "minutes" => "Protokoll.docx",
            "cv" => "Lebenslauf.docx",
            _ => "Dokument1.docx"
        };
        Editor.Load(doc, settings, Path.GetFileNameWithoutExtension(_docName));
        _warningBar.IsVisible = false;
        UpdateTitle();
        UpdateUndoButtons();
        ScheduleStats();
        // Only template documents get the hint about replacing bracketed placeholders.
        if (template is not null) SetStatus("Vorlage geladen: Platzhalter in [Klammern] ersetzen.");
    }

    private async Task NewAsync(string? template = null)
    {
        HideBackstage();
        // Cancelling the save prompt leaves the current document in place.
        if (!await ConfirmDiscardAsync()) return;
        NewDocument(template);
        FocusEditor();
    }

    /// <summary>
    /// Returns true when the caller may replace the document: nothing modified, saved successfully,
    /// or changes discarded.
    /// </summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        if (!Editor.IsModified) return true;
        var choice = await Dialogs.MessageAsync("Änderungen speichern?",
            "Möchten Sie die Änderungen an „" + _docName + "“ speichern?", DialogKind.Question,
            new[]
            {
                "Speichern",
                "Nicht speichern",
                "Abbrechen"
            });
        // "Speichern" proceeds only if saving reports success; "Nicht speichern" proceeds, and
        // "Abbrechen" or any other result stops.
        if (choice == 0) return await SaveDocumentAsync(false);
        return choice == 1;
    }
}

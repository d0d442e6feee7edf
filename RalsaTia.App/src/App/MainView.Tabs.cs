/*
 * Builds the two ribbon tabs of the main view: the start tab holds clipboard, font, character,
 * paragraph, style and search commands, and the insert tab holds tables, media, breaks, symbols,
 * dates and page numbers. Most button actions hand an Editor call to Run. The paste, cut, copy and
 * select-all actions call Editor directly, and dialog actions start async methods whose tasks the
 * lambdas discard. The start tab stores its toggles, boxes and colour bars in fields of the
 * partial class, and _compact decides whether the font and style boxes are created at all. The
 * colour pickers write chosen colours into _settings, save them and call UpdateColorBars so the
 * bars under the split buttons follow the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Material.Icons;
using Neo.Ui;
using RalsaTia.App.Controls;
using RalsaTia.App.Editor;
using RalsaTia.Core.Model;

namespace RalsaTia.App;

public sealed partial class MainView
{
    /// <summary>
    /// Builds the start tab. In compact layout the font and style boxes are replaced by a format
    /// sheet and a style menu, and the paste and search labels are dropped.
    /// </summary>
    private Control BuildStartTab()
    {
        // In compact layout IconLabel gets a null label, so the paste button shows only its icon,
        // while the tooltip still names the shortcut.
        var paste = new Button
        {
            Content = UiKit.IconLabel(MaterialIconKind.ContentPaste, _compact ? null : "Einfügen"),
        };
        paste.Classes.Add("tool");
        ToolTip.SetTip(paste, "Einfügen (Strg+V)");
        paste.Click += (_, _) =>
        {
            // The paste is not awaited, so focus returns to the editor before the paste finishes.
            // false keeps the source formatting, and true takes only the text.
            _ = Editor.PasteAsync(false);
            FocusEditor();
        };

        // The chevron menu offers both paste modes. Unlike the main paste button, its items do not
        // return focus to the editor afterwards.
        var pasteOptions = Menu(
            MaterialIconKind.ChevronDown,
            "Einfügen-Optionen",
            "",
            items: new (string, Action)[]
            {
                ("Mit Formatierung einfügen", () => _ = Editor.PasteAsync(false)),
                ("Nur den Text übernehmen", () => _ = Editor.PasteAsync(true)),
            });

        // The painter toggle calls OnFormatPainter directly instead of going through Run like the
        // character toggles, and it is kept in a field.
        FormatPainterButton = UiKit.Toggle(
            MaterialIconKind.FormatPaint, "Format übertragen", OnFormatPainter);

        // Cut and copy discard their tasks like paste does, but these buttons do not move focus
        // back to the editor.
        var clipboard = Strip(
            paste,
            pasteOptions,
            UiKit.Tool(MaterialIconKind.ContentCut, "Ausschneiden (Strg+X)", () => _ = Editor.CutAsync()),
            UiKit.Tool(MaterialIconKind.ContentCopy, "Kopieren (Strg+C)", () => _ = Editor.CopyAsync()),
            FormatPainterButton);

        // The font strip starts empty and is filled step by step because its content depends on
        // _compact. The grow and shrink buttons are added in both layouts.
        var font = Strip();
        font.Spacing = 4;
        if (!_compact)
        {
            // With StartsWith filtering and a minimum prefix of 1, suggestions appear once one
            // character is typed and list only names beginning with the typed text. For example,
            // typing "Ar" lists names that start with Ar.
            FontFamilyBox = new AutoCompleteBox
            {
                Width = 150,
                FilterMode = AutoCompleteFilterMode.StartsWith,
                MinimumPrefixLength = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(FontFamilyBox, "Schriftart");
            FontFamilyBox.ItemsSource = FontMap.Available();
            FontFamilyBox.KeyDown += (_, e) =>
            {
                // Other keys fall through unhandled, so normal typing in the box keeps working.
                if (e.Key != global::Avalonia.Input.Key.Enter)
                {
                    return;
                }

                // Enter applies whatever name was typed, even one missing from the list. Blank
                // input is ignored, but Enter is still marked handled so it never reaches the
                // editor.
                var name = (FontFamilyBox.Text ?? "").Trim();
                if (name.Length > 0)
                {
                    Run(() => Editor.SetFontFamily(name));
                }

                e.Handled = true;
            };
            // Choosing from the list applies on close rather than on every selection change, so
            // browsing the drop-down does not reformat the text.
            FontFamilyBox.DropDownClosed += (_, _) =>
            {
                // _updatingUi is set while the toolbar mirrors the caret format. Without this
                // check, syncing the box would write a font back into the document. Closing the
                // list on the font already in use does nothing, and the comparison ignores case.
                if (_updatingUi || FontFamilyBox.SelectedItem is not string name)
                {
                    return;
                }

                if (!name.Equals(FontMap.PrimaryName(Editor.CurrentFormat().Family), StringComparison.OrdinalIgnoreCase))
                {
                    Run(() => Editor.SetFontFamily(name));
                }
            };

            // Sizes are formatted with the current culture and parsed back below with the same
            // culture, so the round trip holds. Under a German culture, a size such as 10.5 shows
            // as "10,5" and still parses to 10.5.
            FontSizeBox = new ComboBox
            {
                Width = 72,
                ItemsSource = FontSizes.Select(s => s.ToString(global::System.Globalization.CultureInfo.CurrentCulture)).ToList(),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(FontSizeBox, "Schriftgrad");
            FontSizeBox.SelectionChanged += (_, _) =>
            {
                // The same _updatingUi guard as the font list keeps toolbar syncing from writing a
                // size into the document.
                if (_updatingUi || FontSizeBox.SelectedItem is not string hit)
                {
                    return;
                }

                // If parsing fails, nothing is applied and no exception is thrown.
                if (double.TryParse(hit, global::System.Globalization.NumberStyles.Float,
                        global::System.Globalization.CultureInfo.CurrentCulture, out var size))
                {
                    Run(() => Editor.SetFontSize(size));
                }
            };
            font.Children.Add(FontFamilyBox);
            font.Children.Add(FontSizeBox);
        }
        else
        {
            // In compact layout these fields hold null despite their non-nullable type. Any code
            // that reads them must check _compact first.
            FontFamilyBox = null!;
            FontSizeBox = null!;
            // In compact layout, the format sheet stands in for both font boxes, and its task is
            // discarded by the lambda.
            font.Children.Add(UiKit.Tool(MaterialIconKind.FormatFont, "Schrift …", () => ShowFormatSheetAsync()));
        }
        // Only the direction is chosen here, +1 to grow and -1 to shrink, and StepFontSize works
        // out the new size.
        font.Children.Add(UiKit.Tool(MaterialIconKind.FormatFontSizeIncrease, "Schrift vergrößern (Strg+Umschalt+>)",
            () => Run(() => Editor.StepFontSize(1))));
        font.Children.Add(UiKit.Tool(MaterialIconKind.FormatFontSizeDecrease, "Schrift verkleinern (Strg+Umschalt+<)",
            () => Run(() => Editor.StepFontSize(-1))));

        BoldButton = UiKit.Toggle(MaterialIconKind.FormatBold, "Fett (Strg+B)", () => Run(Editor.ToggleBold));
        ItalicButton = UiKit.Toggle(MaterialIconKind.FormatItalic, "Kursiv (Strg+I)", () => Run(Editor.ToggleItalic));
        UnderlineButton = UiKit.Toggle(MaterialIconKind.FormatUnderline, "Unterstrichen (Strg+U)", () => Run(Editor.ToggleUnderline));
        StrikeButton = UiKit.Toggle(MaterialIconKind.FormatStrikethroughVariant, "Durchgestrichen", () => Run(Editor.ToggleStrike));
        // Superscript and subscript share ToggleBaseline and differ only in the BaselineAlignment
        // value they pass.
        SuperButton = UiKit.Toggle(MaterialIconKind.FormatSuperscript, "Hochgestellt (Strg+Umschalt++)",
            () => Run(() => Editor.ToggleBaseline(System.Windows.BaselineAlignment.Superscript)));
        SubButton = UiKit.Toggle(MaterialIconKind.FormatSubscript, "Tiefgestellt (Strg+#)",
            () => Run(() => Editor.ToggleBaseline(System.Windows.BaselineAlignment.Subscript)));

        // apply reads _settings.FontColor when clicked, not when the tab is built, so it repeats
        // the most recently picked colour. pick receives the control to anchor the palette on.
        var fontColor = ColorSplit(
            MaterialIconKind.FormatColorText, "Schriftfarbe",
            apply: () => Run(() => Editor.SetFontColor(_settings.FontColor)),
            pick: PickFontColor,
            out var fcBar);
        // The bar is kept in a field so UpdateColorBars can repaint it when the saved colour
        // changes.
        FontColorBar = fcBar;

        var highlight = ColorSplit(
            MaterialIconKind.FormatColorHighlight, "Texthervorhebung",
            apply: () => Run(() => Editor.SetHighlight(_settings.HighlightColor)),
            pick: PickHighlight,
            out var hlBar);
        HighlightBar = hlBar;

        var clear = UiKit.Tool(MaterialIconKind.FormatClear, "Formatierung löschen", () => Run(Editor.ClearFormatting));

        var characters = Strip(
            BoldButton, ItalicButton, UnderlineButton, StrikeButton,
            SuperButton, SubButton, fontColor, highlight, clear);

        // Bullets and numbering use Disc and Decimal, the same styles as the first entry of each
        // group in the list-kind menu below.
        BulletsButton = UiKit.Toggle(MaterialIconKind.FormatListBulleted, "Aufzählung",
            () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.Disc)));
        NumberingButton = UiKit.Toggle(MaterialIconKind.FormatListNumbered, "Nummerierung",
            () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.Decimal)));
        // Every list-kind entry goes through ToggleList, the same call the two list buttons use.
        var listKinds = Menu(MaterialIconKind.FormatListBulletedType, "Listenart", "",
            items:
            [
                ("• Punkt", () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.Disc))),
                ("◦ Kreis", () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.Circle))),
                ("▪ Quadrat", () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.Square))),
                ("-", null!),
                ("1. 2. 3.", () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.Decimal))),
                ("a) b) c)", () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.LowerLatin))),
                ("A. B. C.", () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.UpperLatin))),
                ("i. ii. iii.", () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.LowerRoman))),
                ("I. II. III.", () => Run(() => Editor.ToggleList(System.Windows.TextMarkerStyle.UpperRoman))),
            ]);

        AlignLeftButton = UiKit.Toggle(MaterialIconKind.FormatAlignLeft, "Linksbündig (Strg+L)",
            () => Run(() => Editor.SetAlignment(global::System.Windows.TextAlignment.Left)));
        AlignCenterButton = UiKit.Toggle(MaterialIconKind.FormatAlignCenter, "Zentriert (Strg+E)",
            () => Run(() => Editor.SetAlignment(global::System.Windows.TextAlignment.Center)));
        AlignRightButton = UiKit.Toggle(MaterialIconKind.FormatAlignRight, "Rechtsbündig (Strg+R)",
            () => Run(() => Editor.SetAlignment(global::System.Windows.TextAlignment.Right)));
        AlignJustifyButton = UiKit.Toggle(MaterialIconKind.FormatAlignJustify, "Blocksatz (Strg+J)",
            () => Run(() => Editor.SetAlignment(global::System.Windows.TextAlignment.Justify)));

        // Line spacing entries pass a factor such as 1.15. Paragraph spacing entries pass points
        // for one side and null for the other, so the 12 pt entry calls SetSpacing(12, null).
        var spacing = Menu(MaterialIconKind.FormatLineSpacing, "Zeilen- und Absatzabstand", "",
            items:
            [
                ("Zeilenabstand 1,0", () => Run(() => Editor.SetLineSpacing(1.0))),
                ("Zeilenabstand 1,15", () => Run(() => Editor.SetLineSpacing(1.15))),
                ("Zeilenabstand 1,5", () => Run(() => Editor.SetLineSpacing(1.5))),
                ("Zeilenabstand 2,0", () => Run(() => Editor.SetLineSpacing(2.0))),
                ("-", null!),
                ("Abstand vor dem Absatz: 0 pt", () => Run(() => Editor.SetSpacing(0, null))),
                ("Abstand vor dem Absatz: 12 pt", () => Run(() => Editor.SetSpacing(12, null))),
                ("Abstand nach dem Absatz: 0 pt", () => Run(() => Editor.SetSpacing(null, 0))),
                ("Abstand nach dem Absatz: 8 pt", () => Run(() => Editor.SetSpacing(null, 8))),
            ]);

        // The main shading button always applies the fixed value 0xE7EEF9, which is also the
        // colour UpdateColorBars paints on the shading bar. A picked shade changes neither.
        var shading = ColorSplit(
            MaterialIconKind.FormatColorFill, "Absatzschattierung",
            apply: () => Run(() => Editor.SetParagraphShading(0xE7EEF9)),
            pick: PickShading,
            out var shadingBar);
        ShadingBar = shadingBar;
        // Both border entries call ToggleParagraphBorder, with false for the line under the
        // paragraph and true for the full frame.
        var borders = Menu(MaterialIconKind.BorderAll, "Rahmenlinie", "",
            items:
            [
                ("Linie unter dem Absatz", () => Run(() => Editor.ToggleParagraphBorder(false))),
                ("Rahmen um den Absatz", () => Run(() => Editor.ToggleParagraphBorder(true))),
            ]);

        var paragraph = Strip(
            BulletsButton, NumberingButton, listKinds,
            UiKit.Tool(MaterialIconKind.FormatIndentDecrease, "Einzug verkleinern", () => Run(() => Editor.ChangeIndent(-1))),
            UiKit.Tool(MaterialIconKind.FormatIndentIncrease, "Einzug vergrößern", () => Run(() => Editor.ChangeIndent(1))),
            AlignLeftButton, AlignCenterButton, AlignRightButton, AlignJustifyButton,
            spacing, shading, borders);

        var styles = Strip();
        if (!_compact)
        {
            // The list holds only style names, so a choice is turned back into an id by looking
            // the name up again.
            StyleBox = new ComboBox
            {
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center,
                ItemsSource = FlowFactory.Styles.Select(s => s.Name).ToList(),
            };
            ToolTip.SetTip(StyleBox, "Formatvorlage");
            StyleBox.SelectionChanged += (_, _) =>
            {
                // The guard matches the font boxes, so mirroring the caret style into the box does
                // not reapply that style.
                if (_updatingUi || StyleBox.SelectedItem is not string name)
                {
                    return;
                }

                // Styles are matched by display name. If two styles share a name, the first one
                // wins.
                var def = FlowFactory.Styles.FirstOrDefault(s => s.Name == name);
                if (def is not null)
                {
                    Run(() => Editor.SetStyle(def.Id));
                }
            };
            styles.Children.Add(StyleBox);
        }
        else
        {
            StyleBox = null!;
            var items = new List<(string Header, Action? Run)>();
            foreach (var style in FlowFactory.Styles)
            {
                // Copying Id into a local gives each menu action its own style id to capture.
                var id = style.Id;
                items.Add((style.Name, () => Run(() => Editor.SetStyle(id))));
            }

            styles.Children.Add(Menu(MaterialIconKind.FormatTitle, "Formatvorlage", "", items: items.ToArray()));
        }
        // These ids must match style ids in FlowFactory.Styles. They are passed as literals, not
        // looked up.
        styles.Children.Add(UiKit.Tool(MaterialIconKind.FormatHeader1, "Überschrift 1",
            () => Run(() => Editor.SetStyle("Heading1"))));
        styles.Children.Add(UiKit.Tool(MaterialIconKind.FormatHeader2, "Überschrift 2",
            () => Run(() => Editor.SetStyle("Heading2"))));

        // Search and replace both open the find UI through ShowFind, with true asking for replace.
        // Only search carries a text label, and only in full layout.
        var edit = Strip(
            UiKit.Tool(MaterialIconKind.Magnify, "Suchen (Strg+F)", () => ShowFind(false),
                _compact ? null : "Suchen"),
            UiKit.Tool(MaterialIconKind.FindReplace, "Ersetzen (Strg+H)", () => ShowFind(true)),
            UiKit.Tool(MaterialIconKind.SelectAll, "Alles markieren (Strg+A)",
                () =>
                {
                    // Select-all calls Editor directly rather than through Run, then returns focus
                    // to the editor.
                    Editor.SelectAll();
                    FocusEditor();
                }));

        // Called only after all three bars are assigned, so they show the saved colours from the
        // start.
        UpdateColorBars();

        // Ribbon receives the six strips in the order they appear on the tab.
        return Ribbon(clipboard, font, characters, paragraph, styles, edit);
    }

    /// <summary>
    /// Picks a font colour, remembers it in the settings and applies it.
    /// </summary>
    private void PickFontColor(Control target)
    {
        // ToRgb turns the picked colour into the numeric form kept in the settings, the same form
        // Editor.SetFontColor receives.
        ColorPalette.Show(target, "Automatisch", c =>
        {
            // Choosing "Automatisch" gives a null colour, which is stored and applied as 0. The
            // setting is saved before Run, so the editor call reads the new value.
            _settings.FontColor = c is { } v ? ToRgb(v) : 0;
            _settings.Save();
            UpdateColorBars();
            Run(() => Editor.SetFontColor(_settings.FontColor));
        }, _mobile);
    }

    /// <summary>
    /// Picks a highlight colour and applies it at once. null clears the highlight.
    /// </summary>
    private void PickHighlight(Control target)
    {
        // Unlike the font colour, the empty choice here reaches the editor as null instead of
        // being turned into 0.
        ColorPalette.Show(target, "Keine Hervorhebung", c =>
        {
            // Only a real colour is remembered. "Keine Hervorhebung" removes the highlight from
            // the text but keeps the last saved colour for the main button and bar.
            if (c is { } v)
            {
                _settings.HighlightColor = ToRgb(v);
                _settings.Save();
                UpdateColorBars();
            }

            Run(() => Editor.SetHighlight(c is { } x ? ToRgb(x) : null));
        }, _mobile);
    }

    /// <summary>
    /// "Keine Schattierung" reaches SetParagraphShading as null. Because nothing is stored, the
    /// main shading button keeps applying its fixed value afterwards and the bar is not repainted.
    /// </summary>
    private void PickShading(Control target)
    {
        // A picked shade is applied once and neither saved nor shown on the bar.
        ColorPalette.Show(target, "Keine Schattierung", c =>
            Run(() => Editor.SetParagraphShading(c is { } v ? ToRgb(v) : null)), _mobile);
    }

    /// <summary>
    /// Each bar is null-checked so this can run before the tab exists or in layouts without a bar.
    /// It creates new brushes on every call.
    /// </summary>
    private void UpdateColorBars()
    {
        // Called from BuildStartTab once the bars exist and from the two pickers that save a
        // colour. PickShading does not call it, because no shading colour is stored.
        if (FontColorBar is not null)
        {
            FontColorBar.Background = new global::Avalonia.Media.SolidColorBrush(ToColor(_settings.FontColor));
        }

        if (HighlightBar is not null)
        {
            HighlightBar.Background = new global::Avalonia.Media.SolidColorBrush(ToColor(_settings.HighlightColor));
        }

        if (ShadingBar is not null)
        {
            // The shading bar always shows the same fixed value the main shading button applies,
            // not any shade picked from the palette.
            ShadingBar.Background = new global::Avalonia.Media.SolidColorBrush(ToColor(0xE7EEF9));
        }
    }

    /// <summary>
    /// Builds the insert tab. InsertLabel supplies each button's label.
    /// </summary>
    private Control BuildInsertTab()
    {
        // The table, image, link, symbol and header/footer buttons start async dialog methods
        // whose tasks the lambdas discard, while breaks and the horizontal line go through Run.
        var table = Strip(
            UiKit.Tool(MaterialIconKind.TableLarge, "Tabelle einfügen", () => InsertTableAsync(), InsertLabel("Tabelle")));

        var media = Strip(
            UiKit.Tool(MaterialIconKind.ImageOutline, "Bild einfügen", () => InsertImageAsync(), InsertLabel("Bild")),
            UiKit.Tool(MaterialIconKind.Link, "Link (Strg+K)", () => InsertLinkAsync(), InsertLabel("Link")));

        // Only the page break gets a text label in this strip. The line break and the horizontal
        // line show icons only.
        var flow = Strip(
            UiKit.Tool(MaterialIconKind.FormatPageBreak, "Seitenumbruch (Strg+Enter)",
                () => Run(Editor.InsertPageBreak), InsertLabel("Seitenumbruch")),
            UiKit.Tool(MaterialIconKind.KeyboardReturn, "Zeilenumbruch (Umschalt+Enter)", () => Run(Editor.InsertLineBreak)),
            UiKit.Tool(MaterialIconKind.Minus, "Horizontale Linie", () => Run(() => Editor.ToggleParagraphBorder(false))));

        // DateMenu builds its own control and only receives its label from InsertLabel.
        var extra = Strip(
            DateMenu(InsertLabel("Datum")),
            UiKit.Tool(MaterialIconKind.Omega, "Sonderzeichen", () => InsertSymbolAsync(), InsertLabel("Symbol")));

        // The page-number presets differ only in template, alignment and the header flag. For
        // example, the first preset passes "Seite {SEITE} von {SEITEN}", centred, with header
        // false. Removal uses its own method.
        var header = Strip(
            UiKit.Tool(MaterialIconKind.PageLayoutHeaderFooter, "Kopf- und Fußzeile", () => EditHeaderFooterAsync(), InsertLabel("Kopf-/Fußzeile")),
            Menu(MaterialIconKind.Numeric, "Seitenzahlen", InsertLabel("Seitenzahlen"),
                items:
                [
                    ("Unten zentriert: „Seite X von Y“",
                        () => SetPageNumbers("Seite {SEITE} von {SEITEN}", HeaderFooterAlign.Center, header: false)),
                    ("Unten rechts: „X“", () => SetPageNumbers("{SEITE}", HeaderFooterAlign.Right, header: false)),
                    ("Oben rechts: „X“", () => SetPageNumbers("{SEITE}", HeaderFooterAlign.Right, header: true)),
                    ("-", null!),
                    ("Seitenzahlen entfernen", RemovePageNumbers),
                ]));

        return Ribbon(table, media, flow, extra, header);
    }
}

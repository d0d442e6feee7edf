/*
 * Builds the heading outline, both as the inline list and as a dialog, routes keyboard shortcuts
 * and back requests, and runs the insert dialogs for tables, images, image size, links and special
 * characters. Each dialog collects input through Dialogs and then passes the result to an Editor
 * method, mostly through Run, which turns an exception into a warning and returns focus to the
 * editor. Escape and the back request close only the topmost open layer per press, so repeated
 * presses close dialogs, backstage, find bar and format painter one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using Avalonia.Themes.Fluent;

namespace RalsaTia.App;

/// <summary>Das RalsaTia-Fenster – der Word‑Rahmen um die eigene Schreibfläche.</summary>
public sealed partial class MainView : UserControl
{
    // ─── Navigationsfenster ──────────────────────────────────────────────────

    /// <summary>Baut die Gliederung aus den Überschriften (Formatvorlagen „Überschriften“ 1–4).</summary>
    private void RebuildNavigation()
    {
        // Cleared first so that each rebuild replaces the outline instead of appending to it.
        _navList.Children.Clear();
        var headings = Editor.Headings();
        // With no headings a hint text is shown instead of buttons, and nothing else is added.
        if (headings.Count == 0)
        {
            _navList.Children.Add(new TextBlock
            {
                Text = "Keine Überschriften. Formatvorlagen „Überschrift 1–4“ erscheinen hier.",
                TextWrapping = TextWrapping.Wrap, Classes = { "mute" }, Margin = new Thickness(6), FontSize = 12,
            });
            return;
        }
        // Each tuple carries the target paragraph that the button hands back to ScrollToParagraph.
        foreach (var (target, level, text) in headings)
        {
            // Left padding grows by 14 per level below 1, e.g. level 3 gives 8 + 2 × 14 = 36;
            // levels 0 and 1 both get 8 and are shown semibold.
            var button = new Button
            {
                Content = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = level <= 1 ? FontWeight.SemiBold : FontWeight.Normal },
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8 + Math.Max(0, level - 1) * 14, 5, 6, 5),
            };
            button.Classes.Add("row");
            // After scrolling, focus goes back to the editor so typing continues in the text
            // rather than on the button.
            button.Click += (_, _) => { Editor.ScrollToParagraph(target); FocusEditor(); };
            _navList.Children.Add(button);
        }
    }

    /// <summary>Navigationsfenster als Dialog (Klick springt an die Überschrift).</summary>
    private async Task ShowNavigationSheetAsync()
    {
        var list = new StackPanel { Spacing = 1 };
        var headings = Editor.Headings();
        if (headings.Count == 0) list.Children.Add(new TextBlock { Text = "Keine Überschriften im Dokument.", Classes = { "mute" } });
        foreach (var (target, level, text) in headings)
        {
            // The dialog variant indents with two spaces per level below 1 (level 3 gets four
            // spaces), and uses the first-level icon for levels up to 1.
            list.Children.Add(Neo.Ui.UiKit.Row(level <= 1 ? Material.Icons.MaterialIconKind.FormatHeader1 : Material.Icons.MaterialIconKind.FormatHeader2,
                new string(' ', Math.Max(0, level - 1) * 2) + text, null, () =>
                {
                    // The dialog is closed before scrolling so the jump is visible at once.
                    Dialogs.CancelTop();
                    Editor.ScrollToParagraph(target);
                }));
        }
        // The dialog has only the close button and waits until it is dismissed or a row closes it.
        await Dialogs.ShowAsync("Navigation", new ScrollViewer { Content = list, MaxHeight = 480 }, new[] { "Schließen" }, 0, 0, maxWidth: 520);
    }

    // ─── Eingabe ─────────────────────────────────────────────────────────────

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Meta counts as Control, so the same shortcuts work with the Command key.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (e.Key == Key.Escape)
        {
            // The || chain stops at the first layer that actually closes, so one Escape closes
            // exactly one layer; HideBackstageTrue lets the void HideBackstage take part in this
            // chain.
            if (Dialogs.CancelTop() || (_backstageLayer.IsVisible && HideBackstageTrue()) || (_find.IsVisible && CloseFind())) { e.Handled = true; return; }
            // The format painter is cancelled only when no layer was closed.
            if (_formatPainter != null) { CancelFormatPainter(); e.Handled = true; }
            return;
        }
        // F12 saves under a new name and needs no Control key.
        if (e.Key == Key.F12) { SaveDocumentAsync(saveAs: true); e.Handled = true; return; }
        if (!ctrl) return;
        switch (e.Key)
        {
            // Control+Shift+S saves under a new name, plain Control+S saves normally.
            case Key.S: SaveDocumentAsync(saveAs: shift); break;
            case Key.O: OpenAsync(); break;
            case Key.N: NewAsync(); break;
            case Key.P: ExportPdfAsync(); break;
            case Key.F: ShowFind(false); break;
            case Key.H: ShowFind(true); break;
            case Key.K: InsertLinkAsync(); break;
            case Key.Q:
                // On mobile, Control+Q returns without marking the key handled, so it passes on
                // unchanged.
                if (_mobile) return;
                QuitAsync(); break;
            // Unknown Control combinations also stay unhandled.
            default: return;
        }
        e.Handled = true;
    }

    private bool HideBackstageTrue() { HideBackstage(); return true; }

    /// <summary>
    /// Back closes, in this order, a dialog, the backstage, the selection toolbar, the find bar,
    /// the format painter and then the selection; only when none of these applies does it ask about
    /// quitting.
    /// </summary>
    private async void OnBackRequested(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (Dialogs.CancelTop()) return;
        if (_backstageLayer.IsVisible) { HideBackstage(); return; }
        if (_selectionToolbar != null) { HideSelectionToolbar(); return; }
        if (_find.IsVisible) { CloseFind(); return; }
        if (_formatPainter != null) { CancelFormatPainter(); return; }
        // Setting the caret to its own position collapses the selection.
        if (Editor.HasSelection) { Editor.SetCaret(Editor.Caret); return; }
        // QuitRequested is raised only if ConfirmDiscardAsync agrees.
        if (await ConfirmDiscardAsync()) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    // ─── Dialoge ─────────────────────────────────────────────────────────────

    private Task ShowError(string message) => Dialogs.MessageAsync("RalsaTia", message, Neo.Ui.DialogKind.Warning);
    /// <summary>
    /// In compact layout a non-empty status also appears as a toast; an empty text only clears the
    /// status line.
    /// </summary>
    private void SetStatus(string text) { StatusText.Text = text; if (_compact && !string.IsNullOrEmpty(text)) Dialogs.Toast(text); }

    /// <summary>Führt eine Aktion aus; Fehler erscheinen als Meldung.</summary>
    private void Run(Action action)
    {
        // FocusEditor runs after the action whether it succeeded or threw.
        try { action(); }
        catch (Exception ex) { ShowError(ex.Message); }
        FocusEditor();
    }

    private static TextBlock Label(string text) => new() { Text = text, Classes = { "dim" }, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 2) };

    /// <summary>
    /// The double arguments are converted because NumericUpDown works with decimal values.
    /// </summary>
    private static NumericUpDown Number(double value, double min, double max, double step = 1, string format = "0")
        => new() { Value = (decimal)value, Minimum = (decimal)min, Maximum = (decimal)max, Increment = (decimal)step, FormatString = format, MinWidth = 130, HorizontalAlignment = HorizontalAlignment.Left };

    // ─── Tabelle ─────────────────────────────────────────────────────────────

    private async Task InsertTableAsync()
    {
        var body = new StackPanel { Spacing = 2 };
        var rows = Number(3, 1, 200);
        var cols = Number(3, 1, 30);
        // Both stay 0 unless a grid cell is pressed; 0 means the numeric fields decide the size.
        int pickedR = 0, pickedC = 0;
        var grid = new UniformGrid { Columns = 8, Rows = 8, HorizontalAlignment = HorizontalAlignment.Left };
        var hint = new TextBlock { Text = "3 × 3", Classes = { "dim" } };
        hint.Margin = new Thickness(0, 4, 0, 0);
        var cells = new List<Border>();
        // Highlights every cell inside the rectangle from the top-left corner to row r, column c
        // and updates the size hint.
        void Update(int r, int c)
        {
            for (int i = 0; i < cells.Count; i++)
            {
                // Index i maps to row i / 8 + 1 and column i % 8 + 1; e.g. i = 10 gives row 2,
                // column 3.
                int rr = i / 8 + 1, cc = i % 8 + 1;
                cells[i].Background = rr <= r && cc <= c ? Neo.Ui.Palette.Brush("Accent") : SolidColorBrush.Parse("#e7ebf0");
            }
            hint.Text = $"{r} × {c}";
        }
        // The 8 × 8 grid allows at most 8 × 8 by clicking; larger tables, up to 200 rows and 30
        // columns, come from the number fields.
        for (int i = 0; i < 64; i++)
        {
            int rr = i / 8 + 1, cc = i % 8 + 1;
            var cell = new Border
            {
                Width = _mobile ? 30 : 20, Height = _mobile ? 30 : 20, Margin = new Thickness(1),
                CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1),
            };
            // The border brush is bound to the "Line" resource as an observable, so it follows
            // changes of that resource.
            cell.Bind(Border.BorderBrushProperty, Avalonia.Controls.ResourceNodeExtensions.GetResourceObservable(cell, "Line"));
            cell.PointerEntered += (_, _) => Update(rr, cc);
            // Pressing a cell records its size and accepts the dialog at once, without the insert
            // button.
            cell.PointerPressed += (_, _) => { pickedR = rr; pickedC = cc; Dialogs.AcceptTop(); };
            cells.Add(cell);
            grid.Children.Add(cell);
        }
        Update(3, 3);
        body.Children.Add(grid);
        body.Children.Add(hint);
        var sizes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 10, 0, 0) };
        sizes.Children.Add(new StackPanel { Children = { Label("Zeilen"), rows } });
        sizes.Children.Add(new StackPanel { Children = { Label("Spalten"), cols } });
        body.Children.Add(sizes);
        // Any result other than the first button cancels.
        if (await Dialogs.ShowAsync("Tabelle einfügen", body, new[] { "Einfügen", "Abbrechen" }, 0, 1) != 0) return;
        // An empty number field falls back to 3.
        int nr = pickedR > 0 ? pickedR : (int)(rows.Value ?? 3);
        int nc = pickedC > 0 ? pickedC : (int)(cols.Value ?? 3);
        Run(() => Editor.InsertTable(nr, nc));
    }

    // ─── Bild ────────────────────────────────────────────────────────────────

    private async Task InsertImageAsync()
    {
        // Without a storage provider the command does nothing.
        if (Storage is null) return;
        IReadOnlyList<IStorageFile> files;
        try
        {
            files = await Storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Bild einfügen", AllowMultiple = true, FileTypeFilter = new[] { ImageType },
            });
        }
        catch (Exception ex)
        {
            await ShowError("Die Dateiauswahl konnte nicht geöffnet werden.\n\nDetails: " + ex.Message);
            return;
        }
        // Files are handled one by one; a file that fails shows its own error and the loop
        // continues with the next.
        foreach (var file in files)
        {
            try
            {
                // The whole file is copied into memory because InsertImageBytes needs a byte
                // array.
                await using var s = await file.OpenReadAsync();
                using var ms = new MemoryStream();
                await s.CopyToAsync(ms);
                InsertImageBytes(ms.ToArray());
            }
            catch (Exception ex)
            {
                await ShowError($"„{file.Name}“ konnte nicht gelesen werden.\n\nDetails: " + ex.Message);
            }
        }
    }

    /// <summary>Fügt ein Bild aus den rohen Bytes ein (PNG/JPEG/GIF/BMP).</summary>
    public void InsertImageBytes(byte[] bytes)
    {
        // An image is accepted if ImageInfo can read it, or otherwise if its content is guessed as
        // PNG or JPEG.
        if (!Core.Model.ImageInfo.TryRead(bytes, out _, out _, out _, out _)
            && Core.Model.FlowFactory.GuessContentType(bytes) is not ("image/png" or "image/jpeg"))
        {
            ShowError("Das Bildformat wird nicht unterstützt (PNG, JPEG, GIF, BMP).");
            return;
        }
        Run(() => Editor.InsertImage(bytes));
    }

    /// <summary>Größe des gewählten Bildes einstellen (Seitenbreite/Prozent/Originalgröße/Eigene).</summary>
    private async Task ImageSizeAsync(System.Windows.Documents.InlineUIContainer c)
    {
        // Only containers holding an image are handled.
        var img = c.Child as System.Windows.Controls.Image; if (img == null) return;
        double w0 = img.ActualWidth, h0 = img.ActualHeight;
        var data = Core.Model.FlowFactory.GetImageData(img);
        double natW = w0;
        // The natural width is the pixel width scaled from the stored resolution to 96 per inch,
        // with resolutions of 1 or less treated as 96; e.g. 1920 px at 192 gives 960 DIP.
        if (data != null && Core.Model.ImageInfo.TryRead(data.Bytes, out int px, out _, out double hx, out _))
            natW = px * 96 / (hx > 1 ? hx : 96);
        double contentW = Editor.Layout.ContentWidth;
        // The index of the chosen entry, 0 to 5, selects the width in the switch below.
        int choice = await Dialogs.ChooseAsync("Bildgröße", new (Material.Icons.MaterialIconKind, string, string?)[]
        {
            (Material.Icons.MaterialIconKind.ArrowExpandHorizontal, "Seitenbreite", $"{Core.Model.Units.DipToMm(contentW) / 10:0.0} cm breit"),
            (Material.Icons.MaterialIconKind.ImageSizeSelectLarge, "75 %", null),
            (Material.Icons.MaterialIconKind.ImageSizeSelectActual, "50 %", null),
            (Material.Icons.MaterialIconKind.ImageSizeSelectSmall, "25 %", null),
            (Material.Icons.MaterialIconKind.ImageRemove, "Originalgröße", $"{Core.Model.Units.DipToMm(Math.Min(natW, contentW)) / 10:0.0} cm"),
            (Material.Icons.MaterialIconKind.Resize, "Breite in cm …", $"aktuell {Core.Model.Units.DipToMm(w0) / 10:0.0} cm"),
        });
        // A negative choice means the dialog was dismissed.
        if (choice < 0) return;
        // The aspect ratio comes from the displayed size; Math.Max keeps a zero width from
        // dividing by zero.
        double ratio = h0 / Math.Max(1, w0);
        // Choice 5 yields -1 here and gets its width from the entry dialog below.
        double w = choice switch
        {
            0 => contentW, 1 => contentW * .75, 2 => contentW * .5, 3 => contentW * .25,
            4 => Math.Min(natW, contentW), _ => -1,
        };
        if (choice == 5)
        {
            // The field is prefilled with the current width in centimetres, formatted and later
            // parsed in the current culture, so a decimal comma works.
            string? input = await Dialogs.InputAsync("Bildbreite", "Breite in Zentimetern:", (Core.Model.Units.DipToMm(w0) / 10).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture),
                s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double cm) && cm > .2 && cm < 100 ? null : "Bitte eine Zahl zwischen 0,2 und 100 eingeben.");
            if (input == null) return;
            // Parsed again with the same culture and style the validator already accepted.
            w = Core.Model.Units.CmToDip(double.Parse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture));
        }
        // Height follows from width times the ratio, so proportions stay the same.
        Run(() => Editor.ResizeImage(c, w, w * ratio));
    }

    // ─── Link, Symbol ────────────────────────────────────────────────────────

    private async Task InsertLinkAsync()
    {
        // A link at the caret switches the dialog to edit mode with an extra remove button.
        var existing = Editor.HyperlinkAtCaret();
        var body = new StackPanel { Spacing = 2, MinWidth = 320 };
        var url = new TextBox { Text = existing?.NavigateUri?.ToString() ?? "https://", Watermark = "https://…" };
        Avalonia.Input.TextInput.TextInputOptions.SetContentType(url, Avalonia.Input.TextInput.TextInputContentType.Url);
        // With a selection the text field is locked and only shows the selected text, which
        // becomes the link text.
        var text = new TextBox { Text = Editor.HasSelection ? Editor.SelectedText() : "", Watermark = "Angezeigter Text (optional)", IsEnabled = !Editor.HasSelection };
        body.Children.Add(Label("Adresse"));
        body.Children.Add(url);
        body.Children.Add(Label("Text"));
        body.Children.Add(text);
        string[] labels = existing != null ? new[] { "Übernehmen", "Link entfernen", "Abbrechen" } : new[] { "Einfügen", "Abbrechen" };
        // The last button is always the cancel button.
        int choice = await Dialogs.ShowAsync(existing != null ? "Link bearbeiten" : "Link einfügen", body, labels, 0, labels.Length - 1);
        // In edit mode the second button removes the link.
        if (existing != null && choice == 1) { Run(Editor.RemoveLink); return; }
        if (choice != 0) return;
        string target = (url.Text ?? "").Trim();
        if (target.Length > 0 && !target.Contains("://") && !target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            target = target.Contains('@') && !target.Contains('/') ? "mailto:" + target : "https://" + target;
        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)) { await ShowError("Die Adresse ist ungültig."); return; }
        if (existing != null)
        {
            // An existing link is changed in place; the Edit call leaves caret and anchor where
            // they are.
            existing.NavigateUri = uri;
            Editor.Edit(_ => (Editor.Caret, Editor.Anchor), false);
            return;
        }
        Run(() => Editor.SetLink(uri, text.Text));
    }

    private async Task InsertSymbolAsync()
    {
        var grid = new WrapPanel { MaxWidth = 420 };
        string? picked = null;
        // One button per rune in Symbols.
        foreach (var rune in Symbols.EnumerateRunes())
        {
            string s = rune.ToString();
            var b = new Button { Content = s, Width = _mobile ? 44 : 36, Height = _mobile ? 44 : 36, FontSize = 17, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center };
            b.Classes.Add("tool");
            // A click only stores the symbol and closes the dialog; insertion waits until
            // ShowAsync has returned.
            b.Click += (_, _) => { picked = s; Dialogs.CancelTop(); };
            grid.Children.Add(b);
        }
        await Dialogs.ShowAsync("Sonderzeichen", new ScrollViewer { Content = grid, MaxHeight = 360 }, new[] { "Schließen" }, -1, 0, maxWidth: 520);
        // Closing without a pick inserts nothing.
        if (picked != null) Run(() => Editor.InsertText(picked));
    }
}

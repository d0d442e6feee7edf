/*
 * Builds the main view's about dialog, the shortcut list, the update check-and-install flow and
 * the find/replace bar. The about dialog can start a manual update check. The update flow uses a
 * shared flag to refuse overlapping runs. It asks the user what to do with an offer, then either
 * hands off to the store or downloads with a cancellable progress dialog and installs. The find
 * bar is built once from shared controls: typing or toggling an option recomputes every highlight
 * and the match count, while Enter, the arrow tools and the replace buttons call the editor's
 * search and replace methods and then refresh the highlights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Material.Icons;
using Neo.Ui;
using RalsaTia.App.Editor;
using RalsaTia.App.Services;
using RalsaTia.Core.Updates;

namespace RalsaTia.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Builds the about page as a vertical stack and shows it with two buttons; picking the second
    /// one (index 1) starts a manual update check, which runs only after the dialog has closed.
    /// </summary>
    private async Task ShowAboutAsync()
    {
        var page = new StackPanel { Spacing = 6 };
        var logoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // Loading the bundled logo may throw; any exception is swallowed so the dialog still opens
        // with the text alone.
        try
        {
            // The asset stream is disposed when the try block ends, after the Bitmap has been
            // built from it.
            using var s = Avalonia.Platform.AssetLoader.Open(new Uri("avares://RalsaTia.App/Assets/logo.png"));
            logoRow.Children.Add(new Image { Source = new Bitmap(s), Width = 68, Height = 68 });
        }
        catch
        {
            // Logo nicht lesbar – der Text reicht aus.
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { FontSize = 26, LetterSpacing = 2 };
        // The title is two runs in one TextBlock, so the first part gets the accent brush and
        // semibold weight while the second stays light.
        title.Inlines.Add(new Avalonia.Controls.Documents.Run("NEO")
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = Neo.Ui.Palette.Brush("Accent"),
        });
        title.Inlines.Add(new Avalonia.Controls.Documents.Run("WRITE") { FontWeight = FontWeight.Light });
        text.Children.Add(title);
        text.Children.Add(new TextBlock { Text = $"Version {UpdateService.DisplayVersion} · {Services.Platform.Current.Name}", Classes = { "dim" } });
        logoRow.Children.Add(text);
        page.Children.Add(logoRow);

        // The dedication line is added only when the branding supplies a non-empty company name.
        if (CompanyBranding.CompanyName.Length > 0)
        {
            page.Children.Add(new TextBlock
            {
                Text = "Für " + CompanyBranding.CompanyName + " · Gebaut von GalvoVel",
                Classes = { "accent" },
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
        page.Children.Add(new TextBlock
        {
            Text = "Textverarbeitung für Linux und Android: Word-Dokumente (.docx), OpenDocument (.odt), RTF und Text öffnen, bearbeiten und erstellen – mit Seitenansicht, Formatvorlagen, Listen, Tabellen, Bildern, Links, Kopf- und Fußzeilen und PDF-Export.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        });
        // Shows the platform's data directory so the user can see where settings are kept.
        page.Children.Add(new TextBlock
        {
            Text = "Einstellungen: " + Services.Platform.Current.DataDirectory + "\n\n" +
                   "Verwendete Bibliotheken: Open XML SDK (MIT), Avalonia (MIT), SkiaSharp (MIT), Material Design Icons (Apache 2.0), " +
                   "Schriften Carlito und Liberation (SIL OFL 1.1), Inter (SIL OFL 1.1).",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
            Classes = { "mute" },
            Margin = new Thickness(0, 6, 0, 0),
        });

        // Herstellerverweis klickbar
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(new TextBlock { Text = "Ein Programm von GalvoVel · ", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center });
        var link = new Button
        {
            Content = "galvovel.global",
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Binding to the resource observable, rather than assigning the brush once, keeps the link
        // colour in step with theme changes.
        link.Bind(TemplatedControl.ForegroundProperty, link.GetResourceObservable("Accent"));
        link.Click += (_, _) => Services.Platform.Current.OpenUrl("https://galvovel.global");
        row.Children.Add(link);
        page.Children.Add(row);
        // The year is read from the local clock each time the dialog is built.
        page.Children.Add(new TextBlock { Text = $"© {DateTime.Now.Year} GalvoVel", FontSize = 11, Classes = { "mute" } });

        // Lizenz anzeigen, wo die Plattform eine verlangt.
        if (Services.Platform.Current.RequiresLicense)
        {
            var lic = License.Current();
            // The licence line appears only when the platform requires a licence and the current
            // one exists and is valid; the label and expiry parts are appended only when they are
            // non-null.
            if (lic != null && lic.Valid)
            {
                page.Children.Add(new TextBlock
                {
                    Text = $"Lizenz: NeoOffice für Android · {lic.Company}{(lic.Label != null ? " (" + lic.Label + ")" : "")} · Schlüssel {lic.Key}"
                         + (lic.Expires != null ? " · gültig bis " + lic.Expires : ""),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 12,
                    Classes = { "dim" },
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }
        }

        var auto = new CheckBox
        {
            Content = "Beim Start automatisch nach Updates suchen",
            IsChecked = _settings.CheckUpdatesOnStartup,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // The setting is saved on every toggle, whichever button later closes the dialog; an unset
        // (null) check state counts as off.
        auto.IsCheckedChanged += (_, _) => { _settings.CheckUpdatesOnStartup = auto.IsChecked == true; _settings.Save(); };
        page.Children.Add(auto);

        var result = await Dialogs.ShowAsync("Über RalsaTia", page, ["OK", "Nach Updates suchen"], 0);
        if (result == 1)
        {
            await CheckUpdatesAsync(true);
        }
    }

    private Task ShowShortcutsAsync() =>
        Dialogs.MessageAsync("Tastenkürzel",
            "Strg+N / O / S – Neu / Öffnen / Speichern · F12 – Speichern unter · Strg+P – Drucken (PDF)\n" +
            "Strg+Z / Y – Rückgängig / Wiederholen · Strg+A – Alles markieren\n" +
            "Strg+C / X / V – Kopieren / Ausschneiden / Einfügen · Strg+Umschalt+V – Nur Text einfügen\n" +
            "Strg+B / I / U – Fett / Kursiv / Unterstrichen · Strg+Leertaste – Zeichenformat löschen\n" +
            "Strg+L / E / R / J – Links / Zentriert / Rechts / Blocksatz\n" +
            "Strg+Umschalt+> / < – Schrift größer / kleiner · Strg++ – Tiefgestellt · Strg+Umschalt++ – Hochgestellt\n" +
            "Enter – Neuer Absatz · Umschalt+Enter – Zeilenumbruch · Strg+Enter – Seitenumbruch\n" +
            "Tab / Umschalt+Tab – Listenebene bzw. nächste/vorige Tabellenzelle\n" +
            "Strg+F / H – Suchen / Ersetzen · Strg+K – Link · Strg+Mausrad – Zoom · Strg+0 – 100 %");

    /// <summary>
    /// The manual flag changes the flow. Manual checks report when the app is already current,
    /// ignore a previously skipped version and leave out the skip button. Automatic checks stay
    /// silent unless a new offer that was not skipped exists.
    /// </summary>
    private async Task CheckUpdatesAsync(bool manual)
    {
        // Refuses a second check while one is running, for example a startup check still in
        // progress when the user asks for one; the finally block clears the flag on every exit
        // path.
        if (_updateRunning)
        {
            return;
        }
        _updateRunning = true;
        try
        {
            UpdateOffer? offer;
            try
            {
                // A failure of the check itself is shown with a connection hint and ends the flow.
                offer = await UpdateService.CheckAsync(manual);
            }
            catch (Exception ex)
            {
                await ShowError($"Die Update-Prüfung ist fehlgeschlagen. Besteht eine Internetverbindung?\n\nDetails: {ex.Message}");
                return;
            }

            if (offer is null)
            {
                if (manual)
                {
                    await Dialogs.MessageAsync("Updates",
                        $"RalsaTia ist auf dem neuesten Stand (Version {UpdateService.DisplayVersion}).");
                }
                return;
            }
            // The skip key joins version and commit, so a build with the same version but another
            // commit is offered again.
            var key = offer.Version + "-" + offer.Commit;
            if (!manual && _settings.SkippedUpdate == key)
            {
                return;
            }

            // Size is in bytes, e.g. 15728640 / 1024 / 1024 = 15.0, shown as " (15.0 MB)"; a size
            // of zero or less leaves the text out.
            var size = offer.Size > 0 ? $" ({offer.Size / 1024.0 / 1024.0:0.0} MB)" : "";
            var install = Services.Platform.Current.UpdatesViaStore ? "In Vise Yard öffnen" : "Jetzt installieren";
            // Answers index the button array: 0 install, 1 later, 2 skip. Index 2 exists only for
            // automatic checks, so a manual check can never mark a version as skipped.
            var answer = await Dialogs.MessageAsync(
                "Neue Version verfügbar",
                $"RalsaTia {offer.Label} ist verfügbar{size}.\nInstalliert ist {UpdateService.DisplayVersion}.",
                DialogKind.Info,
                manual ? [install, "Später"] : [install, "Später", "Überspringen"]);
            if (answer == 2)
            {
                _settings.SkippedUpdate = key;
                _settings.Save();
                return;
            }
            // Any other answer, including "later", ends the flow without changes.
            if (answer != 0)
            {
                return;
            }

            // On store-based platforms the store is opened and nothing is downloaded here.
            if (Services.Platform.Current.UpdatesViaStore)
            {
                Services.Platform.Current.OpenStore();
                return;
            }

            // Installieren
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 8, 0, 0) };
            var label = new TextBlock { Text = "Lade herunter …", Classes = { "dim" } };
            var box = new StackPanel { Spacing = 4 };
            box.Children.Add(label);
            box.Children.Add(bar);
            var cts = new CancellationTokenSource();
            // The dialog task is not awaited, so the download runs while it is open. Once the
            // dialog completes for any reason (the cancel button or CancelTop), the continuation
            // cancels the token on the UI context. After a finished download that cancellation
            // changes nothing, because the token is used only by the download.
            var dialog = Dialogs.ShowAsync("Update", box, ["Abbrechen"], -1);
            _ = dialog.ContinueWith(_ => cts.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());

            string file;
            try
            {
                // Progress arrives as a fraction that fits the bar's 0–1 range; the label shows it
                // as a percentage, e.g. 0.42 becomes "42 %".
                file = await UpdateService.DownloadAsync(offer,
                    new Progress<double>(v => { bar.Value = v; label.Text = $"Lade herunter … {v * 100:0} %"; }),
                    cts.Token);
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException ends the flow silently; the token is cancelled
                // only when the progress dialog closes.
                return;
            }
            catch (Exception ex)
            {
                // On failure the progress dialog, which is still open, is closed before the error
                // dialog is shown.
                Dialogs.CancelTop();
                await ShowError($"Das Update konnte nicht geladen werden.\n\nDetails: {ex.Message}");
                return;
            }
            // After a successful download the progress dialog is closed, unless it has already
            // completed.
            if (!dialog.IsCompleted)
            {
                Dialogs.CancelTop();
            }

            string? result;
            try
            {
                // On mobile, ConfirmDiscardAsync must return true before installation starts;
                // otherwise the flow ends and the downloaded file is left unused.
                if (_mobile && !await ConfirmDiscardAsync())
                {
                    return;
                }
                // A non-null result is a message for the user, and null means there is nothing to
                // report. Exceptions are turned into such a message so that the same dialog shows
                // them.
                result = await Services.Platform.Current.InstallUpdateAsync(file);
            }
            catch (Exception ex)
            {
                result = $"Die Installation konnte nicht gestartet werden.\n\nDetails: {ex.Message}";
            }
            if (result is not null)
            {
                await Dialogs.MessageAsync("Update", result);
            }
        }
        finally
        {
            _updateRunning = false;
        }
    }

    /// <summary>
    /// Attaches handlers to the shared find controls and assembles the bar. _replaceRow is created
    /// here, so the other find methods rely on this having run first.
    /// </summary>
    private Control BuildFindBar()
    {
        // Background and border are bound to theme resources so they follow theme changes.
        _find.Bind(Border.BackgroundProperty, _find.GetResourceObservable("Bg1"));
        _find.Bind(Border.BorderBrushProperty, _find.GetResourceObservable("Line"));
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        _findBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Shift+Enter searches backwards and plain Enter searches forwards; marking the
                // event handled stops the key from going further.
                FindNext(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                e.Handled = true;
            }
        };
        // Every text change or option toggle recomputes all matches, so highlights and the count
        // always match the current input.
        _findBox.TextChanged += (_, _) => RefreshFindHighlights();
        _matchCase.IsCheckedChanged += (_, _) => RefreshFindHighlights();
        _wholeWord.IsCheckedChanged += (_, _) => RefreshFindHighlights();
        row.Children.Add(_findBox);
        row.Children.Add(UiKit.Tool(MaterialIconKind.ArrowUpward, "Vorheriger Treffer (Umschalt+Enter)", () => FindNext(true)));
        row.Children.Add(UiKit.Tool(MaterialIconKind.ArrowDownward, "Nächster Treffer (Enter)", () => FindNext(false)));
        row.Children.Add(_findCount);
        // On mobile the case and whole-word toggles are not shown, but their IsChecked values are
        // still read wherever searching happens.
        if (!_mobile)
        {
            row.Children.Add(_matchCase);
            row.Children.Add(_wholeWord);
        }
        // This lambda reads _replaceRow only when clicked, so it sees the panel that is created
        // further down.
        row.Children.Add(UiKit.Tool(MaterialIconKind.FindReplace, "Ersetzen ein/aus", () => _replaceRow.IsVisible = !_replaceRow.IsVisible));
        row.Children.Add(UiKit.Tool(MaterialIconKind.Close, "Schließen (Esc)", () => CloseFind()));

        _replaceBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                ReplaceOne();
                e.Handled = true;
            }
        };
        _replaceRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 4, 0, 0),
            IsVisible = false,
        };
        _replaceRow.Children.Add(_replaceBox);
        _replaceRow.Children.Add(UiKit.Ghost("Ersetzen", ReplaceOne));
        _replaceRow.Children.Add(UiKit.Ghost("Alle ersetzen", ReplaceAll));

        var panel = new StackPanel();
        panel.Children.Add(row);
        panel.Children.Add(_replaceRow);
        _find.Child = panel;
        return _find;
    }

    private void ShowFind(bool replace)
    {
        HideBackstage();
        _find.IsVisible = true;
        _replaceRow.IsVisible = replace;
        if (Editor.HasSelection)
        {
            var seed = Editor.SelectedText();
            // A selection seeds the search only when it is 1 to 79 characters long and contains no
            // line feed, e.g. a single word but not a multi-line paragraph; otherwise the previous
            // search text stays.
            if (seed is not null && seed.Length is > 0 and < 80 && !seed.Contains('\n'))
            {
                _findBox.Text = seed;
            }
        }
        _findBox.Focus();
        // Selecting the whole text lets the user type a new term straight over the old one.
        _findBox.SelectAll();
        RefreshFindHighlights();
    }

    /// <summary>
    /// Returns whether the bar was open, so callers can tell whether anything was closed.
    /// </summary>
    private bool CloseFind()
    {
        if (!_find.IsVisible)
        {
            return false;
        }
        _find.IsVisible = false;
        // Clearing the highlights and redrawing removes the match markings once the bar is hidden.
        Editor.Highlights.Clear();
        Editor.InvalidateVisual();
        FocusEditor();
        return true;
    }

    /// <summary>
    /// Rebuilds the highlight list from scratch. An empty needle leaves it empty and blanks the
    /// count. Otherwise the count reads "keine Treffer" for 0, "1 Treffer" for 1 and e.g. "5
    /// Treffer" for 5.
    /// </summary>
    private void RefreshFindHighlights()
    {
        Editor.Highlights.Clear();
        var needle = _findBox.Text ?? "";
        if (needle.Length > 0)
        {
            Editor.Highlights.AddRange(Editor.FindAll(needle, _matchCase.IsChecked == true, _wholeWord.IsChecked == true));
        }
        _findCount.Text = needle.Length == 0 ? "" : Editor.Highlights.Count == 0 ? "keine Treffer" :
            Editor.Highlights.Count == 1 ? "1 Treffer" : $"{Editor.Highlights.Count} Treffer";
        // Redraw is requested explicitly after the list has changed.
        Editor.InvalidateVisual();
    }

    private void FindNext(bool backwards)
    {
        var needle = _findBox.Text ?? "";
        if (needle.Length == 0)
        {
            return;
        }
        // When the editor finds no further match, only a status message is set and the highlights
        // stay as they are.
        if (!Editor.FindNext(needle, _matchCase.IsChecked == true, _wholeWord.IsChecked == true, backwards))
        {
            SetStatus($"„{needle}“ wurde nicht gefunden.");
        }
    }

    private void ReplaceOne()
    {
        var needle = _findBox.Text ?? "";
        if (needle.Length == 0)
        {
            return;
        }
        // An empty replacement deletes the match. Highlights are refreshed afterwards because the
        // document text has changed.
        Editor.ReplaceCurrent(needle, _replaceBox.Text ?? "", _matchCase.IsChecked == true, _wholeWord.IsChecked == true);
        RefreshFindHighlights();
    }

    private void ReplaceAll()
    {
        var needle = _findBox.Text ?? "";
        if (needle.Length == 0)
        {
            return;
        }
        // The returned count drives the status text, e.g. 0 gives the not-found message and 3
        // gives "3 Stelle(n) ersetzt.".
        var count = Editor.ReplaceAll(needle, _replaceBox.Text ?? "", _matchCase.IsChecked == true, _wholeWord.IsChecked == true);
        RefreshFindHighlights();
        SetStatus(count == 0 ? $"„{needle}“ wurde nicht gefunden." : $"{count} Stelle(n) ersetzt.");
    }

}

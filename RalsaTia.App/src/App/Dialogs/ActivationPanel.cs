/*
 * Builds a full-screen activation card and raises Activated once a license is obtained, either
 * through account sign-in or through a typed or pasted product key. The constructor picks the
 * layout from whether account sign-in is available. With it, the account button is the main
 * action, followed by a hidden list of license choices, and the key entry comes below as the
 * alternative. Without it, key entry is the only path. Both activation paths share SetBusy, which
 * disables every action button, and each path returns early while the key button is disabled, so a
 * second tap during a running request does nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using global::Avalonia.Controls.Presenters;
using RalsaTia.App.Services;

namespace RalsaTia.App.Dialogs;

/// <summary>
/// Vollbild-Aktivierung vor dem Start: Aktivierung mit dem GalvoVel-Konto (falls verfuegbar)
/// oder per Produktschluessel. Zeigt den Fehler aus dem letzten Start.
/// </summary>
public sealed class ActivationPanel : Border
{
    /// <summary>
    /// Raised with the resulting license by either activation path; the panel itself does nothing
    /// further after a success.
    /// </summary>
    public event EventHandler<LicenseInfo>? Activated;

    private readonly TextBox _key;
    private readonly TextBlock _error;
    private readonly Button _activate;
    /// <summary>
    /// Stays null when account sign-in is unavailable, so SetBusy checks it before use.
    /// </summary>
    private readonly Button? _account;
    /// <summary>
    /// Only added to the layout in the account case; it stays empty and hidden until the account
    /// call returns several licenses.
    /// </summary>
    private readonly StackPanel _choices;
    private readonly ProgressBar _busy;

    public ActivationPanel(string appName, string previousError)
    {
        _key = new TextBox
        {
            Watermark = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX",
            FontFamily = new FontFamily("monospace"),
            FontSize = 16,
            MinHeight = 46,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        _error = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        _choices = new StackPanel { IsVisible = false, Spacing = 8 };
        _busy = new ProgressBar { IsIndeterminate = true, IsVisible = false, Height = 4 };

        // Bound to the resource rather than read once, so the background follows later resource
        // changes.
        Bind(BackgroundProperty, this.GetResourceObservable("AppBackground"));
        System.Console.WriteLine("NeoOffice: Geräte-Kennung " + License.MyDevice);

        var card = new Border { MaxWidth = 460, Padding = new Thickness(24, 26), Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center };
        card.Classes.Add("card");
        var stack = new StackPanel { Spacing = 12 };

        // This one flag decides which button is primary, the intro text, the key label, and
        // whether the account button and choice list exist at all.
        bool canAccount = Platform.Current.AccountSignInAvailable;

        // App-Logo oben in der Lizenz-Abfrage
        try
        {
            // A missing or unreadable logo is swallowed by the empty catch, and the card is then
            // shown without an image.
            using var stream = AssetLoader.Open(new Uri("avares://RalsaTia.App/Assets/logo.png"));
            stack.Children.Add(new Image
            {
                Source = new Bitmap(stream),
                Width = 64, Height = 64,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        }
        catch { }

        stack.Children.Add(new TextBlock { Text = "NeoOffice aktivieren", Classes = { "h1" } });
        stack.Children.Add(new TextBlock
        {
            Text = (canAccount
                ? $"Für {appName} auf Android wird eine NeoOffice-Lizenz benötigt. Mit deinem GalvoVel-Konto (Firma oder privat) geht das mit einem Tipp – oder gib einen Produktschlüssel ein. "
                : $"Für {appName} auf Android wird ein Produktschlüssel benötigt. ")
                + "Eine NeoOffice-Lizenz gilt für SheetCore, RalsaTia, PageSight, SlideBeam, ViseNotes, ScanGate und VectorSlate – auf diesem Gerät muss nur einmal aktiviert werden. Danach funktioniert alles ohne Internet.",
            TextWrapping = TextWrapping.Wrap,
            Classes = { "dim" },
        });

        // das GalvoVel-Konto ist der empfohlene Weg (ein Tipp)
        if (canAccount)
        {
            // The first attempt passes no previous result and no choice; the choice buttons later
            // call the same method with both filled in.
            _account = Neo.Ui.UiKit.Primary("Mit GalvoVel aktivieren", () => ActivateWithAccountAsync(null, null));
            _account.HorizontalAlignment = HorizontalAlignment.Stretch;
            _account.HorizontalContentAlignment = HorizontalAlignment.Center;
            _account.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(_account);
            stack.Children.Add(_choices);
        }

        // Schluessel ist immer möglich – mit Konto als Alternative darunter
        stack.Children.Add(new TextBlock { Text = canAccount ? "ODER MIT PRODUKTSCHLÜSSEL" : "PRODUKTSCHLÜSSEL", Classes = { "label" }, Margin = new Thickness(0, 6, 0, -4) });

        // Grossschreibung erzwingen, keine Vorschlaege
        TextInputOptions.SetUppercase(_key, true);
        // Together with the uppercase option this keeps input in key form on soft keyboards
        // without suggestion popups.
        TextInputOptions.SetAutoCapitalization(_key, true);
        TextInputOptions.SetShowSuggestions(_key, false);
        stack.Children.Add(_key);
        var paste = Neo.Ui.UiKit.Ghost("Aus Zwischenablage einfügen", () => PasteAsync());
        // Not focusable, so tapping it does not take focus away from the key box.
        paste.Focusable = false;
        paste.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(paste);
        _error.Bind(TextBlock.ForegroundProperty, _error.GetResourceObservable("Danger"));
        // The plain not-yet-activated message is not shown as an error on first launch; any other
        // earlier failure is shown straight away.
        if (!string.IsNullOrEmpty(previousError) && previousError != "Noch nicht aktiviert.")
        {
            _error.Text = previousError;
            _error.IsVisible = true;
        }
        stack.Children.Add(_error);
        stack.Children.Add(_busy);
        // ohne Konto ist der Schluessel der Hauptweg, sonst die Alternative
        _activate = canAccount
            ? Neo.Ui.UiKit.Ghost("Mit Schlüssel aktivieren", () => ActivateAsync())
            : Neo.Ui.UiKit.Primary("Aktivieren", () => ActivateAsync());
        _activate.Focusable = false;
        _activate.HorizontalAlignment = HorizontalAlignment.Stretch;
        _activate.HorizontalContentAlignment = HorizontalAlignment.Center;
        stack.Children.Add(_activate);
        stack.Children.Add(new TextBlock
        {
            Text = "Den Schlüssel erhältst du von deinem Firmen-Administrator (neooffice.galvovel.example). Gerät: " + Platform.Current.DeviceName,
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Classes = { "mute" },
        });

        card.Child = stack;
        Child = new ScrollViewer { Content = card };

        // Enter in the key box starts activation and is marked handled; the returned task is
        // discarded because ActivateAsync reports its own errors.
        _key.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _ = ActivateAsync(); e.Handled = true; } };
    }

    /// <summary>Eingegebener Text inkl. laufender IME-Komposition.</summary>
    private string KeyText()
    {
        string text = _key.Text ?? "";
        // Text still being composed by an input method is not yet part of Text, so it is read from
        // the presenter. For example, Text "ABCDE" with caret 5 and preedit "F" gives "ABCDEF".
        string? preedit = _key.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault()?.PreeditText;
        if (string.IsNullOrEmpty(preedit)) return text;
        // The caret is clamped so that Insert cannot throw when the caret lies beyond the text.
        int at = Math.Clamp(_key.CaretIndex, 0, text.Length);
        return text.Insert(at, preedit);
    }

    private async Task PasteAsync()
    {
        try
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            string? clipText = clip == null ? null : await clip.TryGetTextAsync();
            if (string.IsNullOrWhiteSpace(clipText))
            {
                ShowError("Die Zwischenablage enthält keinen Text.");
                return;
            }
            // When normalization yields nothing, the trimmed clipboard text is shown unchanged, so
            // the user sees what was pasted and can correct it.
            string normalized = License.NormalizeKey(clipText);
            _key.Text = normalized.Length > 0 ? normalized : clipText.Trim();
            _key.CaretIndex = _key.Text.Length;
            _error.IsVisible = false;
        }
        catch (Exception ex) { ShowError("Einfügen fehlgeschlagen: " + ex.Message); }
    }

    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }

    private void SetBusy(bool busy)
    {
        _activate.IsEnabled = !busy;
        if (_account != null) _account.IsEnabled = !busy;
        // The dynamically created license choice buttons are disabled too, so no second request
        // starts from the choice list.
        foreach (var b in _choices.Children.OfType<Button>()) b.IsEnabled = !busy;
        _busy.IsVisible = busy;
        // An old error is hidden when a new attempt starts; it only reappears if this attempt
        // fails.
        if (busy) _error.IsVisible = false;
    }

    /// <summary>Mit dem GalvoVel-Konto aktivieren – bei mehreren Lizenzen wird gefragt.</summary>
    private async Task ActivateWithAccountAsync(License.AccountActivation previous, string choice)
    {
        // This checks the key button because SetBusy disables all buttons together, so its state
        // reflects any running request.
        if (!_activate.IsEnabled) return;   // Doppel-Tipp waehrend des Netzwerkwegs ignorieren
        SetBusy(true);
        try
        {
            // A non-null Info means the license was activated; otherwise the result carries the
            // options to choose from and is passed back on the next call.
            var result = await License.ActivateWithAccountAsync(UpdateService.DisplayVersion, previous, choice);
            if (result.Info != null) Activated?.Invoke(this, result.Info);
            else
            {
                // mehrere Lizenzen: Auswahl anzeigen
                _choices.Children.Clear();
                _choices.Children.Add(new TextBlock { Text = "Welche Lizenz soll NeoOffice nutzen?", Classes = { "dim" }, TextWrapping = TextWrapping.Wrap });
                // Each option becomes one button labeled with its tier and free count; a tap
                // repeats the call with this result and the option's reference.
                foreach (var (reference, stufe, frei) in result.Options)
                {
                    var b = Neo.Ui.UiKit.Ghost($"{stufe} ({frei} frei)", () => ActivateWithAccountAsync(result, reference));
                    b.HorizontalAlignment = HorizontalAlignment.Stretch;
                    _choices.Children.Add(b);
                }
                _choices.IsVisible = true;
            }
        }
        catch (AccountSignInException ex) when (ex.Code == "canceled")
        {
            // leise
        }
        catch (AccountSignInException ex)
        {
            // A cancel code is ignored silently by the earlier filter. A missing account gets a
            // specific hint, and every other code shows the exception's own message.
            ShowError(ex.Code == "no_account"
                ? "Auf diesem Gerät ist kein GalvoVel-Konto angemeldet. Bitte in Vise Yard anmelden oder den Produktschlüssel eingeben."
                : ex.Message);
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SetBusy(false); }
    }

    private async Task ActivateAsync()
    {
        if (!_activate.IsEnabled) return;
        SetBusy(true);
        try
        {
            // Text inkl. noch nicht uebernommener IME-Komposition lesen, damit der Schluessel
            // nicht abgeschnitten ankommt
            string raw = KeyText();
            // An empty normalized key counts as unrecognized. The ASCII letters and digits are
            // then counted to report progress, for example "ABCDE-FGHIJ" gives 10 recognized.
            if (License.NormalizeKey(raw).Length == 0)
            {
                int wanted = raw.Count(char.IsAsciiLetterOrDigit);
                throw new InvalidOperationException(wanted == 0
                    ? "Bitte den Produktschlüssel eingeben (25 Zeichen, 5 Gruppen zu je 5)."
                    : $"Der Produktschlüssel hat 25 Zeichen (5 Gruppen zu je 5) – erkannt wurden {wanted}.");
            }
            // Writes back the composed text so the box shows the full key that is actually sent.
            if (_key.Text != raw) _key.Text = raw;
            var info = await License.ActivateAsync(raw, UpdateService.DisplayVersion);
            Activated?.Invoke(this, info);
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SetBusy(false); }
    }
}

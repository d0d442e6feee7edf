/*
 * A modal window that offers one UpdateOffer, showing the installed and new versions plus optional
 * date and size. The main button's action depends on state. Without self-update it opens the
 * download page. Otherwise it runs UpdateService.InstallAsync with progress and cancellation, and
 * after success it switches to restarting via the owner or main window. A CancellationTokenSource
 * exists only while an install runs; closing the window cancels it. "Skip" stores the offer's key
 * in the saved preferences and closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using RalsaTia.Controls;
using RalsaTia.Core.Updates;
using RalsaTia.Services;

namespace RalsaTia.Dialogs;

/// <summary>
/// Update-Dialog: zeigt installierte und neue Version, lädt auf Wunsch herunter und installiert,
/// Abbrechen jederzeit; „Überspringen" merkt sich die Version.
/// </summary>
public sealed class UpdateDialog : NeonWindow
{
    private readonly UpdateOffer _offer;
    private readonly TextBlock _info;
    private readonly Border _progressTrack;
    private readonly Border _progressBar;
    private readonly TextBlock _progressText;
    private readonly Button _skip;
    private readonly Button _later;
    private readonly Button _main;
    /// <summary>
    /// Non-null only during InstallAsync; the Closing handler cancels through it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set after a successful install, so the next click on the main button restarts instead of
    /// downloading.
    /// </summary>
    private bool _done;

    private UpdateDialog(UpdateOffer offer)
    {
        _offer = offer;
        Title = "Update verfügbar";

        var panel = new StackPanel { Width = 470 };
        var head = new TextBlock { FontSize = 21, Margin = new Thickness(0, 4, 0, 12), TextWrapping = TextWrapping.Wrap };
        var brand = new Run("RalsaTia") { FontWeight = FontWeights.SemiBold };
        brand.SetResourceReference(TextElement.ForegroundProperty, "Accent");
        head.Inlines.Add(brand);
        head.Inlines.Add(new Run(" " + offer.Label + " ist da") { FontWeight = FontWeights.Light });
        panel.Children.Add(head);

        var table = new Grid();
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition());
        // Row is the local function at the end of the constructor; each call appends a grid row,
        // so the call order is the display order.
        Row("Installiert", UpdateService.DisplayVersion, false);
        Row("Neu", offer.Label, true);
        if (offer.BuiltAt is { } built)
        {
            Row("Veröffentlicht", built.ToLocalTime().ToString("dd.MM.yyyy, HH:mm 'Uhr'"), false);
        }
        // Size is divided by 1024 twice; for example, 3,670,016 becomes "3.5 MB". A size of zero
        // or less hides the row.
        if (offer.Size > 0)
        {
            Row("Größe", $"{offer.Size / 1024.0 / 1024:0.#} MB", false);
        }

        var box = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = table
        };
        box.SetResourceReference(Border.BackgroundProperty, "Bg1");
        box.SetResourceReference(Border.BorderBrushProperty, "Line");
        panel.Children.Add(box);

        _info = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0),
            LineHeight = 19,
            Text = UpdateService.CanSelfUpdate
                ? "Die neue Version wird heruntergeladen, per SHA-256 geprüft und ersetzt dann die Programmdatei. " +
                  "Du kannst währenddessen weiterarbeiten – geöffnete Dateien bleiben unberührt."
                : "Diese Programmdatei kann sich nicht selbst ersetzen. Die neue Version gibt es auf der Download-Seite."
        };
        _info.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        panel.Children.Add(_info);

        _progressTrack = new Border { Height = 6, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Collapsed };
        _progressTrack.SetResourceReference(Border.BackgroundProperty, "Bg3");
        _progressBar = new Border { Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _progressBar.SetResourceReference(Border.BackgroundProperty, "PrimaryButtonBrush");
        _progressTrack.Child = _progressBar;
        panel.Children.Add(_progressTrack);
        _progressText = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        _progressText.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        panel.Children.Add(_progressText);

        var actions = new DockPanel { Margin = new Thickness(0, 20, 0, 0), LastChildFill = false };
        _skip = new Button { Content = "Überspringen", ToolTip = "Diese Version nicht mehr anbieten" };
        _skip.Click += (_, _) =>
        {
            var cfg = UpdateService.LoadPreferences();
            cfg.Skipped = UpdateService.KeyOf(_offer);
            UpdateService.SavePreferences(cfg);
            Close();
        };
        DockPanel.SetDock(_skip, Dock.Left);
        actions.Children.Add(_skip);

        _main = new Button
        {
            Content = UpdateService.CanSelfUpdate ? "Jetzt aktualisieren" : "Download-Seite öffnen",
            IsDefault = true,
            Margin = new Thickness(8, 0, 0, 0)
        };
        _main.SetResourceReference(StyleProperty, "PrimaryButton");
        _main.Click += OnMain;
        DockPanel.SetDock(_main, Dock.Right);
        actions.Children.Add(_main);

        // IsCancel lets Esc close the window. During a download this button reads "Abbrechen", and
        // closing triggers the Closing handler, which cancels the install.
        _later = new Button { Content = "Später", IsCancel = true };
        _later.Click += (_, _) => Close();
        DockPanel.SetDock(_later, Dock.Right);
        actions.Children.Add(_later);
        panel.Children.Add(actions);

        Content = panel;
        // With no install running, _cts is null and nothing happens.
        Closing += (_, _) => _cts?.Cancel();

        void Row(string label, string value, bool accent = false)
        {
            // The new row's index is the row count before it is added.
            var r = table.RowDefinitions.Count;
            table.RowDefinitions.Add(new RowDefinition());
            var l = new TextBlock { Text = label, Margin = new Thickness(0, 2, 18, 2) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            var v = new TextBlock { Text = value, Margin = new Thickness(0, 2, 0, 2) };
            v.SetResourceReference(TextBlock.ForegroundProperty, accent ? "Accent" : "Text");
            Grid.SetRow(l, r);
            Grid.SetRow(v, r);
            Grid.SetColumn(v, 1);
            table.Children.Add(l);
            table.Children.Add(v);
        }
    }

    /// <summary>Zeigt den Dialog; bei sichtbarem Fenster als Besitzer darüber, sonst zentriert auf dem Schirm.</summary>
    public static void Show(Window owner, UpdateOffer offer)
    {
        var dialog = new UpdateDialog(offer);
        // WPF rejects an Owner that has never been shown, so a hidden owner is replaced by
        // centring on the screen.
        if (owner.IsVisible)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        dialog.ShowDialog();
    }

    private async void OnMain(object sender, RoutedEventArgs e)
    {
        if (_done)
        {
            // Bewusst nach dem Schließen: beim Closing fragt der MainWindow-Dialog noch — erst außerhalb
            // des Handlers schließen, damit „Jetzt neu starten“ nicht leerläuft.
            var main = Owner ?? Application.Current.MainWindow;
            Close();
            main?.Dispatcher.BeginInvoke(() =>
            {
                // The flag is set before Close so that the main window's closing logic can see a
                // restart was requested.
                UpdateService.RestartPending = true;
                main.Close();
                // Abgebrochen (ungespeicherte Änderungen) → kein angekündigter Neustart stehen lassen.
                if (main.IsVisible)
                {
                    UpdateService.RestartPending = false;
                }
            });
            return;
        }
        if (!UpdateService.CanSelfUpdate)
        {
            UpdateService.OpenDownloadPage();
            Close();
            return;
        }
        // Skip and the main button stay disabled while downloading; "Später" becomes the cancel
        // button.
        _main.IsEnabled = false;
        _skip.IsEnabled = false;
        _later.Content = "Abbrechen";
        _progressTrack.Visibility = Visibility.Visible;
        _progressText.Visibility = Visibility.Visible;
        _progressText.Text = "Lade herunter …";

        _cts = new CancellationTokenSource();
        // Progress is created on the UI thread, so the callbacks can touch controls. p is a
        // fraction, for example 0.42 on a 300-pixel track gives 126 pixels and a 42 percent label.
        // At 1 the text switches to the verify-and-replace step.
        var progress = new Progress<double>(p =>
        {
            _progressBar.Width = Math.Max(0, _progressTrack.ActualWidth * p);
            _progressText.Text = p < 1 ? $"Lade herunter … {p:P0}" : "Prüfe und ersetze die Programmdatei …";
        });
        try
        {
            // Resumes on the UI thread, which the control updates below need.
            await UpdateService.InstallAsync(_offer, progress, _cts.Token).ConfigureAwait(true);
            _done = true;
            _progressBar.Width = _progressTrack.ActualWidth;
            _progressText.Text = "Update installiert.";
            _info.Text = "RalsaTia " + _offer.Label + " ist installiert und startet beim nächsten Öffnen. " +
                         "„Jetzt neu starten“ schließt das Programm (ungespeicherte Änderungen werden abgefragt) " +
                         "und öffnet die neue Version.";
            _main.Content = "Jetzt neu starten";
            _main.IsEnabled = true;
            _later.Content = "Später";
        }
        catch (OperationCanceledException)
        {
            // Cancellation mostly comes from closing the window; the controls are reset only if
            // the dialog is still open.
            if (IsVisible)
            {
                Reset();
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // An access error also offers the download page as a way out.
            Reset();
            if (MessageDialog.Show(this, "Update", ex.Message + "\n\nDie neue Version auf der Download-Seite öffnen?",
                    MessageBoxButton.YesNo, DialogIcon.Warning) == MessageBoxResult.Yes)
            {
                UpdateService.OpenDownloadPage();
            }
        }
        catch (Exception ex)
        {
            Reset();
            MessageDialog.Show(this, "Update fehlgeschlagen", ex.Message + "\n\nDie bisherige Version bleibt unverändert.",
                MessageBoxButton.OK, DialogIcon.Error);
        }
        finally
        {
            // Disposed and cleared on every outcome, so a later Closing does not cancel a disposed
            // source.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Restores the buttons and hides the progress display, as before a download started.
    /// </summary>
    private void Reset()
    {
        _main.IsEnabled = true;
        _skip.IsEnabled = true;
        _later.Content = "Später";
        _progressTrack.Visibility = Visibility.Collapsed;
        _progressText.Visibility = Visibility.Collapsed;
    }
}

/*
 * Hosts the MainView, mirrors its title, and stores the window's size and maximized state in the
 * app settings. The constructor restores the stored size, clamped to the minimums, and once the
 * window opens FitToScreen shrinks and recenters it if it does not fit. A close attempt is
 * cancelled first and the view asks whether to discard changes; if the user agrees,
 * _closeConfirmed is set and Close runs again, which then saves the placement and goes through. A
 * quit request from the view sets the flag directly and skips the question.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace RalsaTia.App;

/// <summary>
/// Das Fenster. Zeigt den Titel des Dokuments und merkt sich seine Lage in den Einstellungen — die Sorge um die
/// letzte Größe gehört dem Fenster selbst, nicht der <see cref="MainView"/>.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly MainView _view;
    private bool _closeConfirmed;

    public MainWindow(MainView view)
    {
        _view = view;
        Content = view;
        Title = "RalsaTia";
        MinWidth = 640;
        MinHeight = 420;

        var settings = RalsaTiaApp.Settings;
        // Example: a stored width of 500 gives 640.
        Width = Math.Max(MinWidth, settings.WindowWidth);
        Height = Math.Max(MinHeight, settings.WindowHeight);
        Opened += (_, _) => FitToScreen();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (settings.WindowMaximized) WindowState = WindowState.Maximized;

        try
        {
            using var logo = AssetLoader.Open(new Uri("avares://RalsaTia.App/Assets/logo.png"));
            Icon = new WindowIcon(new Avalonia.Media.Imaging.Bitmap(logo));
        }
        catch { /* ohne Logo reicht das Fenster ohne Logo */ }

        view.TitleChanged += (_, t) => Title = t;
        view.QuitRequested += (_, _) => { _closeConfirmed = true; Close(); };
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closeConfirmed)
        {
            SavePlacement();
            return;
        }
        // Cancellation has to be set before the await, since the close decision is read when
        // OnClosing returns; the approved path then closes again itself.
        e.Cancel = true;
        if (await _view.ConfirmDiscardAsync())
        {
            _closeConfirmed = true;
            SavePlacement();
            Close();
        }
    }

    private void SavePlacement()
    {
        var settings = RalsaTiaApp.Settings;
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Width and height are stored only in the Normal state, so maximizing keeps the last
        // normal size.
        if (WindowState == WindowState.Normal)
        {
            settings.WindowWidth = Bounds.Width;
            settings.WindowHeight = Bounds.Height;
        }
        settings.Save();
    }

    private void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this);
        if (screen == null) return;
        var area = screen.WorkingArea.ToRect(screen.Scaling);         // DIP-Einheit, passt zu width/height.
        if (Width <= area.Width && Height <= area.Height) return;

        // Example: a 1280×720 DIP working area and a 1360×880 window give 1260×700, leaving 10 DIP
        // on each side; the offset is converted to pixels with the scaling.
        Width = Math.Max(MinWidth, Math.Min(Width, area.Width - 20));
        Height = Math.Max(MinHeight, Math.Min(Height, area.Height - 20));
        Position = new PixelPoint(
            screen.WorkingArea.X + (int)((area.Width - Width) / 2 * screen.Scaling),
            screen.WorkingArea.Y + (int)((area.Height - Height) / 2 * screen.Scaling));
    }
}

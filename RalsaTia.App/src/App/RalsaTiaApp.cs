/*
 * Sets up the Avalonia application: registers an embedded font collection, then, once the
 * framework is initialized, loads settings, initializes company branding, applies a palette and
 * attaches a new MainView to whichever lifetime is running. Order matters: settings must be loaded
 * before the theme is chosen, and branding must be initialized before CompanyPalette is asked for
 * a palette.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Neo.Ui;
using RalsaTia.App.Services;

namespace RalsaTia.App;

public class RalsaTiaApp : Application
{
    /// <summary>
    /// Holds a fresh default instance until OnFrameworkInitializationCompleted replaces it with the
    /// loaded settings.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>
    /// Must be set before framework initialization completes, because it is read only once, when
    /// MainView is constructed.
    /// </summary>
    public static string? StartupFile { get; set; }
    public MainView? MainView { get; private set; }

    public static AppBuilder Configure(AppBuilder builder) =>
        builder.WithInterFont().ConfigureFonts(fm =>
        {
            // RalsaTia-Brand-Fonts (embedded).
            fm.AddFontCollection(new EmbeddedFontCollection(
                new Uri("fonts:RalsaTia", UriKind.Absolute),
                new Uri("avares://RalsaTia.App/Assets/Fonts", UriKind.Absolute)));
        });

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Settings = AppSettings.Load();
        // A blank author name is filled with the OS user name on desktop and left empty on mobile.
        if (string.IsNullOrWhiteSpace(Settings.AuthorName))
            Settings.AuthorName = Services.Platform.Current.IsMobile ? "" : Environment.UserName;

        // Firmen-Branding laden — vor dem Theme-Apply, damit die Firmenfarben
        // sofort greifen.
        CompanyBranding.Initialize();

        // Update-Check beim Start — nach Initialize, still.
        if (Settings.CheckUpdatesOnStartup)
            _ = CompanyBranding.CheckForUpdateAsync();

        // Theme ausschliesslich über die Neo-API.
        //   * Dark → Neo-Dark-Palette
        //   * sonst → Firmenpalette, falls vorhanden, ansonsten Neon
        Neo.Ui.Palette.Apply(this, Settings.Theme == "Dark"
            ? Neo.Ui.Palette.Dark
            : CompanyBranding.CompanyPalette() ?? Neo.Ui.Palette.Neon);

        var v = new MainView(StartupFile);
        MainView = v;

        // Desktop gets a window wrapping the view, single-view platforms get the view directly,
        // and any other lifetime gets neither.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(v);
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
            single.MainView = v;

        base.OnFrameworkInitializationCompleted();
    }
}

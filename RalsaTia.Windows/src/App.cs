using System.Windows;
using RalsaTia.Services;

namespace RalsaTia;

/// <summary>
/// Start des Windows-Programms: räumt Reste früherer Updates weg, lädt das gewählte Design (Neon
/// oder Dark, bei Firmen-Editionen in den Firmenfarben) und öffnet das Hauptfenster mit der Datei
/// aus der Befehlszeile. Nach dem Schließen startet es neu, wenn ein Update das verlangt.
/// </summary>
public sealed class App : Application
{
    /// <summary>The design chosen in the settings at start; SwitchUiTheme changes it through a restart.</summary>
    public static bool IsDark { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        UpdateService.CleanupLeftovers();
        IsDark = AppSettings.Load().Theme == "Dark";
        CompanyBranding.Initialize();
        var app = new App();
        // The design comes first: Controls.xaml and MainWindow look up its keys.
        app.Resources.MergedDictionaries.Add(CompanyBranding.LoadTheme(Theme(IsDark ? "Dark" : "Neon")));
        app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = Theme("Controls") });
        app.Run(new MainWindow(args.Length > 0 ? args[0] : null));
        UpdateService.RestartIfPending();
    }

    private static Uri Theme(string name) => new($"pack://application:,,,/RalsaTia;component/Themes/{name}.xaml");
}

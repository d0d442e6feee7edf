using Avalonia;
using RalsaTia.App;
using RalsaTia.App.Services;
using RalsaTia.Linux;

namespace RalsaTia.Linux;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Option arguments are skipped; the first other argument is the document.
        var file = args.FirstOrDefault(a => !a.StartsWith('-'));
        if (file?.StartsWith("file://", StringComparison.OrdinalIgnoreCase) == true) file = new Uri(file).LocalPath;
        RalsaTiaApp.StartupFile = file;
        Platform.Current = new LinuxPlatform();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static Avalonia.AppBuilder BuildAvaloniaApp()
        => RalsaTiaApp.Configure(AppBuilder.Configure<RalsaTiaApp>()
            .UsePlatformDetect())
            .LogToTrace();
}

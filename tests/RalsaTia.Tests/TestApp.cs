using Avalonia;
using Avalonia.Headless;
using RalsaTia.App;

[assembly: AvaloniaTestApplication(typeof(RalsaTia.Tests.TestApp))]

namespace RalsaTia.Tests;

/// <summary>
/// The headless tests run in the program's own RalsaTiaApp, configured by RalsaTiaApp.Configure as
/// Program.Main does (App.axaml, the embedded fonts:RalsaTia, the palette), with Skia and the headless
/// platform in place of the desktop. Settings and caches go to a folder of the tests' own.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var dir = Directory.CreateTempSubdirectory("ralsatia-app").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", dir);
        return RalsaTiaApp.Configure(AppBuilder.Configure<RalsaTiaApp>())
            .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

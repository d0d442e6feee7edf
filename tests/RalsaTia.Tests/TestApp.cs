using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(RalsaTia.Tests.TestApp))]

namespace RalsaTia.Tests;

/// <summary>
/// The headless application the Avalonia tests run in: Skia draws and lays out text with the
/// machine's fonts, as the program does.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize() => Styles.Add(new FluentTheme());
}

using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Arena.Tests.App.TestApp))]

namespace Arena.Tests.App;

/// <summary>The launcher's own <c>App</c> (Fluent, dark) on Avalonia's headless platform with Skia, as the
/// capture mode runs it, so the launcher's embedded font loads, for every view test.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<global::Arena.Launcher.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

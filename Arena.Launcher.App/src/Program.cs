using Avalonia;
using Avalonia.Headless;

namespace Arena.Launcher.App;

/// <summary>Açılış biçimi: olağan akış, ilk açılışta kurulum ekranı, kaldırma ekranı.</summary>
public enum StartMode
{
    Normal,
    Install,
    Uninstall,
}

public static class Program
{
    /// <summary>
    /// <c>--cli komut [...] [--out dosya]</c>: komut satırı modu, çıkış kodu komutunki.
    /// <c>--capture klasör [--only kimlik] [--name ad] [--sample] [--wide]</c>: ekranları PNG olarak kaydeder.
    /// <c>--uninstall</c>: kaldırma ekranı (kaldırma kaydının komutu). Diğer her açılış pencereyi açar.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var paths = LauncherPaths.Default();
        if (args.Length > 0 && args[0] == LauncherCli.Switch)
        {
            CrashReport.InstallBackground(paths);
            return CliHost.RunAsync(paths, args[1..]).GetAwaiter().GetResult();
        }
        var capture = Array.IndexOf(args, "--capture");
        if (capture >= 0)
        {
            AppBuilder.Configure<App>()
                .UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .SetupWithoutStarting();
            CrashReport.Install(paths, silent: true);
            var directory = capture + 1 < args.Length && !args[capture + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[capture + 1]
                : Path.Combine(Environment.CurrentDirectory, "kareler");
            return Capture.Run(directory, args);
        }

        var exe = Environment.ProcessPath ?? paths.LauncherExe;
        var mode = ModeOf(args, LauncherInstallers.Create(paths).IsInstalledLocation(exe));
        // Başka bir başlatıcı açıksa o öne gelir, bu açılış biter.
        if (!App.ClaimSingleInstance(paths))
            return 0;
        return BuildAvaloniaApp(() => new App { Paths = paths, Exe = exe, Mode = mode }).StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Kaldırma isteği önce gelir; kurulu yerde olmayan kopya (indirilip ilk kez açılan) kurulum ekranını açar.</summary>
    public static StartMode ModeOf(string[] args, bool installedLocation) =>
        args.Contains(ShellInstaller.UninstallSwitch) ? StartMode.Uninstall
        : !installedLocation ? StartMode.Install
        : StartMode.Normal;

    private static AppBuilder BuildAvaloniaApp(Func<App> app) =>
        AppBuilder.Configure(app).UsePlatformDetect().LogToTrace();
}

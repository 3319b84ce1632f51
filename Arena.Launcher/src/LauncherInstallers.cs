namespace Arena.Launcher;

/// <summary>
/// Platforma göre kurulum kabuğunu seçer: macOS'ta .app paketi, diğerlerinde kopya, kısayollar ve
/// kaldırma kaydı (son ikisi yalnız Windows'ta).
/// </summary>
public static class LauncherInstallers
{
    public static ILauncherInstaller Create(LauncherPaths paths)
        => OperatingSystem.IsMacOS() ? new MacInstaller(paths) : new ShellInstaller(paths);
}

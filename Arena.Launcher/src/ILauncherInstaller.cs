namespace Arena.Launcher;

/// <summary>Kurulum kabuğu: başlatıcıyı uygulamalar klasörüne kopyalar, kısayol açar, sürüm ve
/// kaldırma kaydını yazar.</summary>
public interface ILauncherInstaller
{
    /// <summary>
    /// Installed state as a whole; IsInstalledLocation checks one specific executable path.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>Verilen dosya kurulu başlatıcının kendisi mi.</summary>
    bool IsInstalledLocation(string exePath);

    /// <summary><paramref name="sourceExe"/>'yi uygulamalar klasörüne kopyalar ve gerekirse kısayol açar.
    /// Dönüş başlatıcının çalıştırılacağı yol.</summary>
    string Install(string sourceExe, string version, bool desktopShortcut = true, bool startMenuShortcut = true);

    /// <summary>Sürüm ve kaldırma kaydını yazar.</summary>
    void Register(string version);

    /// <summary>
    /// Reads one named value from the registration; the return is nullable, so callers must handle
    /// null.
    /// </summary>
    object? RegisteredValue(string name);

    /// <summary>Başlatıcıyı ve kısayolları kaldırır.</summary>
    bool Uninstall(bool removeGame = true, string? runningExe = null, bool removeSettings = false);
}

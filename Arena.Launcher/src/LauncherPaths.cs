using System.Security.Cryptography;
using System.Text;

namespace Arena.Launcher;

/// <summary>
/// Başlatıcının dosya yerleri. Kök kullanıcının veri klasöründedir; ARENA_LAUNCHER_ROOT verilirse
/// her şey (kısayollar ve macOS'ta .app dahil) o kökün altında kalır: deneme kurulumu.
/// </summary>
public sealed class LauncherPaths
{
    public const string RootVariable = "ARENA_LAUNCHER_ROOT";
    public const string ProductName = "Tengri Arenası";
    private const string ExeName = "TengriArenasi-Baslatici";
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>Verilen kökte deneme kurulumu.</summary>
    public LauncherPaths(string root) : this(root, true)
    {
    }

    private LauncherPaths(string root, bool sandbox)
    {
        Root = Path.GetFullPath(root ?? throw new ArgumentNullException(nameof(root)));
        IsSandbox = sandbox;
    }

    public static LauncherPaths Default()
    {
        // An empty variable counts as unset.
        var root = Environment.GetEnvironmentVariable(RootVariable);
        if (!string.IsNullOrEmpty(root)) return new LauncherPaths(root, true);
        return new LauncherPaths(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "TengriArenasi"), false);
    }

    public string Root { get; }
    public bool IsSandbox { get; }
    public bool IsMac => OperatingSystem.IsMacOS();

    /// <summary>macOS'ta başlatıcı .app paketi olarak kurulur; denemede kökün altında.</summary>
    public string AppBundle => Path.Combine(IsSandbox ? Path.Combine(Root, "Applications") : "/Applications",
        ProductName + ".app");

    /// <summary>Kurulu başlatıcının klasörü (macOS'ta paketin Contents/MacOS'u).</summary>
    public string LauncherDirectory => IsMac
        ? Path.Combine(AppBundle, "Contents", "MacOS")
        : Path.Combine(Root, "Baslatici");

    public string LauncherExe => Path.Combine(LauncherDirectory, ExeName + (OperatingSystem.IsWindows() ? ".exe" : string.Empty));
    public string GameDirectory => Path.Combine(Root, "Oyun");
    public string LogFile => Path.Combine(Root, "launcher.log");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    /// <summary>Hatırlanan oturumun şifreli dosyası (SessionVault).</summary>
    public string SessionFile => Path.Combine(Root, "session.bin");

    public string DesktopShortcut => Path.Combine(
        IsSandbox ? Path.Combine(Root, "Masaustu") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        ProductName + ".lnk");

    public string StartMenuShortcut => Path.Combine(
        IsSandbox ? Path.Combine(Root, "BaslatMenusu") : Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        ProductName + ".lnk");

    /// <summary>HKCU altındaki kaldırma anahtarı; deneme kökü kendi anahtarını alır.</summary>
    public string UninstallKey => UninstallRoot + "TengriArenasi" + (IsSandbox
        ? "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Root)), 0, 4).ToLowerInvariant()
        : string.Empty);

    /// <summary>Exe'yi içeren .app paketi (en yakın üst klasör); yoksa null.</summary>
    public static string? BundleOf(string exe)
    {
        for (var dir = Path.GetDirectoryName(Path.GetFullPath(exe)); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            if (dir.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                return dir;
        }
        return null;
    }
}

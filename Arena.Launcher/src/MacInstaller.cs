using System.Diagnostics;
using System.Text.Json;

namespace Arena.Launcher;

/// <summary>
/// macOS kurulumu: başlatıcının .app paketi <see cref="LauncherPaths.AppBundle"/>'a kopyalanır.
/// Kısayol yoktur; sürüm ve kaldırma kaydı kökteki küçük bir dosyada tutulur.
/// </summary>
public sealed class MacInstaller : ILauncherInstaller
{
    private const string StagingSuffix = ".kurulum";

    private readonly LauncherPaths _paths;

    public MacInstaller(LauncherPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    private string RecordFile => Path.Combine(_paths.Root, "install.json");

    public bool IsInstalled => Directory.Exists(_paths.AppBundle);

    public bool IsInstalledLocation(string exePath)
        => LauncherPaths.BundleOf(exePath) is { } bundle && ShellInstaller.SamePath(bundle, _paths.AppBundle);

    /// <summary>Çalışan paketi kopyalar; kısayol seçenekleri macOS'ta yok sayılır. Dönüş kurulu paketteki exe.</summary>
    public string Install(string sourceExe, string version, bool desktopShortcut = true, bool startMenuShortcut = true)
    {
        var source = LauncherPaths.BundleOf(sourceExe)
            ?? throw new IOException("Başlatıcı bir .app paketinin içinden çalışmıyor: " + sourceExe);
        var bundle = _paths.AppBundle;
        if (!ShellInstaller.SamePath(source, bundle))
        {
            // The copy is made beside the target and swapped in, so a failed copy leaves the
            // installed bundle as it was.
            var staging = bundle + StagingSuffix;
            DeleteTree(staging);
            CopyTree(source, staging);
            DeleteTree(bundle);
            Directory.Move(staging, bundle);
        }
        Register(version);
        return Path.Combine(bundle, Path.GetRelativePath(source, Path.GetFullPath(sourceExe)));
    }

    public void Register(string version)
    {
        var record = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DisplayName"] = LauncherPaths.ProductName,
            ["DisplayVersion"] = version,
            ["Publisher"] = ShellInstaller.Publisher,
            ["InstallLocation"] = _paths.AppBundle,
        };
        Directory.CreateDirectory(_paths.Root);
        File.WriteAllText(RecordFile, JsonSerializer.Serialize(record));
    }

    public object? RegisteredValue(string name)
    {
        try
        {
            if (!File.Exists(RecordFile)) return null;
            var record = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RecordFile));
            return record is not null && record.TryGetValue(name, out var value) ? value : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Çalışan paket de silinebilir (unix); geride bırakılan bir şey olmadığından hep false.</summary>
    public bool Uninstall(bool removeGame = true, string? runningExe = null, bool removeSettings = false)
    {
        DeleteTree(_paths.AppBundle);
        DeleteFile(RecordFile);
        if (removeGame) DeleteTree(_paths.GameDirectory);
        if (removeSettings)
        {
            DeleteFile(_paths.SettingsFile);
            DeleteFile(_paths.SessionFile);
            DeleteFile(_paths.LogFile);
            // Oturumun anahtarı da anahtarlıktan silinir.
            var keychain = new MacKeychain();
            if (keychain.Available)
                keychain.Delete(KeychainSecretStore.Service, KeychainSecretStore.AccountFor(_paths.Root));
        }
        if (_paths.IsSandbox) DeleteIfEmpty(Path.GetDirectoryName(_paths.AppBundle)!);
        DeleteIfEmpty(_paths.Root);
        return false;
    }

    /// <summary>Klasörü (bağlantıları izlemeden) ya da dosyayı siler; silinemeyen kalır, hata atılmaz.</summary>
    public static void DeleteTree(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A link to a folder is removed as a link; the folder it points at is left alone.
            if (info.LinkTarget is not null || File.Exists(path)) info.Delete();
            else if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Paketi Launch Services ile yeni bir kopya olarak açar (<c>open -n</c>).</summary>
    public static void OpenBundle(string bundle, IReadOnlyDictionary<string, string>? environment, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
        info.ArgumentList.Add("-n");
        // open does not pass this process's environment on, so what the new copy needs is given
        // explicitly.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            info.ArgumentList.Add("--env");
            info.ArgumentList.Add(name + "=" + value);
        }
        info.ArgumentList.Add(bundle);
        var arguments = args.ToList();
        if (arguments.Count > 0)
        {
            info.ArgumentList.Add("--args");
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
        }
        using (Process.Start(info)) { }
    }

    internal static void DeleteFile(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    internal static void DeleteIfEmpty(string directory)
    {
        try
        {
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var entry in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            var destination = Path.Combine(target, entry.Name);
            // Bağlantılar (Frameworks/*/Current gibi) bağlantı olarak kopyalanır.
            if (entry.LinkTarget is { } link)
            {
                if (entry is DirectoryInfo) Directory.CreateSymbolicLink(destination, link);
                else File.CreateSymbolicLink(destination, link);
            }
            else if (entry is DirectoryInfo) CopyTree(entry.FullName, destination);
            // File.Copy keeps the unix mode, so executables stay executable.
            else File.Copy(entry.FullName, destination, overwrite: true);
        }
    }
}

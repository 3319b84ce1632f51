/*
 * Applies the unix-only parts of an install: each listed entry becomes its recorded symbolic link
 * or gets its mode set. Paths are resolved against the install root, and entries landing outside
 * it are skipped.
 */
namespace Arena.Launcher;

/// <summary>
/// Kurulan dosyaları unix üzerinde işler: çalıştırılabilirlik bitleri ve
/// sembolik bağlantılar. Windows'ta bir şey yapmaz.
/// </summary>
public static class PackageFiles
{
    public static void Finish(string directory, IEnumerable<ManifestFile> files)
    {
        if (OperatingSystem.IsWindows()) return;

        var root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);

        foreach (var file in files)
        {
            var path = Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var fullPath = Path.GetFullPath(path);
            if (!IsWithin(root, fullPath, allowRoot: false)) continue;

            if (file.Link is not null)
            {
                // The link text resolves from the link's own folder. Pointing at the root itself
                // is allowed.
                var linkTarget = Path.GetFullPath(file.Link, Path.GetDirectoryName(fullPath)!);
                if (!IsWithin(root, linkTarget, allowRoot: true)) continue;

                // A matching link is left alone. Otherwise any file at path is replaced by a link
                // holding the raw text.
                if (!IsLinkTo(path, file.Link))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.Delete(path);
                    File.CreateSymbolicLink(path, file.Link);
                }
                continue;
            }

            UnixMode.Apply(path, file.Mode);
        }
    }

    private static bool IsWithin(string root, string fullPath, bool allowRoot)
    {
        // For example, with root /g, /g/bin/a gives "bin/a" and counts as inside, while /other
        // gives "../other" and counts as outside.
        var relative = Path.GetRelativePath(root, fullPath);
        if (relative == ".") return allowRoot;
        return relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    /// <summary>Yolun verilen hedefe işaret eden bir bağlantı olup olmadığını söyler.</summary>
    public static bool IsLinkTo(string path, string target)
    {
        try
        {
            var info = new FileInfo(path);
            return info.LinkTarget is not null && info.LinkTarget == target;
        }
        catch (IOException)
        {
            return false;
        }
    }
}

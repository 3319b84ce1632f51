namespace Arena.Launcher;

/// <summary>Bir yayının imzalı tanımı: ne, hangi kanal ve platform için, hangi dosyalarla.</summary>
public sealed class ReleaseManifest
{
    /// <summary>"game" ya da "launcher".</summary>
    public string Kind { get; init; } = string.Empty;

    public string Channel { get; init; } = string.Empty;

    public string Platform { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    /// <summary>Oyun paketinin sürümü; sunucununkiyle karşılaştırılır.</summary>
    public string GameVersion { get; init; } = string.Empty;

    /// <summary>Bu sürümü kurabilecek en eski başlatıcı; "" sınır yok demek.</summary>
    public string MinLauncherVersion { get; init; } = string.Empty;

    /// <summary>Başlatılacak dosyanın yolu; <see cref="Files"/> içinde olmalı.</summary>
    public string Executable { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    public DateTime PublishedAt { get; init; }

    public IReadOnlyList<ManifestFile> Files { get; init; } = Array.Empty<ManifestFile>();

    public static bool IsChannel(string? channel) => channel is "stable" or "test";

    /// <summary>
    /// Rejects a manifest that could write outside the install folder or that contradicts itself.
    /// Paths are compared case-insensitively, so two entries cannot land on one file on Windows or
    /// macOS.
    /// </summary>
    public void Validate()
    {
        if (Kind is not ("game" or "launcher"))
            throw Invalid("tür bilinmiyor (" + Kind + ")");
        if (!IsChannel(Channel))
            throw Invalid("kanal bilinmiyor (" + Channel + ")");
        if (!LauncherPlatform.IsKnown(Platform))
            throw Invalid("platform bilinmiyor (" + Platform + ")");
        // The version names the install folder, so it must be a plain name.
        if (string.IsNullOrEmpty(Version) || Version.Length > 64 || Version.Trim('.').Length == 0
            || !Version.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+' or '_'))
            throw Invalid("sürüm geçersiz (" + Version + ")");
        if (Files is null || Files.Count == 0)
            throw Invalid("dosya listesi boş");

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            if (file is null || !IsSafePath(file.Path))
                throw Invalid("güvensiz dosya yolu (" + file?.Path + ")");
            if (!paths.Add(file.Path))
                throw Invalid("aynı yol iki kez (" + file.Path + ")");
            for (var slash = file.Path.IndexOf('/'); slash > 0; slash = file.Path.IndexOf('/', slash + 1))
                folders.Add(file.Path[..slash]);
            if (file.Size < 0 || file.Mode is < 0 or > 0xFFF)
                throw Invalid("boyut ya da izin geçersiz (" + file.Path + ")");
            if (file.Link is not null)
            {
                // The target is resolved from the link's own folder and must stay inside the root.
                var folder = file.Path.Contains('/') ? file.Path[..file.Path.LastIndexOf('/')] : string.Empty;
                if (file.Link.Length == 0 || file.Link.StartsWith('/') || file.Link.Contains('\\') || file.Link.Contains(':')
                    || !StaysInside(folder.Length > 0 ? folder + "/" + file.Link : file.Link))
                    throw Invalid("bağlantı kurulum klasörünün dışını gösteriyor (" + file.Path + ")");
                continue;
            }
            if (file.Sha256 is not { Length: 64 } || !file.Sha256.All(char.IsAsciiHexDigitLower))
                throw Invalid("özet geçersiz (" + file.Path + ")");
        }
        // A path cannot be both a file (or link) and a folder of another file: writing through a
        // link named like a folder would land elsewhere.
        var clash = paths.FirstOrDefault(folders.Contains);
        if (clash is not null)
            throw Invalid("dosya ile klasör aynı adda (" + clash + ")");
        if (string.IsNullOrEmpty(Executable) || !paths.Contains(Executable))
            throw Invalid("başlatılacak dosya listede yok (" + Executable + ")");
    }

    private static UpdateException Invalid(string reason)
        => new("Güncelleme bilgisi geçersiz: " + reason + "; reddedildi.");

    /// <summary>
    /// A relative path with '/' only: no root, no drive, no empty, "." or ".." step, no
    /// backslash or control character.
    /// </summary>
    private static bool IsSafePath(string? path)
        => !string.IsNullOrEmpty(path) && path.Length <= 400
           && !path.Any(c => char.IsControl(c) || c is '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|')
           && path.Split('/').All(step => step.Length > 0 && step != "." && step != "..");

    /// <summary>Walks the steps of a relative path; true when it never climbs above the start.</summary>
    private static bool StaysInside(string path)
    {
        var depth = 0;
        foreach (var step in path.Split('/'))
        {
            if (step == "..") depth--;
            else if (step.Length > 0 && step != ".") depth++;
            if (depth < 0) return false;
        }
        return true;
    }
}

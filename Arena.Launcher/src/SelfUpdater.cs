namespace Arena.Launcher;

/// <summary>
/// Başlatıcının kendi sürümünü günceller: yeni sürüm saptanır, indirilir
/// ve yerine konur. Eski sürüm yanında saklanır; yeni sürüm yerinde
/// değilse bir sonraki temizlikte geri alınır. Paket kipinde taşınan şey
/// tek dosya değil, .app paketinin tamamı.
/// </summary>
public sealed class SelfUpdater
{
    public const string OldSuffix = ".eski";
    public const string NewSuffix = ".yeni";

    private readonly UpdateSource _source;
    private readonly string _exePath;
    private readonly string _currentVersion;
    // Paket kipinde exe'nin içinde taşındığı .app; tek dosya kipinde
    // boş. OldSuffix/NewSuffix eki exe'ye değil paketin kendisine eklenir.
    private readonly string? _bundle;

    public SelfUpdater(
        UpdateSource source,
        string exePath,
        string currentVersion,
        bool? bundleMode = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // The full path keeps OldPath, StagingPath and UpdateDirectory the same whatever the
        // working directory is.
        _exePath = Path.GetFullPath(exePath ?? throw new ArgumentNullException(nameof(exePath)));
        _currentVersion = currentVersion
                          ?? throw new ArgumentNullException(nameof(currentVersion));
        // If bundleMode is left null, macOS turns on bundle mode. When no .app is found, it falls
        // back to single-file mode without an error. Only an explicit true throws.
        if (bundleMode ?? OperatingSystem.IsMacOS())
        {
            _bundle = LauncherPaths.BundleOf(_exePath);
            if (_bundle is null && bundleMode == true)
                throw new ArgumentException(
                    "Paket kipinde exe bir .app paketinin içinde olmalı.", nameof(exePath));
        }
    }

    /// <summary>Paket kipindeki .app (tek dosya kipinde yok).</summary>
    public string? Bundle => _bundle;

    /// <summary>
    /// Bir önceki sürüm artığı; paket kipinde klasörün kendisi.
    /// </summary>
    public string OldPath => (_bundle ?? _exePath) + OldSuffix;
    public string StagingPath => (_bundle ?? _exePath) + NewSuffix;

    private string UpdateDirectory =>
        Path.Combine(Path.GetDirectoryName(_exePath)!, "update");

    /// <summary>
    /// Önce kararlı kanala bakar; "test" kanalında test manifestini de
    /// dener ve ikisinden daha yeni olanı seçer. Seçilen sürüm mevcut
    /// sürümden yeni değilse null döner.
    /// </summary>
    public async Task<ReleaseManifest?> CheckAsync(
        string channel = "stable",
        CancellationToken cancel = default)
    {
        ReleaseManifest? best = null;
        try
        {
            // On the stable channel a failure here propagates to the caller. On the test channel
            // it is swallowed so the test manifest can still be tried.
            best = await _source.FetchManifestAsync(
                    "launcher", "stable", cancel)
                .ConfigureAwait(false);
        }
        catch (UpdateException) when (channel == "test")
        {
            // Test kanalında kararlı manifest olmadan da devam edilir.
        }
        if (channel == "test")
        {
            try
            {
                ReleaseManifest onTest = await _source.FetchManifestAsync(
                        "launcher", "test", cancel)
                    .ConfigureAwait(false);
                // If the two versions are equal, the stable manifest is kept because only a
                // strictly greater test version replaces it.
                if (best is null
                    || VersionNumber.Compare(onTest.Version, best.Version) > 0)
                    best = onTest;
            }
            catch (UpdateException) when (best is not null)
            {
                // Kararlı manifest elde olduğunda test kanalındaki hata
                // güncellemeyi düşürmez.
            }
        }
        return best is not null && IsNewer(best) ? best : null;
    }

    public bool IsNewer(ReleaseManifest manifest)
        => VersionNumber.Compare(manifest.Version, _currentVersion) > 0;

    /// <summary>
    /// An empty MinLauncherVersion means the game sets no minimum launcher version.
    /// </summary>
    public bool IsTooOldFor(ReleaseManifest gameManifest)
        => gameManifest.MinLauncherVersion.Length > 0
           && VersionNumber.Compare(_currentVersion,
                gameManifest.MinLauncherVersion) < 0;

    /// <summary>
    /// Güncellemeyi uygular ve yeni ikilinin yolunu döndürür. Eskisi
    /// <see cref="OldPath"/> adıyla kalır; indirme başarısız olursa
    /// mevcut dosyaya dokunulmaz.
    /// </summary>
    public async Task<string> ApplyAsync(
        ReleaseManifest manifest,
        Action<long>? onBytes = null,
        CancellationToken cancel = default)
    {
        manifest.Validate();
        // Kind and version are checked again here, so a manifest that did not come through
        // CheckAsync still cannot install an older or equal version.
        if (manifest.Kind != "launcher" || !IsNewer(manifest))
            throw new UpdateException("Başlatıcı güncellemesi geçersiz (tür ya da sürüm).");

        if (_bundle is not null)
            return await ApplyBundleAsync(manifest, _bundle, onBytes, cancel)
                .ConfigureAwait(false);

        // Single-file mode refuses macOS packages. ApplyBundleAsync refuses everything else.
        if (LauncherPlatform.IsMacPlatform(manifest.Platform))
            throw new UpdateException(
                $"Başlatıcı güncellemesi bu platforma ait değil ({LauncherPlatform.Normalize(manifest.Platform)}).");

        ManifestFile file = manifest.Files.First(candidate =>
            string.Equals(candidate.Path, manifest.Executable, StringComparison.OrdinalIgnoreCase));

        Directory.CreateDirectory(UpdateDirectory);
        // The part file is named after the content hash, so two different versions never share a
        // partial download.
        string part = Path.Combine(UpdateDirectory, file.Sha256 + ".part");
        await _source.DownloadAsync(
                "launcher", file, part, onBytes, cancel)
            .ConfigureAwait(false);

        // File.Move without overwrite throws if the destination exists, so any leftover old copy
        // is removed first.
        if (File.Exists(OldPath)) File.Delete(OldPath);
        // The current executable is moved aside rather than overwritten. If the process stops
        // before the next move, CleanUp finds the executable missing and restores OldPath.
        File.Move(_exePath, OldPath);
        try
        {
            // Any failure here, including cancellation, is followed by moving the old executable
            // back before the exception is rethrown.
            File.Move(part, _exePath);
            UnixMode.Apply(_exePath, file.Mode);
        }
        catch
        {
            // Taşıma başarısızsa eski sürüm geri konur.
            File.Move(OldPath, _exePath);
            throw;
        }
        return _exePath;
    }

    /// <summary>
    /// Paket kipinde uygular: mevcut paketteki boyutu ve hash'i tutan
    /// dosyalar yeniden indirilmeden kopyalanır.
    /// </summary>
    private async Task<string> ApplyBundleAsync(
        ReleaseManifest manifest,
        string bundle,
        Action<long>? onBytes,
        CancellationToken cancel)
    {
        if (!LauncherPlatform.IsMacPlatform(manifest.Platform))
            throw new UpdateException(
                $"Başlatıcı güncellemesi bu platforma ait değil ({LauncherPlatform.Normalize(manifest.Platform)}).");

        // Yarım kalmış bir önceki denemenin artığı önce temizlenir.
        string staging = StagingPath;
        MacInstaller.DeleteTree(staging);
        Directory.CreateDirectory(staging);
        try
        {
            foreach (ManifestFile file in manifest.Files)
            {
                // Bağlantı girdileri indirilmez.
                if (file.Link is not null)
                    continue;
                string relative = file.Path.Replace('/', Path.DirectorySeparatorChar);
                string target = Path.Combine(staging, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                string current = Path.Combine(bundle, relative);
                // The size is checked first, so a file is hashed only when it could match. Files
                // that match by size and hash are copied, not downloaded.
                bool reuse = File.Exists(current)
                             && new FileInfo(current).Length == file.Size
                             && await ManifestSigner.HashFileAsync(current, cancel)
                                 .ConfigureAwait(false) == file.Sha256;
                if (reuse)
                {
                    File.Copy(current, target, overwrite: true);
                    // Reused files are reported with their full size, so progress totals are the
                    // same whether a file was copied or downloaded.
                    onBytes?.Invoke(file.Size);
                    continue;
                }

                string part = target + ".part";
                await _source.DownloadAsync(
                        "launcher", file, part, onBytes, cancel)
                    .ConfigureAwait(false);
                File.Move(part, target, overwrite: true);
            }
            PackageFiles.Finish(staging, manifest.Files);
        }
        catch
        {
            // On any failure, including cancellation, only the staging folder is removed, and the
            // installed bundle is left as it was.
            MacInstaller.DeleteTree(staging);
            throw;
        }

        // This uses the same swap as single-file mode, with whole directories: the current bundle
        // becomes OldPath, then staging takes its place. If that second move fails, the first is
        // undone.
        MacInstaller.DeleteTree(OldPath);
        Directory.Move(bundle, OldPath);
        try
        {
            Directory.Move(staging, bundle);
        }
        catch
        {
            Directory.Move(OldPath, bundle);
            throw;
        }
        // Manifest paths use '/', so the executable path is converted before it is joined onto the
        // bundle.
        return Path.Combine(bundle,
            manifest.Executable.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Bir önceki sürüm artığını temizler ve durum notunu döndürür.
    /// </summary>
    public string CleanUp()
    {
        if (_bundle is not null)
            return CleanUpBundle(_bundle);

        string note = "temiz";
        // Ana exe yoksa yeniden adlandırılmış eski sürüm geri yerleştirilir.
        if (!File.Exists(_exePath) && File.Exists(OldPath))
        {
            File.Move(OldPath, _exePath);
            note = "geri alındı";
        }
        else if (File.Exists(OldPath))
        {
            try
            {
                File.Delete(OldPath);
                note = "eski sürüm silindi";
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be deleted yet is left in place and tried again on the next
                // cleanup.
                note = "eski sürüm henüz silinemedi";
            }
        }
        // Failures to remove the download folder are ignored. Leftover .part files go on the next
        // run.
        try
        {
            if (Directory.Exists(UpdateDirectory))
                Directory.Delete(UpdateDirectory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return note;
    }

    private string CleanUpBundle(string bundle)
    {
        string note = "temiz";
        if (!Directory.Exists(bundle) && Directory.Exists(OldPath))
        {
            Directory.Move(OldPath, bundle);
            note = "geri alındı";
        }
        else if (Directory.Exists(OldPath))
        {
            MacInstaller.DeleteTree(OldPath);
            // Success is judged by whether the folder is still there after DeleteTree.
            note = Directory.Exists(OldPath)
                ? "eski sürüm henüz silinemedi"
                : "eski sürüm silindi";
        }
        // Uygulanmadan kalmış güncelleme artığı da silinir.
        MacInstaller.DeleteTree(StagingPath);
        return note;
    }
}

using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Arena.Launcher;

/// <summary>
/// Oyunu <see cref="LauncherPaths.GameDirectory"/> altına kurar. Yeni sürüm staging/ içinde
/// hazırlanır, versions/&lt;sürüm&gt; adıyla yerine konur ve kurulu kayıt (installed.json) onu
/// gösterince geçiş tamamlanır; önceki sürüm geri dönüş için saklanır. Aynı sürüm yerinde onarılır.
/// Yarım indirmeler downloads/ içinde kalır, durdurulan indirme kaldığı yerden sürer.
/// </summary>
public sealed class GameInstaller
{
    private const string Kind = "game";

    private readonly UpdateSource _source;

    public GameInstaller(LauncherPaths paths, UpdateSource source)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _source = source ?? throw new ArgumentNullException(nameof(source));
        Root = Path.GetFullPath(paths.GameDirectory);
    }

    /// <summary>Oyunun bütün dosyalarının kökü.</summary>
    public string Root { get; }

    private string StateFile => Path.Combine(Root, "installed.json");
    private string VersionsDirectory => Path.Combine(Root, "versions");
    private string StagingDirectory => Path.Combine(Root, "staging");
    private string DownloadDirectory => Path.Combine(Root, "downloads");

    /// <summary>Kurulu sürüm; kurulu değilse ya da kayıt okunamıyorsa null.</summary>
    public InstalledGame? Current => Load()?.Game;

    /// <summary>Kurulu sürümün manifesti (doğrulama ve onarım bununla yapılır).</summary>
    public ReleaseManifest? CurrentManifest => Load()?.Manifest;

    /// <summary>Başlatılacak dosya; kurulu değilse ya da dosya yoksa null.</summary>
    public string? ExecutablePath => Current?.Executable is { Length: > 0 } exe && File.Exists(exe) ? exe : null;

    /// <summary>Hangi dosyaların indirileceğini, hangilerinin kurulu oyundan alınacağını söyler.
    /// Kurulu dosyalar boyutla yoklanır; içerik kurulumda özetle denetlenir.</summary>
    public Task<UpdatePlan> PlanAsync(ReleaseManifest manifest, CancellationToken cancel = default)
        => Task.Run(() => Plan(manifest, Load()), cancel);

    private static UpdatePlan Plan(ReleaseManifest manifest, State? state)
    {
        var download = new List<ManifestFile>();
        var reuse = new List<(ManifestFile File, string LocalRelativePath)>();
        var installed = state?.Manifest.Files.Where(file => file.Link is null).ToList() ?? [];
        var byPath = installed.ToDictionary(file => file.Path, StringComparer.Ordinal);
        var bySha = installed.ToLookup(file => file.Sha256, StringComparer.Ordinal);
        foreach (var file in manifest.Files)
        {
            if (file.Link is not null) continue;
            // The same path is preferred; any installed file with the same content will do.
            var local = byPath.TryGetValue(file.Path, out var old) && old.Sha256 == file.Sha256
                && Present(state!.Game.Directory, file.Path, file.Size)
                    ? file.Path
                    : bySha[file.Sha256].FirstOrDefault(other => Present(state!.Game.Directory, other.Path, file.Size))?.Path;
            if (local is not null) reuse.Add((file, local));
            else download.Add(file);
        }
        return new UpdatePlan { Download = download, Reuse = reuse, DownloadBytes = download.Sum(file => file.Size) };
    }

    private static bool Present(string directory, string relative, long size)
    {
        var info = new FileInfo(Combine(directory, relative));
        return info.Exists && info.LinkTarget is null && info.Length == size;
    }

    /// <summary>
    /// Installs <paramref name="manifest"/>. Another version is staged and swapped in, keeping the
    /// installed one for <see cref="Rollback"/>; the same version is repaired in place. Partial
    /// downloads stay in downloads/ when cancelled or failed, and the next call resumes them.
    /// </summary>
    public async Task<UpdateResult> InstallAsync(ReleaseManifest manifest, IProgress<UpdateProgress>? progress = null,
        CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        manifest.Validate();
        if (manifest.Kind != Kind)
            throw new UpdateException("Güncelleme bilgisi oyuna ait değil; reddedildi.");
        if (LauncherPlatform.Normalize(manifest.Platform) != LauncherPlatform.Normalize(_source.GamePlatform))
            throw new UpdateException("Güncelleme bilgisi başka bir platforma ait (" + LauncherPlatform.Label(manifest.Platform) + "); reddedildi.");

        var meter = new Meter(progress);
        meter.Start("Hazırlanıyor", 0, 0, false);
        var state = Load();
        var plan = Plan(manifest, state);
        var repair = state is not null && state.Game.Version == manifest.Version && Directory.Exists(state.Game.Directory);
        var directory = repair ? state!.Game.Directory : StagingDirectory;
        if (!repair)
        {
            // A staging folder left by an earlier attempt is rebuilt; its downloads are in downloads/.
            MacInstaller.DeleteTree(StagingDirectory);
            RemoveStrayVersions(state);
        }
        Directory.CreateDirectory(directory);

        // Reused files are copied into staging (or checked where they are when repairing) and
        // hashed; one whose content differs from the manifest is downloaded after all.
        var fetch = new List<ManifestFile>(plan.Download);
        var reused = 0;
        if (plan.Reuse.Count > 0)
            meter.Start(repair ? "Doğrulanıyor" : "Kopyalanıyor", plan.Reuse.Sum(item => item.File.Size), plan.Reuse.Count, !repair);
        foreach (var (file, local) in plan.Reuse)
        {
            cancel.ThrowIfCancellationRequested();
            var target = Combine(directory, file.Path);
            if (!repair || local != file.Path)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Combine(state!.Game.Directory, local), target, overwrite: true);
            }
            if (await ManifestSigner.HashFileAsync(target, cancel) == file.Sha256) reused++;
            else fetch.Add(file);
            meter.FileDone(file.Size);
        }

        // Bytes already in part files count as done, so a resumed download starts where it stopped.
        var resumed = fetch.DistinctBy(file => file.Sha256)
            .Sum(file => File.Exists(PartPath(file)) ? Math.Min(file.Size, new FileInfo(PartPath(file)).Length) : 0);
        if (fetch.Count > 0) meter.Start("İndiriliyor", fetch.Sum(file => file.Size), fetch.Count, true, resumed);
        var fetched = new Dictionary<string, string>(StringComparer.Ordinal);
        var downloadedBytes = 0L;
        foreach (var file in fetch)
        {
            cancel.ThrowIfCancellationRequested();
            var target = Combine(directory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (fetched.TryGetValue(file.Sha256, out var same))
            {
                // Two paths with one content are fetched once.
                File.Copy(same, target, overwrite: true);
                meter.FileDone(file.Size);
                continue;
            }
            await _source.DownloadAsync(Kind, file, PartPath(file), meter.Add, cancel);
            File.Move(PartPath(file), target, overwrite: true);
            fetched[file.Sha256] = target;
            downloadedBytes += file.Size;
            meter.FileDone(0);
        }

        meter.Start("Kuruluyor", 0, 0, false);
        PackageFiles.Finish(directory, manifest.Files);
        InstalledGame game;
        if (repair)
        {
            game = Record(manifest, directory, state!.Game.PreviousDirectory, state.Game.PreviousVersion);
            Save(new State(game, manifest, state.Previous));
        }
        else
        {
            var target = Path.Combine(VersionsDirectory, manifest.Version);
            // A folder of the same name can only be a leftover or the rollback copy that this
            // install replaces anyway.
            MacInstaller.DeleteTree(target);
            Directory.CreateDirectory(VersionsDirectory);
            Directory.Move(StagingDirectory, target);
            var previous = state is not null && Directory.Exists(state.Game.Directory) ? state : null;
            game = Record(manifest, target, previous?.Game.Directory, previous?.Game.Version);
            // Writing the record is the switch: until then the installed version stays in force.
            Save(new State(game, manifest, previous?.Manifest));
            RemoveStrayVersions(Load());
        }
        MacInstaller.DeleteTree(DownloadDirectory);
        return new UpdateResult
        {
            Installed = game,
            DownloadedBytes = downloadedBytes,
            DownloadedFiles = fetched.Count,
            ReusedFiles = reused,
            PlannedBytes = plan.DownloadBytes,
        };
    }

    /// <summary>Kurulu dosyaları manifestle karşılaştırır; eksik, boyutu ya da özeti tutmayan
    /// dosyaların göreli yollarını döndürür.</summary>
    public async Task<IReadOnlyList<string>> VerifyAsync(CancellationToken cancel = default)
    {
        var state = Load() ?? throw new UpdateException("Oyun kurulu değil.");
        var damaged = new List<string>();
        foreach (var file in state.Manifest.Files)
        {
            cancel.ThrowIfCancellationRequested();
            var path = Combine(state.Game.Directory, file.Path);
            bool sound;
            try
            {
                // Windows gets no symbolic links (PackageFiles.Finish skips it), so they are not checked there.
                sound = file.Link is not null
                    ? OperatingSystem.IsWindows() || PackageFiles.IsLinkTo(path, file.Link)
                    : Present(state.Game.Directory, file.Path, file.Size)
                      && await ManifestSigner.HashFileAsync(path, cancel) == file.Sha256;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                sound = false;
            }
            if (!sound) damaged.Add(file.Path);
        }
        return damaged;
    }

    /// <summary>Saklanan önceki sürüme döner ve yenisini siler. Önceki sürüm yoksa false.</summary>
    public bool Rollback()
    {
        var state = Load();
        if (state?.Previous is null || state.Game.PreviousDirectory is not { } previous || !Directory.Exists(previous))
            return false;
        Save(new State(Record(state.Previous, previous, null, null), state.Previous, null));
        MacInstaller.DeleteTree(state.Game.Directory);
        return true;
    }

    /// <summary>Oyun klasörünün diskte tuttuğu bayt (önceki sürüm ve yarım indirmeler dahil).</summary>
    public long DiskUsage() => SizeOf(new DirectoryInfo(Root));

    /// <summary>
    /// Walks by hand: the recursive enumeration follows links to folders and would count the
    /// target twice. Links are skipped, entries that vanish or can't be read count as 0.
    /// </summary>
    internal static long SizeOf(DirectoryInfo folder)
    {
        var total = 0L;
        try
        {
            if (!folder.Exists) return 0;
            foreach (var entry in folder.EnumerateFileSystemInfos())
            {
                if (entry.LinkTarget is not null) continue;
                total += entry is FileInfo file ? file.Length : SizeOf((DirectoryInfo)entry);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
        return total;
    }

    private string PartPath(ManifestFile file) => Path.Combine(DownloadDirectory, file.Sha256 + ".part");

    private static string Combine(string directory, string relative)
        => Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar));

    private static InstalledGame Record(ReleaseManifest manifest, string directory, string? previousDirectory, string? previousVersion)
        => new()
        {
            Version = manifest.Version,
            GameVersion = manifest.GameVersion,
            Channel = manifest.Channel,
            Directory = directory,
            Executable = Combine(directory, manifest.Executable),
            PreviousDirectory = previousDirectory,
            PreviousVersion = previousVersion,
            InstalledAt = DateTime.UtcNow,
        };

    /// <summary>Removes version folders that neither the record nor its rollback copy names.</summary>
    private void RemoveStrayVersions(State? state)
    {
        if (!Directory.Exists(VersionsDirectory)) return;
        foreach (var folder in Directory.GetDirectories(VersionsDirectory))
        {
            if (folder != state?.Game.Directory && folder != state?.Game.PreviousDirectory)
                MacInstaller.DeleteTree(folder);
        }
    }

    private sealed record State(InstalledGame Game, ReleaseManifest Manifest, ReleaseManifest? Previous);

    /// <summary>
    /// An unreadable record, an invalid manifest or folders outside versions/ read as not
    /// installed, so nothing outside the game folder is ever deleted on the record's word.
    /// </summary>
    private State? Load()
    {
        try
        {
            if (!File.Exists(StateFile)) return null;
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile, Encoding.UTF8), ManifestSigner.Json);
            if (state?.Game is null || state.Manifest is null
                || !InVersions(state.Game.Directory) || (state.Game.PreviousDirectory is { } previous && !InVersions(previous)))
                return null;
            state.Manifest.Validate();
            state.Previous?.Validate();
            return state;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or UpdateException)
        {
            return null;
        }
    }

    private bool InVersions(string directory)
        => Path.IsPathFullyQualified(directory) && Path.GetFullPath(directory) == directory
           && Path.GetDirectoryName(directory) == VersionsDirectory;

    private void Save(State state)
    {
        Directory.CreateDirectory(Root);
        var temporary = StateFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, ManifestSigner.Json), new UTF8Encoding(false));
        File.Move(temporary, StateFile, overwrite: true);
    }

    /// <summary>
    /// Turns byte counts into <see cref="UpdateProgress"/> reports: at most one every 100 ms
    /// within a phase, the rate measured over the last three seconds.
    /// </summary>
    private sealed class Meter(IProgress<UpdateProgress>? progress)
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Queue<(double At, long Done)> _window = new();
        private string _phase = string.Empty;
        private long _total, _done;
        private int _files, _filesDone;
        private bool _measure;
        private double _reported, _sampled;

        public void Start(string phase, long total, int files, bool measure, long done = 0)
        {
            (_phase, _total, _files, _measure, _done, _filesDone) = (phase, total, files, measure, done, 0);
            _window.Clear();
            Report(true);
        }

        public void Add(long bytes)
        {
            _done += bytes;
            Report(false);
        }

        public void FileDone(long bytes)
        {
            _done += bytes;
            _filesDone++;
            Report(_filesDone == _files);
        }

        private void Report(bool force)
        {
            if (progress is null) return;
            var now = _clock.Elapsed.TotalSeconds;
            var rate = 0.0;
            if (_measure)
            {
                if (_window.Count == 0 || now - _sampled >= 0.05) _window.Enqueue((_sampled = now, _done));
                while (_window.Count > 1 && now - _window.Peek().At > 3) _window.Dequeue();
                var (at, then) = _window.Peek();
                if (now - at >= 0.2) rate = Math.Max(0, (_done - then) / (now - at));
            }
            if (!force && now - _reported < 0.1) return;
            _reported = now;
            var done = Math.Clamp(_done, 0, Math.Max(_total, 0));
            progress.Report(new UpdateProgress
            {
                Phase = _phase,
                BytesTotal = _total,
                BytesDone = done,
                FilesTotal = _files,
                FilesDone = _filesDone,
                BytesPerSecond = rate,
                Remaining = rate > 0 ? TimeSpan.FromSeconds((_total - done) / rate) : null,
            });
        }
    }
}

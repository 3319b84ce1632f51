using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using Arena.Social;

namespace Arena.Launcher;

/// <summary>
/// Pencerenin ve komut satırının ortak çekirdeği: tercihler, hesap, oyun kurulumu, oyunu açma,
/// başlatıcının kendi güncellemesi ve arkadaş sunucusu bir arada.
/// </summary>
public sealed class LauncherCore : IDisposable
{
    /// <summary>Arkadaş sunucusunun arka uçtaki yolu.</summary>
    public const string SocialHubPath = "/hubs/social";

    private readonly UpdateSource _source;
    private readonly TimeProvider _time;
    private readonly bool _ownsHttp;

    /// <summary>
    /// Every argument after <paramref name="paths"/> may be null; the core then makes its own:
    /// the settings from <see cref="LauncherPaths.SettingsFile"/>, an HttpClient, the platform's
    /// secret store, the library's trusted update key and the system clock. Without
    /// <paramref name="launcherLocation"/> the self-update works on the installed launcher.
    /// </summary>
    public LauncherCore(LauncherPaths paths, LauncherSettings? settings = null, HttpClient? http = null,
        ISecretStore? secrets = null, string? launcherLocation = null, IReadOnlyList<ECDsa>? trustedKeys = null,
        TimeProvider? time = null)
    {
        Paths = paths ?? throw new ArgumentNullException(nameof(paths));
        Version = CurrentVersion();
        Settings = settings ?? LauncherSettings.Load(paths.SettingsFile);
        _time = time ?? TimeProvider.System;
        _ownsHttp = http is null;
        Http = http ?? new HttpClient();
        if (_ownsHttp) Http.DefaultRequestHeaders.UserAgent.TryParseAdd("TengriArenasi-Baslatici/" + Version);

        Account = new AccountClient(Http, Settings.BackendUrl,
            new SessionVault(paths.SessionFile, secrets ?? SecretStores.Create(paths)), _time);
        _source = new UpdateSource(Http, Settings.UpdatesUrl, trustedKeys ?? ManifestSigner.TrustedKeys());
        Installer = new GameInstaller(paths, _source);
        Game = new GameLauncher(Installer, Settings.BackendUrl);
        Self = new SelfUpdater(_source, launcherLocation ?? paths.LauncherExe, Version);
    }

    /// <summary>Bu derlemenin sürümü ("1.4.2"); derleme bilgisindeki "+commit" eki atılır.</summary>
    public static string CurrentVersion()
    {
        var assembly = typeof(LauncherCore).Assembly;
        var text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
        var plus = text.IndexOf('+');
        if (plus >= 0) text = text[..plus];
        return text.Length > 0 ? text : assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public string Version { get; }
    public LauncherPaths Paths { get; }
    public LauncherSettings Settings { get; }
    public HttpClient Http { get; }
    public AccountClient Account { get; }
    public GameInstaller Installer { get; }
    public GameLauncher Game { get; }
    public SelfUpdater Self { get; }

    /// <summary>
    /// Sunucuyu, kanalın imzalı oyun manifestini ve başlatıcı güncellemesini birlikte yoklar ve ana
    /// ekranın düğmesini seçer. Ulaşılamayan sunucu hata değildir: durumda yazılır.
    /// </summary>
    public async Task<HomeStatus> RefreshAsync(CancellationToken cancel = default)
    {
        var channel = Settings.Channel;
        var server = ServerAsync(cancel);
        var game = ManifestAsync(channel, cancel);
        var launcher = LauncherUpdateAsync(channel, cancel);
        await Task.WhenAll(server, game, launcher);
        var (online, serverVersion, serverError) = server.Result;
        var (manifest, reachable, problem, updatesError) = game.Result;

        var installed = Installer.Current;
        var shown = manifest ?? Installer.CurrentManifest;
        var changed = manifest is not null && manifest.Version != installed?.Version;
        var plan = changed ? await Installer.PlanAsync(manifest!, cancel) : null;
        var tooOld = manifest is not null && Self.IsTooOldFor(manifest);

        PlayAction action;
        string detail;
        if (Game.IsRunning)
        {
            action = PlayAction.Running;
            detail = "Oyun açık. Kapatınca buradan yeniden açabilirsin.";
        }
        else if (tooOld)
        {
            // The button is the launcher's own update; the game waits for it.
            action = PlayAction.UpdateLauncher;
            detail = "Bu oyun sürümü başlatıcının " + manifest!.MinLauncherVersion + " ya da daha yeni bir sürümünü istiyor. "
                + (launcher.Result is { } release
                    ? "Önce başlatıcıyı güncelle (" + release.Version + ")."
                    : "Başlatıcı güncellemesi henüz yayımlanmadı; biraz sonra yeniden dene.");
        }
        else if (changed)
        {
            action = installed is null ? PlayAction.Install : PlayAction.Update;
            detail = (installed is null ? "Oyun kurulu değil. " : "Yeni sürüm " + manifest!.Version + ". ")
                + LauncherErrors.Size(plan!.DownloadBytes) + " indirilecek (" + plan.DownloadCount + " dosya).";
        }
        else if (installed is null)
        {
            // Nothing verified to install: the update server is out of reach or its manifest was refused.
            action = PlayAction.Unreachable;
            detail = problem.Length > 0 ? problem : "Güncelleme sunucusuna ulaşılamıyor; oyun şimdi kurulamıyor.";
        }
        else if (!online)
        {
            action = PlayAction.Unreachable;
            detail = "Sunucuya ulaşılamıyor. Tengri Arenası çevrimiçi oynanır: internet bağlantını denetle.";
        }
        else if (serverVersion.Length > 0 && VersionNumber.Compare(serverVersion, installed.GameVersion) != 0)
        {
            action = PlayAction.ServerMismatch;
            detail = "Sunucu oyunun " + serverVersion + " sürümünde, kurulu sürüm " + installed.GameVersion
                + ". Bu sürüm yayımlanınca güncelleyip oynayabilirsin.";
        }
        else
        {
            action = PlayAction.Play;
            detail = problem.Length > 0 ? problem + " Kurulu sürümle oynayabilirsin."
                : !reachable ? "Güncelleme denetlenemedi; kurulu sürümle oynayabilirsin."
                : "Oyun güncel. İyi oyunlar!";
        }

        return new HomeStatus
        {
            Action = action,
            Detail = detail,
            InstalledVersion = installed?.Version,
            AvailableVersion = manifest?.Version,
            ServerGameVersion = serverVersion,
            ServerOnline = online,
            UpdatesReachable = reachable,
            DownloadBytes = plan?.DownloadBytes ?? 0,
            DownloadFiles = plan?.DownloadCount ?? 0,
            LauncherUpdate = launcher.Result,
            UpdateProblem = problem,
            UpdatesError = updatesError,
            ServerError = serverError,
            Notes = shown?.Notes,
            PublishedAt = shown?.PublishedAt,
        };
    }

    /// <summary>Kanalın yayımlanan sürümünü indirip kurar (ya da aynı sürümü onarır).</summary>
    public async Task<UpdateResult> UpdateGameAsync(IProgress<UpdateProgress>? progress = null, CancellationToken cancel = default)
    {
        var manifest = await _source.FetchManifestAsync("game", Settings.Channel, cancel);
        if (Self.IsTooOldFor(manifest))
            throw new UpdateException("Bu oyun sürümü başlatıcının " + manifest.MinLauncherVersion
                + " ya da daha yeni bir sürümünü istiyor; önce başlatıcıyı güncelle.");
        return await Installer.InstallAsync(manifest, progress, cancel);
    }

    /// <summary>
    /// Hesaptan tek kullanımlık başlatma kodu alır ve oyunu onunla açar; oyuna arka uç ve takma ad
    /// da söylenir, <paramref name="extra"/> sona eklenir.
    /// </summary>
    public async Task<Process> PlayAsync(IEnumerable<string>? extra, CancellationToken cancel = default)
    {
        // Checked before a code is spent on a start that cannot happen.
        if (Installer.ExecutablePath is null) throw new InvalidOperationException("Oyun kurulu değil.");
        if (Game.IsRunning) throw new InvalidOperationException("Oyun zaten açık.");
        var code = await Account.GetLaunchCodeAsync(cancel);
        var arguments = new List<string>();
        if (Account.Nickname.Length > 0) arguments.AddRange([GameLauncher.NicknameSwitch, Account.Nickname]);
        if (extra is not null) arguments.AddRange(extra);
        return Game.Start(code.Code, arguments);
    }

    /// <summary>Arka ucun arkadaş sunucusuna (ws/wss) bağlanacak istemci; başlatmak çağıranın işi.</summary>
    public SocialClient CreateSocial()
    {
        var address = new UriBuilder(Account.BaseUrl + SocialHubPath);
        address.Scheme = address.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        var connection = new SocialConnection(address.Uri.AbsoluteUri,
            async cancel => await Account.GetAccessTokenAsync(cancel) ?? string.Empty,
            SocialConnection.DefaultConnector);
        var start = _time.GetTimestamp();
        return new SocialClient(connection, () => _time.GetElapsedTime(start).TotalSeconds);
    }

    public void Dispose()
    {
        if (_ownsHttp) Http.Dispose();
    }

    private async Task<(bool Online, string GameVersion, string Error)> ServerAsync(CancellationToken cancel)
    {
        if (!await Account.IsHealthyAsync(cancel)) return (false, string.Empty, Account.LastHealthError);
        try
        {
            return (true, await Account.GetServerGameVersionAsync(cancel), string.Empty);
        }
        catch (ApiException)
        {
            // Healthy but without the game's version: an older server, the version stays unknown.
            return (true, string.Empty, string.Empty);
        }
    }

    private async Task<(ReleaseManifest? Manifest, bool Reachable, string Problem, string Error)> ManifestAsync(
        string channel, CancellationToken cancel)
    {
        try
        {
            return (await _source.FetchManifestAsync("game", channel, cancel), true, string.Empty, string.Empty);
        }
        catch (UpdateException error)
        {
            // The server answered, but nothing it sent can be installed (none published, bad
            // signature, another channel or platform).
            return (null, true, error.Message, string.Empty);
        }
        catch (Exception error) when (error is HttpRequestException or IOException
                                          or TaskCanceledException && !cancel.IsCancellationRequested)
        {
            return (null, false, string.Empty, LauncherErrors.Describe(error, 400));
        }
    }

    private async Task<ReleaseManifest?> LauncherUpdateAsync(string channel, CancellationToken cancel)
    {
        try
        {
            return await Self.CheckAsync(channel, cancel);
        }
        catch (Exception error) when (error is UpdateException or HttpRequestException or IOException
                                          or TaskCanceledException && !cancel.IsCancellationRequested)
        {
            return null;
        }
    }
}

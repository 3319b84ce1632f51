/*
 * Turns command-line arguments into calls on a shared LauncherCore and prints every result as a
 * key=value line, returning 0, 1 or 2. RunAsync splits the arguments into a command, options (a
 * "--name" followed by a value that does not start with "--"), bare flags, and everything after
 * "--", which only play forwards to the game. Commands that need a session go through ResumeAsync
 * or RequireSessionAsync, which first try to restore a stored session. Helpers simply throw, and
 * RunAsync's catch clauses turn the listed exception types into error lines and exit codes.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Arena.Social;

namespace Arena.Launcher;

// Komut satırı yüzü. Açılışla aynı LauncherCore kullanılır; elle göz doğrulama için salt
// okunur komutlar hiçbir şey değiştirmez.
//
//   --cli status                   : kurulum, sunucu ve oturum durumu
//   --cli register --user <kullanıcı> --nick <ad>
//   --cli login --user <kullanıcı>
//   --cli logout
//   --cli delete-account           : hesabı siler; şifre gerekir
//   --cli update                   : indir, doğrula, değiştir
//   --cli verify                   : manifestle karşılaştır
//   --cli rollback                 : önceki kuruluma geri al
//   --cli play [--no-wait]         : oyunu aç; --no-wait yoksa bitmesini bekle
//   --cli rank                     : yerleşme ilerlemesi ve güncel sezon
//   --cli leaderboard              : ilk yüz; kendi sırası ayrıca
//   --cli self-update              : başlatıcının kendi sürümü güncelleme manifestinden
//   --cli launch-code-probe [--expiry] : başlatma kodu takasını sınar
//   --cli version                  : sürüm, kanal ve kök dizin
//
// Şifre komut satırına yazılmaz: ARENA_LAUNCHER_CLI_PASSWORD ortam değişkeninden okunur.
public sealed class LauncherCli
{
    public const string Switch = "--cli";
    public const string PasswordVariable = "ARENA_LAUNCHER_CLI_PASSWORD";

    private readonly LauncherCore _core;
    private readonly TextWriter _out;
    /// <summary>
    /// Invoked on every RequiredPassword call rather than cached, so a delegate given to the
    /// constructor fully replaces the environment lookup.
    /// </summary>
    private readonly Func<string?> _password;

    public LauncherCli(LauncherCore core, TextWriter output, Func<string?>? password = null)
    {
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _out = output ?? throw new ArgumentNullException(nameof(output));
        // The default delegate reads the environment variable at call time, so a value set after
        // construction is still seen.
        _password = password ?? (() => Environment.GetEnvironmentVariable(PasswordVariable));
    }

    // Çıkış kodu: 0 başarı, 1 ağ/sunucu/kurulum başarısızlığı, 2 kullanım hatası.
    public async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancel = default)
    {
        if (args.Count == 0)
        {
            Line("hata", "komut yok");
            return 2;
        }

        var command = args[0];
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var flags = new HashSet<string>(StringComparer.Ordinal);
        var extra = new List<string>();
        // Example: ["login","--user","ali"] gives options["--user"]="ali";
        // ["play","--no-wait","--","-w"] gives flags {--no-wait} and extra ["-w"]. In "--user
        // --nick x", "--user" becomes a flag because the next argument starts with "--", so
        // Required later reports it missing.
        for (var i = 1; i < args.Count; i++)
        {
            // Arguments after "--" are passed through as-is and are never parsed as options or
            // flags.
            if (args[i] == "--") { extra.AddRange(args.Skip(i + 1)); break; }
            // The value is consumed with ++i so the loop skips it; a repeated option overwrites
            // the earlier value.
            if (args[i].StartsWith("--", StringComparison.Ordinal)
                && i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            { options[args[i]] = args[++i]; continue; }
            // Anything that is neither an option nor its value lands here, including stray words
            // that do not start with "--".
            flags.Add(args[i]);
        }

        try
        {
            switch (command)
            {
                case "version":
                    Line("baslatici", _core.Version);
                    Line("kanal", _core.Settings.Channel);
                    Line("kok", _core.Paths.Root);
                    Line("deneme", _core.Paths.IsSandbox);
                    return 0;
                case "status":
                    // Resuming first makes the session lines in the status output reflect a stored
                    // session; a resume rejected by the server is reported and does not stop the
                    // status output.
                    await ResumeAsync(cancel);
                    await StatusAsync(cancel);
                    return 0;
                case "register":
                    return await RegisterAsync(Required(options, "--user"), Required(options, "--nick"), cancel);
                case "login":
                    // Login does not resume a stored session; it signs in directly with the user
                    // from --user and the password from the delegate.
                    await _core.Account.LoginAsync(Required(options, "--user"), RequiredPassword(), true, cancel);
                    Line("oturum", "açık");
                    Line("takma_ad", _core.Account.Nickname);
                    return 0;
                case "logout":
                    await ResumeAsync(cancel);
                    await _core.Account.LogoutAsync(cancel);
                    Line("oturum", "kapalı");
                    return 0;
                case "delete-account":
                    await RequireSessionAsync(cancel);
                    // The password is read only after the session check has passed, so a
                    // signed-out run fails with signed_out even if no password is set.
                    await _core.Account.DeleteAccountAsync(RequiredPassword(), cancel);
                    Line("hesap", "silindi");
                    return 0;
                case "update":
                    return await UpdateAsync(cancel);
                case "verify":
                {
                    var damaged = await _core.Installer.VerifyAsync(cancel);
                    Line("bozuk_dosya", damaged.Count);
                    foreach (var path in damaged) Line("bozuk", path);
                    // Any damaged file makes verify exit with 1, after all of them have been
                    // listed.
                    return damaged.Count == 0 ? 0 : 1;
                }
                case "rollback":
                    Line("geri_donus", _core.Installer.Rollback());
                    Line("kurulu", _core.Installer.Current?.Version ?? "yok");
                    return 0;
                case "play":
                    // --offline is rejected as a usage error before any session check or game
                    // start.
                    if (flags.Contains("--offline"))
                    {
                        Line("hata", "çevrimdışı oyun kaldırıldı: oyun yalnız oturumla (başlatma koduyla) açılır");
                        return 2;
                    }

                    return await PlayAsync(!flags.Contains("--no-wait"), extra, cancel);
                case "rank":
                {
                    await RequireSessionAsync(cancel);
                    var rank = await _core.Account.GetRankAsync(cancel);
                    Line("sezon", rank.Season);
                    Line("yerlesti", rank.Placed);
                    Line("yerlestirme", $"{rank.PlacementGames}/{rank.PlacementTotal}");
                    // The league name is printed only once placement is finished; otherwise the
                    // value is "yok".
                    Line("lig", rank.Placed ? rank.Name : "yok");
                    Line("puan", rank.Points);
                    Line("merdiven", rank.Ladder);
                    Line("rozet", rank.Badge);
                    Line("mac", rank.Games);
                    return 0;
                }
                case "leaderboard":
                {
                    await RequireSessionAsync(cancel);
                    var board = await _core.Account.GetLeaderboardAsync(cancel);
                    Line("sezon", board.Season);
                    Line("yerlesmis_oyuncu", board.Placed);
                    // A null MyRank, meaning the caller has no rank, prints "yok".
                    Line("siram", board.MyRank?.ToString(CultureInfo.InvariantCulture) ?? "yok");
                    Line("satir", board.Top.Count);
                    foreach (var row in board.Top)
                        Line("sira_" + row.Rank.ToString(CultureInfo.InvariantCulture),
                            $"{row.Nickname} | {SocialRanks.BadgeName(row.Badge)} | {row.Ladder.ToString(CultureInfo.InvariantCulture)}");
                    return 0;
                }
                case "self-update":
                    return await SelfUpdateAsync(cancel);
                case "launch-code-probe":
                    return await LaunchCodeProbeAsync(flags.Contains("--expiry"), cancel);
                default:
                    Line("hata", "bilinmeyen komut: " + command);
                    return 2;
            }
        }
        catch (ArgumentException exception) { Line("hata", exception.Message); return 2; }
        catch (Exception exception) when (exception is ApiException or UpdateException
            or InvalidOperationException or HttpRequestException or IOException)
        {
            // For ApiException the server code is appended, for example "ApiException:signed_out".
            Line("hata_turu", exception.GetType().Name
                + (exception is ApiException api ? ":" + api.Code : string.Empty));
            Line("hata", exception.Message);
            return 1;
        }
    }

    private async Task<HomeStatus> StatusAsync(CancellationToken cancel)
    {
        // RefreshAsync supplies one snapshot; empty strings and nulls in it are printed as "yok"
        // or "bilinmiyor" instead of blank values.
        var status = await _core.RefreshAsync(cancel);
        Line("dugme", status.Action);
        Line("aciklama", status.Detail);
        Line("kurulu", status.InstalledVersion ?? "yok");
        Line("yayinda", status.AvailableVersion ?? "bilinmiyor");
        Line("sunucu", status.ServerOnline ? "açık" : "kapalı");
        Line("sunucu_oyun_surumu", status.ServerGameVersion.Length > 0 ? status.ServerGameVersion : "bilinmiyor");
        Line("guncelleme_sunucusu", status.UpdatesReachable ? "açık" : "kapalı");
        Line("indirilecek_bayt", status.DownloadBytes);
        Line("indirilecek_dosya", status.DownloadFiles);
        Line("baslatici_guncellemesi", status.LauncherUpdate?.Version ?? "yok");
        Line("guncelleme_sorunu", status.UpdateProblem.Length > 0 ? status.UpdateProblem : "yok");
        Line("guncelleme_hatasi", status.UpdatesError.Length > 0 ? status.UpdatesError : "yok");
        Line("sunucu_hatasi", status.ServerError.Length > 0 ? status.ServerError : "yok");
        Line("oturum", _core.Account.SignedIn ? "açık" : "kapalı");
        if (_core.Account.SignedIn) Line("takma_ad", _core.Account.Nickname);
        return status;
    }

    private async Task<int> RegisterAsync(string user, string nickname, CancellationToken cancel)
    {
        // The KVKK text is fetched first so that its version can be sent as the accepted version;
        // only the text length is printed.
        var kvkk = await _core.Account.GetKvkkAsync(cancel);
        Line("kvkk_surumu", kvkk.Version);
        Line("kvkk_uzunluk", kvkk.Text.Length);
        var session = await _core.Account.RegisterAsync(user, nickname, RequiredPassword(),
            kvkk.Version, true, cancel);
        Line("oturum", "açık");
        Line("takma_ad", session.Nickname);
        // The recovery code itself is never written out, only whether one was issued and its
        // length.
        Line("kurtarma_kodu", string.IsNullOrEmpty(session.RecoveryCode)
            ? "YOK" : "verildi (" + session.RecoveryCode!.Length + " karakter; yazılmaz)");
        return 0;
    }

    private async Task<int> UpdateAsync(CancellationToken cancel)
    {
        var installed = _core.Installer.Current;
        Line("once", installed?.Version ?? "yok");

        // İlerleme konsolda tek yerinde akar: aynı aşamada en fazla on satır.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // phase and lastBucket are captured by the progress closure; InlineProgress's lock keeps
        // concurrent reports from racing on them.
        var phase = string.Empty;
        var lastBucket = 0L;
        var progress = new InlineProgress(report =>
        {
            // Onda bir'de bir ve aşama değişince satır düşer.
            var bucket = report.BytesTotal > 0 ? report.BytesDone * 10 / report.BytesTotal : 0;
            if (report.Phase != phase || bucket != lastBucket)
            {
                phase = report.Phase;
                lastBucket = bucket;
                // Fraction is scaled to a rounded percentage; speed and remaining time are
                // formatted by LauncherErrors helpers.
                Line("ilerleme", report.Phase + " %" + (report.Fraction * 100).ToString("0", CultureInfo.InvariantCulture)
                    + " " + LauncherErrors.Size((long)report.BytesPerSecond) + "/sn kalan " + LauncherErrors.Remaining(report.Remaining));
            }
        });

        var result = await _core.UpdateGameAsync(progress, cancel);
        Line("sonra", result.Installed.Version);
        Line("oyun_surumu", result.Installed.GameVersion);
        Line("planlanan_bayt", result.PlannedBytes);
        Line("indirilen_bayt", result.DownloadedBytes);
        Line("indirilen_dosya", result.DownloadedFiles);
        Line("yeniden_kullanilan_dosya", result.ReusedFiles);
        Line("sure_sn", watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
        Line("onceki_surum", result.Installed.PreviousVersion ?? "yok");
        Line("disk_bayt", _core.Installer.DiskUsage());
        return 0;
    }

    // İlerleme bildirimlerini tek kilit altında sırayla işleyiciye iletir.
    private sealed class InlineProgress : IProgress<UpdateProgress>
    {
        private readonly Action<UpdateProgress> _handler;
        private readonly object _gate = new();

        public InlineProgress(Action<UpdateProgress> handler)
        {
            _handler = handler;
        }

        public void Report(UpdateProgress value)
        {
            lock (_gate) _handler(value);
        }
    }

    private async Task<int> PlayAsync(bool wait, IReadOnlyList<string> extra, CancellationToken cancel)
    {
        // Starting the game needs a live session, because it opens only with a launch code.
        await RequireSessionAsync(cancel);

        var process = await _core.PlayAsync(extra, cancel);
        Line("oyun", "başlatıldı");
        Line("oyun_pid", process.Id);
        Line("kip", "çevrimiçi (başlatma koduyla)");

        // With --no-wait the command returns as soon as the process has started and ignores how
        // the game ends.
        if (!wait) return 0;

        await process.WaitForExitAsync(cancel);
        Line("oyun_cikis_kodu", process.ExitCode);
        Line("oyun_acik", _core.Game.IsRunning);
        // A non-zero game exit code becomes exit code 1 for the CLI.
        return process.ExitCode == 0 ? 0 : 1;
    }

    private async Task<int> SelfUpdateAsync(CancellationToken cancel)
    {
        // Leftovers are cleaned up before checking, so the result of CleanUp is printed even when
        // no update exists.
        Line("temizlik", _core.Self.CleanUp());
        Line("calisan_surum", _core.Version);
        var release = await _core.Self.CheckAsync(_core.Settings.Channel, cancel);
        // A null release from CheckAsync means there is nothing newer on this channel.
        if (release is null)
        {
            Line("guncelleme", "yok");
            return 0;
        }

        Line("guncelleme", release.Version);
        var bytes = 0L;
        // Interlocked keeps the byte total correct even if the callback runs on several threads.
        var exe = await _core.Self.ApplyAsync(release, count => Interlocked.Add(ref bytes, count), cancel);
        Line("indirilen_bayt", bytes);
        Line("yeni_exe", exe);
        // The old executable is kept only as long as its file still exists at OldPath.
        Line("eski_exe", File.Exists(_core.Self.OldPath) ? "kenarda (bir sonraki açılışta silinir)" : "yok");
        return 0;
    }

    // Sunucu uçlarının yanıt biçimini okur; token değerlerini ekrana basmaz. Çıkış kodu
    // sıfır dışındaysa kabul başarısız sayılır.
    private async Task<int> LaunchCodeProbeAsync(bool expiry, CancellationToken cancel)
    {
        // Each step below ANDs its expectation into ok, so one failing check makes the whole probe
        // fail while the later steps still run and print.
        await RequireSessionAsync(cancel);
        var http = _core.Http;
        var url = _core.Account.BaseUrl + "/auth/launch-exchange";
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Posts {code} with web JSON defaults (camelCase) and returns the HTTP status together
        // with optional code, refreshToken and accountId fields; a body that is not JSON leaves
        // them empty or null.
        async Task<(int status, string code, string? refresh, string? accountId)> PostCode(string code)
        {
            using var response = await http.PostAsJsonAsync(url, new { code }, json, cancel);
            var text = await response.Content.ReadAsStringAsync(cancel);
            var codeValue = string.Empty;
            string? refresh = null;
            string? accountId = null;
            try
            {
                // An empty body is parsed as "{}" so that a bodyless response yields defaults
                // instead of a parse error.
                using var doc = JsonDocument.Parse(text.Length > 0 ? text : "{}");
                var root = doc.RootElement;
                codeValue = root.TryGetProperty("code", out var c) ? c.GetString() ?? string.Empty : string.Empty;
                refresh = root.TryGetProperty("refreshToken", out var r) ? r.GetString() : null;
                accountId = root.TryGetProperty("accountId", out var account) ? account.GetString() : null;
            }
            catch (JsonException)
            {
            }
            return ((int)response.StatusCode, codeValue, refresh, accountId);
        }

        var ok = true;

        // İlk takas aynı hesaba ayrı bir oyun oturumu açmalıdır.
        var code = await _core.Account.GetLaunchCodeAsync(cancel);
        Line("kod_omru_sn", code.ExpiresIn);
        var (firstStatus, firstCode, firstRefresh, accountId) = await PostCode(code.Code);
        // The exchange must return this launcher's own account id, and a non-empty refresh token
        // that differs from the launcher's remembered one, meaning a separate game session.
        var sameAccount = accountId == _core.Account.AccountId;
        var distinct = !string.IsNullOrEmpty(firstRefresh) && _core.Account.Remembered?.RefreshToken != firstRefresh;
        Line("ilk_takas", firstStatus + (firstStatus == 200
            ? $" (oturum açıldı; aynı hesap: {(sameAccount ? "evet" : "hayır")}, ayrı belirteç: {(distinct ? "evet" : "hayır")})"
            : " " + firstCode));
        ok &= firstStatus == 200 && sameAccount && distinct;

        // Reusing the same code must be refused with 401 launch_code_invalid, which checks that a
        // code works only once.
        var (repeatStatus, repeatCode, _, _) = await PostCode(code.Code);
        Line("ikinci_takas", repeatStatus + " " + repeatCode);
        ok &= repeatStatus == 401 && repeatCode == "launch_code_invalid";

        // Uydurma kod reddedilmelidir.
        var (madeUpStatus, madeUpCode, _, _) = await PostCode(Convert.ToBase64String(
            Encoding.UTF8.GetBytes("uydurma-kod-" + Guid.NewGuid().ToString("N"))));
        Line("uydurma_kod", madeUpStatus + " " + madeUpCode);
        ok &= madeUpStatus == 401 && madeUpCode == "launch_code_invalid";

        if (expiry)
        {
            var old = await _core.Account.GetLaunchCodeAsync(cancel);
            // Example: ExpiresIn 30 waits 32 seconds, two seconds past expiry, before trying the
            // old code.
            await Task.Delay(TimeSpan.FromSeconds(old.ExpiresIn + 2), cancel);
            var (expiredStatus, expiredCode, _, _) = await PostCode(old.Code);
            Line("suresi_dolmus_kod", expiredStatus + " " + expiredCode + " (" + (old.ExpiresIn + 2) + " sn sonra)");
            ok &= expiredStatus == 401 && expiredCode == "launch_code_invalid";
        }

        // İlk takasta açılan oyun oturumu komut bitmeden kapatılır.
        var gameRefresh = firstRefresh ?? string.Empty;
        if (gameRefresh.Length > 0)
        {
            using var response = await http.PostAsJsonAsync(_core.Account.BaseUrl + "/auth/logout",
                new { refreshToken = gameRefresh }, json, cancel);
            Line("oyun_oturumu", "kapatıldı (" + (int)response.StatusCode + ")");
        }

        // Re-reading the account confirms that closing the game session did not also end the
        // launcher session.
        await _core.Account.GetAccountAsync(cancel);
        Line("baslatici_oturumu", _core.Account.SignedIn ? "açık" : "KAPANDI");
        ok &= _core.Account.SignedIn;

        Line("sonuc", ok ? "geçti" : "KALDI");
        return !ok ? 1 : 0;
    }

    // ------------------------------------------------------------------ yardımcılar

    private void Line(string key, object value)
    {
        // Booleans print as evet/hayır; everything else uses invariant-culture formatting so
        // numbers look the same on every locale.
        var text = value is bool flag ? (flag ? "evet" : "hayır")
            : Convert.ToString(value, CultureInfo.InvariantCulture);
        _out.WriteLine(key + "=" + text);
    }

    private static string Required(Dictionary<string, string> options, string name)
    {
        // A missing option and an empty value both fail here with an ArgumentException, which
        // RunAsync maps to exit code 2.
        if (!options.TryGetValue(name, out var value) || value.Length == 0)
            throw new ArgumentException(name + " gerekli");
        return value;
    }

    // Şifreyi bayrak olarak sohbete/günlüğe düşürmemek için yalnız ortamdan okunur.
    private string RequiredPassword() =>
        _password() is { Length: > 0 } value ? value
            : throw new ArgumentException("şifre " + PasswordVariable + " ortam değişkeninden okunur");

    // Oturum kapalıysa saklı oturumu sürdürmeyi dener; sunucu reddederse yalnız sorun kodu yazılır.
    private async Task ResumeAsync(CancellationToken cancel)
    {
        // Nothing is done when already signed in; an ApiException during resume is only printed,
        // while other exceptions propagate.
        if (_core.Account.SignedIn) return;
        try { await _core.Account.ResumeAsync(cancel); }
        catch (ApiException exception) { Line("oturum_sorunu", exception.Code); }
    }

    private async Task RequireSessionAsync(CancellationToken cancel)
    {
        await ResumeAsync(cancel);
        // If the session is still closed after resuming, a signed_out ApiException is thrown,
        // which RunAsync reports as exit code 1.
        if (!_core.Account.SignedIn)
            throw new ApiException("signed_out", 401, 0, null);
    }
}

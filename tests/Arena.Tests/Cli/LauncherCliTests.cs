/*
 * Runs each launcher CLI command through StubHarness, which holds a LauncherCore aimed at a stub
 * host and its release folders, and checks the exit code and the named result values. The exit
 * codes seen here are 0 on success, 1 when the command itself fails and 2 for missing or wrong
 * arguments. Publish adds a newer release, optionally changing its folder first, so update, verify
 * and rollback can be followed across versions. PlaceAsync posts ranked results to give an account
 * a ladder rating, and RegisterAsync signs the shared core in for the session-bound commands.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Arena.Launcher;
using Arena.Social;
using Xunit;

namespace Arena.Tests.Cli;

/// <summary>
/// Each command of <see cref="LauncherCli"/> through a LauncherCore pointed at the stand-in
/// servers. Session-bound commands run on one core after register/login: no secret store keeps a
/// session between processes on Linux.
/// </summary>
public sealed class LauncherCliTests
{
    [Fact]
    public async Task Version_names_the_build_channel_and_sandbox_root()
    {
        await using var stub = await StubHarness.StartAsync();
        var result = await stub.RunAsync("version");

        Assert.Equal(0, result.Code);
        Assert.Equal(LauncherCore.CurrentVersion(), result["baslatici"]);
        Assert.Equal("stable", result["kanal"]);
        Assert.Equal(stub.Paths.Root, result["kok"]);
        Assert.Equal("evet", result["deneme"]);
    }

    [Fact]
    public async Task Status_follows_install_play_update_and_unreachable()
    {
        await using var stub = await StubHarness.StartAsync();

        // Before anything is installed, the two files of release 1.0.0 are still to be downloaded.
        var before = await stub.RunAsync("status");
        Assert.Equal(0, before.Code);
        Assert.Equal("Install", before["dugme"]);
        Assert.Equal("yok", before["kurulu"]);
        Assert.Equal("1.0.0", before["yayinda"]);
        Assert.Equal("açık", before["sunucu"]);
        Assert.Equal("2", before["indirilecek_dosya"]);
        Assert.Equal("kapalı", before["oturum"]);

        Assert.Equal(0, (await stub.RunAsync("update")).Code);
        var installed = await stub.RunAsync("status");
        Assert.Equal("Play", installed["dugme"]);
        Assert.Equal("Oyun güncel. İyi oyunlar!", installed["aciklama"]);
        Assert.Equal("0", installed["indirilecek_bayt"]);

        // Publishing a newer release turns the button from Play into Update without installing
        // anything.
        stub.Publish("1.1.0");
        var newer = await stub.RunAsync("status");
        Assert.Equal("Update", newer["dugme"]);
        Assert.Equal("1.1.0", newer["yayinda"]);
        Assert.Equal("1.1.0", newer["sunucu_oyun_surumu"]);

        // With the host stopped, status still exits 0 and reports the servers as down instead of
        // failing.
        await stub.StopServerAsync();
        var down = await stub.RunAsync("status");
        Assert.Equal(0, down.Code);
        Assert.Equal("Unreachable", down["dugme"]);
        Assert.Equal("kapalı", down["sunucu"]);
        Assert.Equal("kapalı", down["guncelleme_sunucusu"]);
        Assert.NotEqual("yok", down["sunucu_hatasi"]);
    }

    [Fact]
    public async Task Status_asks_for_the_launcher_when_the_game_needs_a_newer_one()
    {
        await using var stub = await StubHarness.StartAsync();
        // The release asks for launcher version 999.0, above the running launcher, so status asks
        // for a launcher update first.
        stub.Publish("1.1.0", folder => File.WriteAllText(Path.Combine(folder, "release.json"),
            JsonSerializer.Serialize(new { executable = "ArenaClient", gameVersion = "1.1.0", minLauncherVersion = "999.0" })));

        var status = await stub.RunAsync("status");
        Assert.Equal("UpdateLauncher", status["dugme"]);
        Assert.Contains("999.0", status["aciklama"]);
        // The game is not installed past the launcher's floor.
        var update = await stub.RunAsync("update");
        Assert.Equal(1, update.Code);
        Assert.Equal("UpdateException", update["hata_turu"]);
    }

    [Fact]
    public async Task Register_opens_a_session_and_hides_the_recovery_code()
    {
        await using var stub = await StubHarness.StartAsync();

        var noUser = await stub.RunAsync("register --nick Biri");
        Assert.Equal(2, noUser.Code);
        Assert.Equal("--user gerekli", noUser["hata"]);
        // With no password given, the error names the variable in LauncherCli.PasswordVariable.
        var noPassword = await stub.RunAsync("register --user biri --nick Biri", password: null);
        Assert.Equal(2, noPassword.Code);
        Assert.Contains(LauncherCli.PasswordVariable, noPassword["hata"]);
        // Neither failed call reached the server's register endpoint.
        Assert.DoesNotContain(stub.Wire.Requests, r => r.Path == "/auth/register");

        var result = await stub.RunAsync("register --user bozkurt --nick Boz_Kurt");
        Assert.Equal(0, result.Code);
        Assert.False(string.IsNullOrEmpty(result["kvkk_surumu"]));
        Assert.Equal("açık", result["oturum"]);
        Assert.Equal("Boz_Kurt", result["takma_ad"]);
        // The recovery code itself is not printed, only a value starting with "verildi (".
        Assert.StartsWith("verildi (", result["kurtarma_kodu"]);
    }

    [Fact]
    public async Task Login_checks_the_password_with_the_server()
    {
        await using var stub = await StubHarness.StartAsync();
        var nick = await stub.RegisterAsync();
        await stub.RunAsync("logout");

        var wrong = await stub.RunAsync("login --user " + nick.ToLowerInvariant(), password: "yanlis-sifre");
        Assert.Equal(1, wrong.Code);
        Assert.Equal("ApiException:invalid_credentials", wrong["hata_turu"]);
        // login without --user exits 2, an argument error, not 1.
        Assert.Equal(2, (await stub.RunAsync("login")).Code);

        var result = await stub.RunAsync("login --user " + nick.ToLowerInvariant());
        Assert.Equal(0, result.Code);
        Assert.Equal("açık", result["oturum"]);
        Assert.Equal(nick, result["takma_ad"]);
        Assert.True(stub.Core.Account.SignedIn);
    }

    [Fact]
    public async Task Logout_ends_the_session_for_later_commands()
    {
        await using var stub = await StubHarness.StartAsync();
        await stub.RegisterAsync();

        var result = await stub.RunAsync("logout");
        Assert.Equal(0, result.Code);
        Assert.Equal("kapalı", result["oturum"]);

        // After logout the same core has no session, so a session-bound command fails with
        // signed_out.
        var rank = await stub.RunAsync("rank");
        Assert.Equal(1, rank.Code);
        Assert.Equal("ApiException:signed_out", rank["hata_turu"]);
    }

    [Fact]
    public async Task Delete_account_removes_it_from_the_server()
    {
        await using var stub = await StubHarness.StartAsync();
        var nick = await stub.RegisterAsync();

        var result = await stub.RunAsync("delete-account");
        Assert.Equal(0, result.Code);
        Assert.Equal("silindi", result["hesap"]);
        Assert.False(stub.Core.Account.SignedIn);

        // The deleted account's credentials no longer work.
        var login = await stub.RunAsync("login --user " + nick.ToLowerInvariant());
        Assert.Equal(1, login.Code);
        Assert.Equal("ApiException:invalid_credentials", login["hata_turu"]);
    }

    [Fact]
    public async Task Update_installs_then_reuses_unchanged_files()
    {
        await using var stub = await StubHarness.StartAsync();

        var first = await stub.RunAsync("update");
        Assert.Equal(0, first.Code);
        Assert.Equal("yok", first["once"]);
        Assert.Equal("1.0.0", first["sonra"]);
        Assert.Equal("2", first["indirilen_dosya"]);
        Assert.Equal("0", first["yeniden_kullanilan_dosya"]);
        // Progress lines are gathered under the key ilerleme, and at least one reports a download.
        Assert.Contains(first.All("ilerleme"), line => line.StartsWith("İndiriliyor", StringComparison.Ordinal));
        Assert.NotNull(stub.Core.Installer.ExecutablePath);

        // Release 1.1.0 adds one file whose text "yeni veri" is 9 bytes, so the second update
        // downloads 1 file of 9 bytes and reuses the 2 unchanged ones.
        stub.Publish("1.1.0", folder => File.WriteAllText(Path.Combine(folder, "Data", "yeni.txt"), "yeni veri"));
        var second = await stub.RunAsync("update");
        Assert.Equal(0, second.Code);
        Assert.Equal("1.0.0", second["once"]);
        Assert.Equal("1.1.0", second["sonra"]);
        Assert.Equal("1", second["indirilen_dosya"]);
        Assert.Equal("9", second["indirilen_bayt"]);
        Assert.Equal("2", second["yeniden_kullanilan_dosya"]);
        Assert.Equal("1.0.0", second["onceki_surum"]);
    }

    [Fact]
    public async Task Verify_reports_a_damaged_file_with_exit_1()
    {
        await using var stub = await StubHarness.StartAsync();
        await stub.RunAsync("update");

        var sound = await stub.RunAsync("verify");
        Assert.Equal(0, sound.Code);
        Assert.Equal("0", sound["bozuk_dosya"]);

        // Appending one byte changes the file so it no longer matches the release.
        File.AppendAllText(Path.Combine(stub.Core.Installer.Current!.Directory, "Data", "arena.txt"), "!");
        var damaged = await stub.RunAsync("verify");
        Assert.Equal(1, damaged.Code);
        Assert.Equal("1", damaged["bozuk_dosya"]);
        // The damaged file is reported by its path inside the release, with forward slashes.
        Assert.Equal("Data/arena.txt", damaged["bozuk"]);
    }

    [Fact]
    public async Task Rollback_returns_to_the_previous_version_once()
    {
        await using var stub = await StubHarness.StartAsync();
        await stub.RunAsync("update");
        stub.Publish("1.1.0");
        await stub.RunAsync("update");

        var result = await stub.RunAsync("rollback");
        Assert.Equal(0, result.Code);
        Assert.Equal("evet", result["geri_donus"]);
        Assert.Equal("1.0.0", result["kurulu"]);
        // A second rollback finds no earlier version left and reports hayır.
        Assert.Equal("hayır", (await stub.RunAsync("rollback"))["geri_donus"]);
    }

    [Fact]
    public async Task Play_no_wait_hands_the_game_a_launch_code_and_the_backend()
    {
        await using var stub = await StubHarness.StartAsync();
        await stub.RunAsync("update");
        var nick = await stub.RegisterAsync();

        var result = await stub.RunAsync("play --no-wait");
        Assert.Equal(0, result.Code);
        Assert.Equal("başlatıldı", result["oyun"]);
        using var game = Process.GetProcessById(int.Parse(result["oyun_pid"]!));
        try
        {
            var log = Path.Combine(stub.Core.Installer.Current!.Directory, "arguments.log");
            // Waits up to 100 times 50 ms for the game to write its arguments.
            for (var i = 0; i < 100 && !File.Exists(log); i++) await Task.Delay(50);
            // Each switch is followed by its value as the next space-separated word.
            var words = File.ReadAllText(log).Trim().Split(' ');
            var code = words[Array.IndexOf(words, GameLauncher.LaunchCodeSwitch) + 1];
            Assert.Equal(stub.Url, words[Array.IndexOf(words, GameLauncher.BackendSwitch) + 1]);
            Assert.Equal(nick, words[Array.IndexOf(words, GameLauncher.NicknameSwitch) + 1]);

            // The code the game got opens a game session of the account, once.
            using var exchange = await new HttpClient().PostAsJsonAsync(stub.Url + "/auth/launch-exchange", new { code });
            Assert.Equal(200, (int)exchange.StatusCode);
            // A second play --no-wait after the exchange exits with 1.
            Assert.Equal(1, (await stub.RunAsync("play --no-wait")).Code);
        }
        finally
        {
            // The started game process is killed whatever the asserts did.
            game.Kill();
        }
    }

    [Fact]
    public async Task Play_waits_for_the_game_and_passes_on_its_exit_code()
    {
        await using var stub = await StubHarness.StartAsync();
        // The executable is replaced by a script that sleeps one second and exits with 3.
        stub.Publish("1.0.1", folder => File.WriteAllText(Path.Combine(folder, "ArenaClient"), "#!/bin/sh\nsleep 1\nexit 3\n"));
        await stub.RunAsync("update");
        await stub.RegisterAsync();

        var result = await stub.RunAsync("play -- -windowed");
        // A nonzero game exit makes the CLI exit 1 and report the game's code separately.
        Assert.Equal(1, result.Code);
        Assert.Equal("3", result["oyun_cikis_kodu"]);
        Assert.Equal("hayır", result["oyun_acik"]);
    }

    [Fact]
    public async Task Rank_reads_the_placement_and_the_ladder()
    {
        await using var stub = await StubHarness.StartAsync();
        var nick = await stub.RegisterAsync();
        var unplaced = await stub.RunAsync("rank");
        Assert.Equal(0, unplaced.Code);
        Assert.Equal("hayır", unplaced["yerlesti"]);
        Assert.Equal("0/5", unplaced["yerlestirme"]);
        Assert.Equal("yok", unplaced["lig"]);

        // Five placement wins give 400 ladder points over 5 matches.
        await PlaceAsync(stub, nick);
        var rank = await stub.RunAsync("rank");
        Assert.Equal("evet", rank["yerlesti"]);
        Assert.Equal("5/5", rank["yerlestirme"]);
        Assert.Equal("400", rank["merdiven"]);
        Assert.Equal("5", rank["mac"]);
    }

    [Fact]
    public async Task Leaderboard_lists_the_placed_players_and_the_own_rank()
    {
        await using var stub = await StubHarness.StartAsync();
        var nick = await stub.RegisterAsync();
        Assert.Equal("yok", (await stub.RunAsync("leaderboard"))["siram"]);

        await PlaceAsync(stub, nick);
        var board = await stub.RunAsync("leaderboard");
        Assert.Equal(0, board.Code);
        Assert.Equal("1", board["siram"]);
        Assert.Equal("1", board["satir"]);
        // A leaderboard row is nickname, badge name for the rating and rating, joined by " | ".
        Assert.Equal(nick + " | " + SocialRanks.BadgeName(SocialRanks.BadgeOf(400)) + " | 400", board["sira_1"]);
    }

    /// <summary>Five won placement games (what the game server would report): 400 ladder points.</summary>
    private static async Task PlaceAsync(StubHarness stub, string nick)
    {
        using var http = new HttpClient();
        // Each result is a first place out of two teams for the account.
        for (var i = 0; i < 5; i++)
            (await http.PostAsJsonAsync(stub.Url + "/stub/ranked/result", new { nickname = nick, teamPlacement = 1, teams = 2 }))
                .EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Self_update_replaces_the_launcher_and_keeps_the_old_one_aside()
    {
        var launcher = Path.Combine(Path.GetTempPath(), "arena-launcher-" + Guid.NewGuid().ToString("N"), "TengriArenasi-Baslatici");
        Directory.CreateDirectory(Path.GetDirectoryName(launcher)!);
        File.WriteAllText(launcher, "eski başlatıcı");
        try
        {
            // The harness treats the file created above as the running launcher that self-update
            // replaces.
            await using var stub = await StubHarness.StartAsync(launcher);
            var none = await stub.RunAsync("self-update");
            Assert.Equal(1, none.Code);
            Assert.Equal("Başlatıcı için yayımlanmış sürüm yok.", none["hata"]);

            // Launcher releases live under launcher/stable/<current platform>/<version>.
            var folder = Path.Combine(stub.Releases, "launcher", "stable", LauncherPlatform.CurrentLauncher, "999.0.0");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "TengriArenasi-Baslatici"), "yeni başlatıcı");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(Path.Combine(folder, "TengriArenasi-Baslatici"), (UnixFileMode)0b111_101_101);
            File.WriteAllText(Path.Combine(folder, "release.json"), "{\"executable\":\"TengriArenasi-Baslatici\"}");
            Assert.Equal("999.0.0", (await stub.RunAsync("status"))["baslatici_guncellemesi"]);

            var result = await stub.RunAsync("self-update");
            Assert.Equal(0, result.Code);
            Assert.Equal("999.0.0", result["guncelleme"]);
            Assert.Equal(launcher, result["yeni_exe"]);
            // "yeni başlatıcı" has 14 characters but 17 UTF-8 bytes, since "ş" and both "ı" take
            // two bytes each.
            Assert.Equal(Encoding.UTF8.GetByteCount("yeni başlatıcı").ToString(), result["indirilen_bayt"]);
            Assert.Equal("yeni başlatıcı", File.ReadAllText(launcher));
            if (!OperatingSystem.IsWindows())
                Assert.True(File.GetUnixFileMode(launcher).HasFlag(UnixFileMode.UserExecute));
            // The previous launcher stays beside the new one under the name plus
            // SelfUpdater.OldSuffix.
            Assert.Equal("eski başlatıcı", File.ReadAllText(launcher + SelfUpdater.OldSuffix));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(launcher)!, recursive: true);
        }
    }

    [Fact]
    public async Task Launch_code_probe_passes_against_the_account_server()
    {
        await using var stub = await StubHarness.StartAsync();
        await stub.RegisterAsync();

        var result = await stub.RunAsync("launch-code-probe");
        Assert.Equal(0, result.Code);
        // The probe's second exchange of the same code is refused with 401, while the launcher's
        // own session stays open.
        Assert.Equal("401 launch_code_invalid", result["ikinci_takas"]);
        Assert.Equal("açık", result["baslatici_oturumu"]);
        Assert.Equal("geçti", result["sonuc"]);
    }
}

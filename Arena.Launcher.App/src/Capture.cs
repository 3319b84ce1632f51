/*
 * Renders each launcher page into a PNG frame inside a headless Avalonia window, so the frames
 * show what the published launcher displays. Run reads the flags, builds one Shell in a Window,
 * loads the session and the home status once, and then calls the local CaptureScreen helper for
 * each page. CaptureSocial and CaptureChat wrap that helper: they open the social and chat panels,
 * and close them afterwards so later frames start clean. Render lays the shell out at the static
 * Width and Height, forces render ticks, and saves a bitmap scaled by Scale. Every frame in a run
 * shares those static size fields.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Arena.Launcher.App.Views;
using Arena.Social;

namespace Arena.Launcher.App;

/// <summary>Başlatıcının göstereceği sayfaları kare kare kaydeder; <c>--wide</c> daha geniş bir çözünürlükte çizer.</summary>
public static class Capture
{
    /// <summary>Yayınlanan başlatıcı tam olarak göstereceği sayfaları kare kare kaydeder.</summary>
    public static int Run(string directory, string[] args)
    {
        // --only picks a single frame id. --name renames that frame's file, but only when --only
        // is also given.
        var only = After(args, "--only");
        var name = After(args, "--name");
        // --sample skips the network status refresh and uses SampleStatus instead. It also fills
        // an empty nickname with a placeholder.
        var sample = System.Array.IndexOf(args, "--sample") >= 0;
        if (System.Array.IndexOf(args, "--wide") >= 0)
        {
            // These assignments change the shared static fields, so they affect every frame. A
            // wide run at scale 1.0 writes 3440x1440 pixel PNGs; the default 1280x720 at scale 1.5
            // writes 1920x1080.
            Width = 3440;
            Height = 1440;
            Scale = 1.0;
        }
        System.IO.Directory.CreateDirectory(directory);
        var paths = LauncherPaths.Default();
        // core stays null until its constructor succeeds, so the finally block disposes it only
        // when it was actually created.
        LauncherCore? core = null;
        try
        {
            core = new LauncherCore(paths);
            var shell = new Shell();
            shell.SetChrome(!OperatingSystem.IsMacOS(), OperatingSystem.IsMacOS());
            // SizeToContent.Manual keeps the window at the configured size instead of letting the
            // shell resize it. Render still measures against Width and Height on its own.
            var window = new Window { Width = Width, Height = Height, Content = shell, SizeToContent = SizeToContent.Manual };
            window.Show();
            shell.SetFooter(core.Version, core.Settings.Channel, paths.IsSandbox);

            // Holds the paths of the frames actually saved. The exit code is 0 only when this list
            // is not empty.
            var written = new List<string>();
            try
            {
                var session = default(SessionInfo);
                // The async resume runs on the thread pool and is waited on synchronously. An
                // ApiException leaves session null, so the nickname falls back to the remembered
                // account and then to an empty string.
                try { session = Task.Run(() => core.Account.ResumeAsync()).GetAwaiter().GetResult(); }
                catch (ApiException) { /* çevrimdışıyken kaydedilmiş bilgilere dönülür */ }
                var nickname = session?.Nickname ?? core.Account.Remembered?.Nickname ?? string.Empty;
                // The status is fetched once and reused by every frame, including the server
                // indicator in the header.
                var status = sample ? SampleStatus() : Task.Run(() => core.RefreshAsync()).GetAwaiter().GetResult();
                shell.SetServer(status.ServerOnline, Controller.ServerText(status));

                void CaptureScreen(string id, string file, System.Func<Control> build, string? who = null)
                {
                    // With --only, every other id is skipped. Without it, every frame except
                    // "indirme" is taken, because that frame needs a real game download and is
                    // produced only when asked for.
                    if (only is not null ? only != id : id == "indirme")
                        return;
                    // Each frame resets the session header, passing null when there is no
                    // nickname.
                    shell.SetSession(who, interactive: true);
                    shell.Show(build());
                    // Example: "--only giris --name login" writes login.png. Without --only, the
                    // fixed name such as 02_giris.png is used even if --name is given.
                    var path = System.IO.Path.Combine(directory, (only is not null && name is not null ? name : file) + ".png");
                    Capture.Render(shell, path);
                    written.Add(path);
                }

                // Builds a fresh home view on each call, so frames share no view state. In sample
                // mode the view is shown as signed in.
                HomeView BuildHomeScreen()
                {
                    var view = new HomeView();
                    view.SetNickname(sample && nickname.Length == 0 ? "Boz_Kurt" : nickname);
                    view.SetStatus(status, core.Settings.Channel, sample || core.Account.SignedIn);
                    return view;
                }

                CaptureScreen("kurulum", "01_kurulum_ilk_acilis", () =>
                {
                    var view = new InstallView();
                    // The size shown is 0 bytes when neither the process path nor the installed
                    // launcher executable exists.
                    var launcher = System.Environment.ProcessPath ?? paths.LauncherExe;
                    var size = LauncherErrors.Size(System.IO.File.Exists(launcher) ? new System.IO.FileInfo(launcher).Length : 0);
                    view.ShowInstall(paths.LauncherDirectory, $"Başlatıcı: {size}. Oyun başlatıcının içinden indirilir (boyutu indirmeden önce gösterilir) ve aynı klasörün yanına kurulur.",
                        update: false, mac: false);
                    return view;
                });
                CaptureScreen("giris", "02_giris", () =>
                {
                    var view = new LoginView();
                    // Prefills the remembered user name, or an empty one, with the remember box
                    // ticked. The unreachable warning follows the status fetched above.
                    view.Fill(core.Account.Remembered?.UserName ?? string.Empty, password: "", rememberChecked: true);
                    view.SetUnreachable(!status.ServerOnline);
                    return view;
                });
                CaptureScreen("giris-sifre", "03_giris_sifre_degismeli", () =>
                {
                    var view = new LoginView();
                    view.Fill("Bozkurt_01", password: "", rememberChecked: true);
                    view.SetPasswordChangeRequired(true);
                    return view;
                });
                // The header shows the real nickname, a placeholder in sample mode, or nothing
                // (null) for a signed-out header.
                CaptureScreen("ana-ekran", "06_ana_ekran", BuildHomeScreen, who: nickname.Length > 0 ? nickname : (sample ? "Boz_Kurt" : null));

                // The social, chat and later frames always need a name, so the placeholder is used
                // here even outside sample mode.
                var who = nickname.Length > 0 ? nickname : "Boz_Kurt";
                void CaptureSocial(string id, string file, SocialSnapshot snapshot, System.Action<SocialView, ToastHost>? arrange = null)
                {
                    // The builder sets up the social panel on the shell as a side effect and
                    // returns the home view as page content. arrange runs last, so it can override
                    // the reset message, nickname field and blocked toggle.
                    CaptureScreen(id, file, () =>
                    {
                        shell.ShowSocial(interactive: true);
                        // Toasts are cleared so a toast from an earlier frame does not show up in
                        // this one.
                        shell.Toasts.Clear();
                        shell.Social.Render(snapshot, interactive: true);
                        shell.Social.SetMessage(string.Empty, false);
                        shell.Social.FillNickname(string.Empty);
                        shell.Social.ShowBlocked(false);
                        arrange?.Invoke(shell.Social, shell.Toasts);
                        return BuildHomeScreen();
                    }, who);
                    // Sonraki karelerde arkadaş paneli açık kalmasın diye kapatılır.
                    shell.ShowSocial(interactive: false);
                }

                CaptureSocial("arkadas-listesi", "11_arkadas_listesi", SocialSamples.Mixed(who));
                CaptureSocial("arkadas-ekle", "12_arkadas_ekle", SocialSamples.Mixed(who), (view, _) =>
                {
                    view.FillNickname("Bilge_Kağan");
                    view.SetMessage("Arkadaşının takma adını tam olarak yaz; arama ve öneri yok.");
                });
                CaptureSocial("istekler", "13_istekler", SocialSamples.Requests(who), (view, toasts) =>
                {
                    view.ShowBlocked(true);
                    toasts.Show(new Toast { Key = "istek-ornek", Title = "Arkadaşlık isteği", Text = "Gök_Börü arkadaşlık isteği gönderdi.", PrimaryLabel = "Kabul et", SecondaryLabel = "Reddet", Seconds = 15 });
                });
                CaptureSocial("parti", "14_parti_paneli", SocialSamples.Party(leader: true, lobby: false, gameConnected: false, who));
                CaptureSocial("davet", "15_davet_bildirimi", SocialSamples.Invite(who), (_, toasts) =>
                    toasts.Show(new Toast { Key = "davet-ornek", Title = "Parti daveti", Text = "Çolpan seni partisine davet ediyor.", PrimaryLabel = "Katıl", SecondaryLabel = "Reddet", Seconds = 42, Countdown = true }));
                CaptureSocial("katil", "16_katil_bildirimi", SocialSamples.Party(leader: false, lobby: true, gameConnected: false, who), (_, toasts) =>
                    toasts.Show(new Toast { Key = "parti-lobisi", Title = "Partin Kurultay'a girdi", Text = "Çolpan 2v2 Kurultay lobisi kurdu. Oyunu açıp lobiye katılabilirsin.", PrimaryLabel = "KATIL", SecondaryLabel = "Sonra", Seconds = 120 }));
                // Uses the same setup as CaptureSocial but skips the field resets. It then copies
                // the ranked snapshot's ranks onto the home view.
                CaptureScreen("lig-karti", "17_lig_karti", () =>
                {
                    shell.ShowSocial(interactive: true);
                    shell.Toasts.Clear();
                    var ranked = SocialSamples.Ranked(who);
                    shell.Social.Render(ranked, interactive: true);
                    shell.Social.SetMessage(string.Empty, false);
                    var view = BuildHomeScreen();
                    view.SetRank(ranked.Rank, ranked.Rank2v2);
                    return view;
                }, who);
                // Closes the social panel opened inside the builder, just as CaptureSocial does.
                shell.ShowSocial(interactive: false);

                CaptureScreen("siralama", "18_siralama", () => { var view = new LeaderboardView(); view.Render(SocialSamples.Board(who), who); return view; }, who);
                // The maximized state is changed inside the builder so that it applies before
                // Render draws the frame.
                CaptureScreen("cerceve", "19_cerceve_normal", () => { shell.SetMaximized(false); return BuildHomeScreen(); }, who);
                CaptureScreen("cerceve-buyuk", "20_cerceve_buyutulmus", () => { shell.SetMaximized(true); return BuildHomeScreen(); }, who);
                // Restores the normal frame so the frames after this one are not drawn maximized.
                shell.SetMaximized(false);

                // Özel mesaj ve parti sohbeti kareleri sohbet paneli açıkken alınır.
                void CaptureChat(string id, string file, SocialSnapshot snapshot, bool party)
                {
                    CaptureScreen(id, file, () =>
                    {
                        shell.ShowSocial(interactive: true);
                        shell.Toasts.Clear();
                        shell.Social.Render(snapshot, interactive: true);
                        shell.Social.SetMessage(string.Empty, false);

                        // The DM frame opens the friend at index 3, so the snapshot must hold at
                        // least four friends. This friend is read in party mode too.
                        var friend = snapshot.Friends[3];
                        if (party)
                            shell.Chat.Open("party", "Parti sohbeti", string.Join(", ", snapshot.Party.Members.Select(member => member.Nickname)), dm: false);
                        else
                            shell.Chat.Open(friend.Id, friend.Nickname, "Çevrimiçi", dm: true);
                        shell.ShowChat(interactive: true);
                        shell.Chat.SetEnabled(true);
                        // Renders the sample party conversation or the DM with that friend, seen
                        // from the snapshot's own user.
                        shell.Chat.Render(party ? SocialSamples.PartyChat(snapshot) : SocialSamples.Dm(snapshot, friend), snapshot.Self.Id, party, string.Empty);
                        // Only the party frame gets draft text in the input box.
                        shell.Chat.Type(party ? "Ben sol kanattayım." : string.Empty);
                        return BuildHomeScreen();
                    }, who);
                    // Both panels are closed so that later frames do not keep the chat or the
                    // social panel open.
                    shell.ShowChat(interactive: false);
                    shell.ShowSocial(interactive: false);
                }

                var direct = SocialSamples.Mixed(who);
                // Marks two unread messages from the friend at index 1. The DM frame therefore
                // shows an unread count on a different friend than the open chat at index 3.
                direct.Chat.Unread[direct.Friends[1].Id] = 2;
                CaptureChat("ozel-mesaj", "21_ozel_mesaj", direct, party: false);
                CaptureChat("parti-sohbeti", "22_parti_sohbeti", SocialSamples.Party(leader: true, lobby: false, gameConnected: false, who), party: true);

                // The download frame runs only with --only indirme. It drives a real game update
                // and saves one frame in the middle of it, instead of going through CaptureScreen.
                if (only == "indirme")
                {
                    var home = BuildHomeScreen();
                    shell.SetSession(nickname.Length > 0 ? nickname : null, interactive: true);
                    // İndirme sürerken Ana Sayfa/Ayarlar seçilemez.
                    shell.SetNavigationEnabled(false);
                    shell.Show(home);
                    UpdateProgress? latest = null;
                    // Progress reports arrive off the UI thread. Only the newest one is kept,
                    // written with Volatile so the polling loop reads a fresh value.
                    var progress = new LatestProgress(report => Volatile.Write(ref latest, report));
                    var fetch = Task.Run(() => core.UpdateGameAsync(progress));
                    var shot = System.IO.Path.Combine(directory, (name ?? "07_indirme") + ".png");
                    var saved = false;
                    // Polls every 20 ms and pumps UI jobs in between, so the window keeps
                    // processing while the update runs on the thread pool.
                    while (!fetch.IsCompleted)
                    {
                        var current = Volatile.Read(ref latest);
                        // Saves exactly one frame, at the first "İndiriliyor" report that has
                        // reached 25% with a nonzero speed. Example: 0.30 at 5 MB/s triggers it,
                        // but 0.30 at 0 B/s does not.
                        if (!saved && current is { Phase: "İndiriliyor" } && current.Fraction >= 0.25 && current.BytesPerSecond > 0)
                        {
                            home.SetProgress(current);
                            Render(shell, shot);
                            written.Add(shot);
                            saved = true;
                        }
                        Dispatcher.UIThread.RunJobs();
                        System.Threading.Thread.Sleep(20);
                    }
                    // GetResult rethrows any update failure, and the outer catch turns it into
                    // exit code 1.
                    var fetched = fetch.GetAwaiter().GetResult();
                    System.Console.WriteLine("indirilen_bayt=" + fetched.DownloadedBytes);
                    if (!saved)
                        System.Console.WriteLine("uyari=indirme kare alınamadan bitti (çok kısa sürdü)");
                }

                CaptureScreen("ayarlar", "09_ayarlar", () =>
                {
                    var view = new SettingsView();
                    // The installed text shows the version, channel label and disk usage. When a
                    // previous version is kept, it also shows that version, and only then is
                    // rollback enabled.
                    var installed = core.Installer.Current;
                    view.SetState(
                        core.Settings.Channel,
                        core.Settings.Remember,
                        (installed is null ? "Oyun kurulu değil." : $"Kurulu sürüm {installed.Version} ({LauncherSettings.ChannelLabel(installed.Channel)})  ·  disk: {LauncherErrors.Size(core.Installer.DiskUsage())}" + (installed.PreviousVersion is null ? string.Empty : $"\nGeri dönüş için saklanan sürüm: {installed.PreviousVersion}")) + $"\n{paths.GameDirectory}",
                        $"Sürüm {core.Version}" + (status.LauncherUpdate is null ? "  ·  güncel" : $"  ·  yeni sürüm var: {status.LauncherUpdate.Version}") + $"\n{paths.LauncherDirectory}",
                        canRollback: installed?.PreviousVersion is not null, gameInstalled: installed is not null);
                    return view;
                }, who: nickname.Length > 0 ? nickname : "Boz_Kurt");
                CaptureScreen("kaldir", "10_kaldir", () =>
                {
                    var view = new InstallView();
                    // The uninstall view shows the root folder and the current disk usage of the
                    // game install.
                    view.ShowUninstall(paths.Root, LauncherErrors.Size(core.Installer.DiskUsage()), mac: false);
                    return view;
                });
            }
            catch (System.Exception error)
            {
                // Any failure prints the exception, writes it to capture-error.txt in the output
                // directory, and returns 1. The frames already saved are then not listed.
                System.Console.WriteLine("hata=" + error);
                System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "capture-error.txt"), error.ToString());
                return 1;
            }

            foreach (var frame in written)
                System.Console.WriteLine("kare=" + frame);
            // Returns 1 when nothing was written, for example when --only names an id that matches
            // no frame.
            return written.Count > 0 ? 0 : 1;
        }
        finally
        {
            core?.Dispose();
        }
    }

    /// <summary>
    /// These are logical pixels. Scale multiplies them into bitmap pixels in Render.
    /// </summary>
    private static double Width = 1280, Height = 720, Scale = 1.5;

    /// <summary>Ağa çıkmadan, güncel oyunu ve yama notunu gösteren örnek bir ana sayfa durumu üretir.</summary>
    private static HomeStatus SampleStatus()
    {
        // The version is used for every version field, and for the notes file name, so the home
        // view shows an up-to-date game.
        var version = LauncherCore.CurrentVersion();
        const char NewLine = '\n';
        var notes = string.Join(NewLine,
            $"## {version} — Örnek yama notu",
            string.Empty,
            "Kısa bir giriş paragrafı.",
            string.Empty,
            "- [Yeni] Örnek yeni özellik.",
            "- [İyileştirme] Örnek iyileştirme.",
            "- [Düzeltme] Örnek düzeltme.");
        // Walk up from the app directory until a release-notes file for this version is found.
        for (var dir = System.AppContext.BaseDirectory; dir is not null; dir = System.IO.Path.GetDirectoryName(dir))
        {
            // The first release-notes file found replaces the built-in sample note completely. If
            // none is found, the sample stays.
            var candidate = System.IO.Path.Combine(dir, "release-notes", version + ".md");
            if (System.IO.File.Exists(candidate))
                { notes = System.IO.File.ReadAllText(candidate); break; }
        }
        return new()
        {
            Action = PlayAction.Play,
            Detail = "Oyun güncel. İyi oyunlar!",
            InstalledVersion = version,
            AvailableVersion = version,
            ServerGameVersion = version,
            ServerOnline = true,
            UpdatesReachable = true,
            Notes = notes,
            PublishedAt = new DateTime(2026, 11, 15, 9, 0, 0, DateTimeKind.Utc),
        };
    }

    private static string? After(string[] args, string flag)
    {
        // Returns the value after the first occurrence of flag, or null if the flag is missing or
        // is the last argument. For example, ["--only"] yields null.
        var index = System.Array.IndexOf(args, flag);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>Kökün yerleşimini tamamlayıp <see cref="RenderTargetBitmap"/> ile seçili çözünürlükte PNG olarak kaydeder.</summary>
    private static void Render(Control root, string path)
    {
        // Bekleyen UI işleri önce tamamlanır.
        Dispatcher.UIThread.RunJobs();
        // Layout must exist before the forced ticks, so the animations have laid-out elements to
        // run on.
        root.Measure(new Size(Width, Height));
        root.Arrange(new Rect(0, 0, Width, Height));
        // Animations only tick inside the render timer handler, not during RunJobs; the capture
        // is one-off, so force ticks before snapshotting.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick(30);
        Dispatcher.UIThread.RunJobs();
        // Layout is repeated after the ticks, so any changes from the ticked frames are laid out
        // before the snapshot.
        root.Measure(new Size(Width, Height));
        root.Arrange(new Rect(0, 0, Width, Height));
        root.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        // A DPI of 96 × Scale draws the Width × Height logical layout into the larger pixel size.
        // At 1.5 this is 144 DPI and 1920x1080 pixels.
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)(Width * Scale), (int)(Height * Scale)), new Vector(96 * Scale, 96 * Scale));
        bitmap.Render(root);
        bitmap.Save(path);
    }

    /// <summary>İlerleme raporları arka plan iş parçacığından gelir; UI'ı kendisi güncellemez, son değeri iletir
    /// ve bir sonraki RunJobs döngüsü onu yakalar.</summary>
    private sealed class LatestProgress(System.Action<UpdateProgress> handler) : System.IProgress<UpdateProgress>
    {
        /// <summary>
        /// Calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts through a captured synchronization context.
        /// </summary>
        public void Report(UpdateProgress value) => handler(value);
    }
}

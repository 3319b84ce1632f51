/*
 * Runs the launcher's whole user flow on the UI thread: install and uninstall screens, sign-in,
 * the home screen with its download, play and self-update actions, settings, the leaderboard, and
 * the friends, party and chat panel. StartAsync picks the mode, builds the core and wires the
 * shell's events; after that, a 20-second timer and game-exit events drive RefreshAsync, and its
 * HomeStatus decides what the home view's primary button does. The `_download` token and the
 * `_refreshing` flag keep downloads and refreshes from overlapping, and Guarded blocks navigation
 * while a download runs. The social client is created on entering the home screen and torn down on
 * returning to login, and a 100 ms timer pumps it and counts down toasts. DM and party chat are
 * held in memory and cleared whenever the social connection stops.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Arena.Launcher.App.Views;
using Arena.Social;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Arena.Launcher.App;

/// <summary>Başlatıcının akışı: kurulum, giriş, ana ekran, güncelleme, ayarlar,
/// sıralama ve arkadaş/sohbet paneli burada birleşir. Saatler ve yenilemeler
/// bu sınıfın içindedir.</summary>
public sealed class Controller : IDisposable
{
    /// <summary>
    /// The most messages kept per conversation; Trim drops the oldest beyond this, so a list of 205
    /// messages loses its first 5.
    /// </summary>
    private const int ChatKeep = 200;
    /// <summary>
    /// Incoming non-system party messages that arrived while party chat was not on screen; set back
    /// to zero when party chat opens, when chat is reset, or when the party disappears.
    /// </summary>
    private int _partyUnread;
    /// <summary>
    /// Makes sure WireChat attaches its panel and pane handlers only once, however often the social
    /// panel is started.
    /// </summary>
    private bool _chatWired;
    private readonly LauncherPaths _paths;
    private readonly string _exe;
    private readonly Shell _shell;
    private readonly MainWindow _window;
    private readonly ILauncherInstaller _installer;
    /// <summary>
    /// Optional core builder; when it is null, StartAsync constructs a LauncherCore directly.
    /// </summary>
    private readonly Func<LauncherCore>? _coreFactory;
    /// <summary>
    /// The progress reporter from the latest UpdateGame call, kept so ProgressReportsOffUiThread
    /// can read its counter.
    /// </summary>
    private UiProgress<UpdateProgress>? _progress;
    private LauncherCore? _core;
    private LoginView? _login;
    private HomeView? _home;
    private SettingsView? _settings;
    private LeaderboardView? _leaderboard;
    /// <summary>
    /// The last result of RefreshAsync; it stays null until the first refresh completes, and
    /// PrimaryAsync does nothing while it is null.
    /// </summary>
    private HomeStatus? _status;
    /// <summary>
    /// Non-null only while DownloadAsync runs; Downloading, Busy, Guarded and the refresh skip all
    /// read it through that.
    /// </summary>
    private CancellationTokenSource? _download;
    /// <summary>
    /// Set for the length of one RefreshAsync, so that timer ticks, game exit and screen changes
    /// cannot start a second refresh on top of it.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Once set, RefreshAsync stops starting automatic self-updates for this run; a self-update the
    /// user asks for from the home view still goes through.
    /// </summary>
    private bool _selfUpdateTried;
    /// <summary>
    /// The start mode, kept so that uninstall's Cancel closes the window in uninstall mode and so
    /// that RequestUninstall refuses in install mode.
    /// </summary>
    private StartMode _mode;
    /// <summary>
    /// Fixed toast key for the party lobby notice, so a new lobby notice and the dismissal in
    /// OnSocialChanged both refer to the same toast.
    /// </summary>
    private const string LobbyToast = "parti-lobisi";
    private SocialClient? _social;
    /// <summary>
    /// The `_socialClock` reading in seconds at the last SocialTick, from which the next tick
    /// computes how much time passed.
    /// </summary>
    private double _lastSocialTick;
    /// <summary>
    /// Makes sure the social panel's buttons and the social timer are wired only on the first
    /// StartSocial.
    /// </summary>
    private bool _socialWired;

    /// <summary>Toolbar sohbet düğmesinin durumu için: ChatPane o an nereyi
    /// gösteriyorsa onunki, panel kapalıysa boş.</summary>
    public string ChatTarget => _shell.ChatVisible ? _shell.Chat.Target : string.Empty;

    /// <summary>
    /// Hooks the friend panel's message, party-chat and profile requests and the chat pane's close,
    /// send and profile requests to this controller.
    /// </summary>
    private void WireChat()
    {
        // StartSocial already calls this only from its one-time block; the flag guards any other
        // caller as well.
        if (_chatWired) return;
        _chatWired = true;
        var panel = _shell.Social;
        panel.MessageRequested += OpenDm;
        panel.PartyChatRequested += OpenPartyChat;
        panel.ProfileRequested += OpenProfile;

        var pane = _shell.Chat;
        pane.CloseRequested += CloseChat;
        pane.SendRequested += SendChat;
        // The pane's profile button resolves its current target against the friend list, so the
        // button does nothing when the target is not a current friend.
        pane.ProfileRequested += () =>
        {
            var friend = Friend(pane.Target);
            if (friend is not null) OpenProfile(friend.Nickname);
        };
    }

    /// <summary>Oturum kapanınca/değişince sohbetin belleği de baştan.</summary>
    private void ResetChat()
    {
        // Clears DM lists, party history and the set of loaded histories, so after a sign-out or
        // account change, chat from the previous session cannot appear.
        _dms.Clear();
        _partyChat.Clear();
        _historyLoaded.Clear();
        _partyUnread = 0;
        _shell.ShowChat(false);
        _shell.Social.SetPartyUnread(0);
    }

    /// <summary>Sohbetin açık kaldığı arkadaş, arkadaş listesinden çıktıysa
    /// (engel, silme) ya da panel başka konuşmadaysa nil.</summary>
    private SocialFriend? Friend(string? id)
    {
        // Returns null when there is no social client or no snapshot yet, as well as when the id
        // is not among the current friends.
        var snap = _social?.Snapshot;
        return snap is null ? null : snap.Friends.FirstOrDefault(friend => friend.Id == id);
    }

    /// <summary>
    /// Empty until the social snapshot exists; OnChat and Render compare message senders against it
    /// to tell own messages from incoming ones.
    /// </summary>
    private string SelfId => _social?.Snapshot?.Self.Id ?? string.Empty;

    // ---- sohbet hareketleri

    /// <summary>Arkadaşın kartından "Mesaj" ya da toast'taki "Aç" — panel
    /// açılır, o arkadaşla konuşma gösterilir, geçmiş bir kez istenir.</summary>
    public void OpenDm(string friendId)
    {
        // Refuses to open a conversation with someone who is not in the current friend list.
        var friend = Friend(friendId);
        if (friend is null || _social is null) return;
        // Uses the same "mesaj-" key as OnChat's new-message toast, so opening the conversation
        // removes that friend's pending toast.
        _shell.Toasts.Dismiss("mesaj-" + friendId);
        _shell.Chat.Open(friendId, friend.Nickname, SocialText.Status(friend.Status), dm: true);
        _shell.ShowChat(true);
        RenderChat();
        _shell.Chat.FocusInput();

        // HashSet.Add returns true only the first time, so history is requested once per friend
        // per session; on failure the id is removed again so that the next opening retries.
        if (_historyLoaded.Add(friendId))
            _social.ChatHistory(friendId, string.Empty, reply =>
            {
                if (!reply.Ok)
                {
                    _historyLoaded.Remove(friendId);
                    _shell.Chat.SetNote(reply.Message, true);
                    return;
                }
                // Merges the fetched page into the list that socket messages may already have
                // filled, instead of replacing it.
                var page = SocialChatHistory.Read((Dictionary<string, object>)reply.Data);
                var known = Dm(friendId);
                // Önden gelen mesajlarla (socket) çakışmasın diye id'ye göre.
                foreach (var message in page.Messages)
                    if (known.All(existing => existing.Id != message.Id)) known.Add(message);
                // Sıra id'deki sayıya göre: metin olarak "d_12", "d_3"ten önce gelirdi.
                known.Sort((a, b) => Order(a).CompareTo(Order(b)));
                // Redraws after the asynchronous reply; RenderChat itself returns if the panel was
                // closed in the meantime.
                RenderChat();
            });
        // Runs right after opening, without waiting for history; MarkRead only sends the read call
        // when the snapshot counts unread messages from this friend.
        MarkRead(friendId);
    }

    /// <summary>
    /// Opens the shared party conversation under the special target "party", which RenderChat,
    /// SendChat and OnChat all check for.
    /// </summary>
    public void OpenPartyChat()
    {
        // Party chat can only be opened while the snapshot has a party.
        if (_social?.Snapshot?.Party is null) return;
        // Opening party chat counts as reading it, so the unread badge is cleared here.
        _partyUnread = 0;
        _shell.Social.SetPartyUnread(0);
        _shell.Chat.Open("party", "Parti sohbeti", PartySubtitle(), dm: false);
        _shell.ShowChat(true);
        RenderChat();
        _shell.Chat.FocusInput();
    }

    public void CloseChat() => _shell.ShowChat(false);

    /// <summary>
    /// Subtitle listing party members' nicknames joined with commas, for example "A, B, C", or a
    /// no-party text.
    /// </summary>
    private string PartySubtitle()
    {
        var party = _social?.Snapshot?.Party;
        return party is null ? "Parti yok" : string.Join(", ", party.Members.Select(member => member.Nickname));
    }

    /// <summary>
    /// Returns the live list for a friend, creating and storing an empty one on first use, so
    /// additions made by callers persist in `_dms`.
    /// </summary>
    private List<SocialChatMessage> Dm(string friendId)
    {
        if (!_dms.TryGetValue(friendId, out var list))
            _dms[friendId] = list = [];
        return list;
    }

    /// <summary>"d_3" → 3: sunucunun üretici sırası. Tanımadığı biçimi en
    /// sona atar.</summary>
    private static long Order(SocialChatMessage message) =>
        message.Id.StartsWith("d_", StringComparison.Ordinal)
        && long.TryParse(message.Id.AsSpan(2), out var number)
            ? number
            : long.MaxValue;

    /// <summary>
    /// The null-conditional comparison is false when there is no client or snapshot, so no read
    /// call is made in that case.
    /// </summary>
    private void MarkRead(string friendId)
    {
        // Gelmemişi okutma: görülmemiş mesajı okundu saymak demek.
        if (_social?.Snapshot?.Chat.UnreadFrom(friendId) > 0)
            _social.ChatRead(friendId);
    }

    /// <summary>
    /// Sends the typed text to whatever conversation the pane shows when Send is pressed, clearing
    /// any earlier note first.
    /// </summary>
    private void SendChat(string text)
    {
        if (_social is null) return;
        // The target is captured before sending so the reply callback can tell whether the pane
        // has moved to another conversation since.
        var target = _shell.Chat.Target;
        var party = target == "party";
        _shell.Chat.SetNote(string.Empty, false);
        // Party messages go out on the party channel with an empty peer id; anything else goes out
        // as a DM to the target id.
        _social.ChatSend(
            party ? SocialChannels.Party : SocialChannels.Dm,
            party ? string.Empty : target,
            text,
            reply =>
            {
                // Gönderim geri dönüşü yüzünden panel o konuşmada kalmamış
                // olabilir; mesajı savurmak orada yanlış yere denk gelir.
                if (!reply.Ok && _shell.Chat.Target == target)
                    _shell.Chat.SetNote(reply.Message, true);
            });
    }

    /// <summary>Sunucudan gelen satırlar: DM ve parti. DM'siz konuşmayı da
    /// saklamak, sonra açılınca geçmişin üstüne gelmesini sağlar.</summary>
    private void OnChat(SocialChatMessage message)
    {
        // For a DM, the conversation key is the other participant, found by PeerOf from this
        // user's id, so both sent and received lines go into the same list.
        if (message.Channel == SocialChannels.Dm)
        {
            var peer = message.PeerOf(SelfId);
            // A message with no resolvable peer is dropped.
            if (peer.Length == 0) return;
            var list = Dm(peer);
            // A message already present by id is ignored, so a socket echo and a history page
            // cannot show the same line twice.
            if (list.Any(known => known.Id == message.Id)) return;
            list.Add(message);
            // New lines are appended unsorted; only a history load in OpenDm re-sorts the list by
            // Order.
            Trim(list);

            // Own messages, for example ones sent from another device, are stored but raise no
            // toast and no read call.
            var incoming = message.From.Id != SelfId;
            // If this conversation is on screen, it is redrawn and an incoming line is marked read
            // at once, since the user can already see it.
            if (ChatTarget == peer)
            {
                RenderChat();
                if (incoming) _social?.ChatRead(peer);
            }
            else if (incoming)
                _shell.Toasts.Show(new Toast
                {
                    Key = "mesaj-" + peer,
                    Title = "Yeni mesaj: " + message.From.Nickname,
                    Text = Preview(message.Text),
                    Seconds = 8,
                    PrimaryLabel = "Aç",
                    Primary = () => OpenDm(peer),
                });
            // Falls through to the party branch only for non-DM channels; messages on any other
            // channel are ignored.
            return;
        }
        if (message.Channel == SocialChannels.Party)
        {
            // Party lines have no duplicate check and are added in the order they arrive.
            _partyChat.Add(message);
            Trim(_partyChat);
            // While party chat is visible, the line is only redrawn and never counted as unread.
            if (ChatTarget == "party")
            {
                RenderChat();
                return;
            }
            // System lines and own lines do not raise the unread badge.
            if (!message.System && message.From.Id != SelfId)
            {
                _partyUnread++;
                _shell.Social.SetPartyUnread(_partyUnread);
            }
        }
    }

    /// <summary>
    /// Keeps the newest ChatKeep messages by removing from the front, for example 203 messages
    /// becomes RemoveRange(0, 3).
    /// </summary>
    private static void Trim(List<SocialChatMessage> list)
    {
        if (list.Count > ChatKeep) list.RemoveRange(0, list.Count - ChatKeep);
    }

    /// <summary>
    /// Caps toast text at 80 characters: 80 or fewer stay as they are, while a 100-character text
    /// becomes its first 79 characters plus an ellipsis.
    /// </summary>
    private static string Preview(string text) =>
        text.Length <= 80 ? text : text[..79] + "…";

    /// <summary>Sohbet panelinin çizimi. Konuşma artık yoksa paneli kapatır;
    /// yasak varsa ya da bağlantı yoksa gönderimi kapatıp nedenini yazar.</summary>
    private void RenderChat()
    {
        // Nothing is drawn while the pane is hidden; callers can invoke this freely after any
        // change.
        if (!_shell.ChatVisible) return;
        var target = _shell.Chat.Target;
        var snap = _social?.Snapshot;
        var online = _social?.Online == true;
        // A non-empty BannedUntil value means a chat ban is in effect; its text is formatted for
        // display by ChatPane.Time.
        var banned = snap?.Chat.BannedUntil ?? string.Empty;

        if (target == "party")
        {
            // Closes the pane when the party it shows no longer exists.
            if (snap?.Party is null) { _shell.ShowChat(false); return; }
            _shell.Chat.SetSubtitle(PartySubtitle());
            _shell.Chat.Render(_partyChat, SelfId, showNames: true, "Parti sohbeti boş. Partidekilere ilk mesajı yaz.");
        }
        else
        {
            var friend = Friend(target);
            // Closes the pane when the DM partner is no longer a friend, for example after being
            // removed or blocked.
            if (friend is null) { _shell.ShowChat(false); return; }
            _shell.Chat.SetSubtitle(SocialText.Status(friend.Status));
            _shell.Chat.Render(Dm(target), SelfId, showNames: false, "Henüz mesaj yok. Çevrimdışıysa mesajın, bağlandığında ona ulaşır.");
        }

        // Sending is enabled only while the client is online and there is no ban.
        _shell.Chat.SetEnabled(online && banned.Length == 0);
        // Clears only the offline and ban notes that this method wrote itself, so a send error
        // shown by SendChat stays visible after a redraw.
        if (online && banned.Length == 0
            && (_shell.Chat.NoteText.StartsWith("Bağlantı yok", StringComparison.Ordinal)
                || _shell.Chat.NoteText.StartsWith("Sohbet yasağın", StringComparison.Ordinal)))
            _shell.Chat.SetNote(string.Empty, false);
        // The ban note takes precedence; the offline note is shown only when there is no ban.
        if (banned.Length > 0)
            _shell.Chat.SetNote("Sohbet yasağın var; bitiş: " + ChatPane.Time(banned) + ".", true);
        else if (!online)
            _shell.Chat.SetNote("Bağlantı yok; yeniden bağlanınca yazabilirsin.", true);
    }

    /// <summary>
    /// DM lists keyed by friend id, compared ordinally, filled by OnChat and OpenDm.
    /// </summary>
    private readonly Dictionary<string, List<SocialChatMessage>> _dms = new(StringComparer.Ordinal);
    private readonly List<SocialChatMessage> _partyChat = [];
    /// <summary>
    /// Friend ids whose first history page has been requested, or has already arrived, in this
    /// session.
    /// </summary>
    private readonly HashSet<string> _historyLoaded = new(StringComparer.Ordinal);
    /// <summary>
    /// Drives the periodic RefreshAsync; it is started in StartAsync and stopped only in Dispose.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(20) };

    /// <summary>Oyunu indirip kuran çağrı; testte yer değiştirilebilir.</summary>
    public Func<LauncherCore, IProgress<UpdateProgress>, CancellationToken, Task<UpdateResult>> GameUpdater { get; set; } =
        (core, progress, cancel) => core.UpdateGameAsync(progress, cancel);

    /// <summary>Sitedeki sayfayı açan çağrı; testte yer değiştirilebilir.</summary>
    public Action<string> UrlOpener { get; set; } = url => SiteLinks.Open(url);

    // Her yenilemede aynı hatayı günlüğe yazmamak için son sürülenleri anımsa.
    private string _lastUpdatesError = string.Empty;
    /// <summary>
    /// Starts empty, so a reachable server on the first refresh logs nothing, while the first
    /// failure, and a later recovery, are each logged once.
    /// </summary>
    private string _lastServerError = string.Empty;
    /// <summary>
    /// Pumps the social client and advances toast timers ten times a second while the social panel
    /// is active.
    /// </summary>
    private readonly DispatcherTimer _socialTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Monotonic clock used only to measure the time between social ticks.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _socialClock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// Builds the social client for the current core; StartSocial calls it each time a fresh
    /// connection is needed.
    /// </summary>
    public Func<LauncherCore, SocialClient> SocialFactory { get; set; } = core => core.CreateSocial();

    /// <summary>
    /// Before any core exists, the footer shows the running build's version with the "stable"
    /// channel, and the server indicator shows an unknown state with no text; StartAsync replaces
    /// both later.
    /// </summary>
    public Controller(LauncherPaths paths, string exe, Shell shell, MainWindow window, Func<LauncherCore>? coreFactory = null)
    {
        _coreFactory = coreFactory;
        _paths = paths;
        _exe = exe;
        _shell = shell;
        _window = window;
        // The platform installer is created here, so install and uninstall modes work without a
        // core.
        _installer = LauncherInstallers.Create(paths);
        _shell.SetFooter(LauncherCore.CurrentVersion(), "stable", paths.IsSandbox);
        _shell.SetServer(null, string.Empty);
    }

    /// <summary>
    /// Throws while no core exists, which is the case in install and uninstall modes and after an
    /// uninstall has disposed the core.
    /// </summary>
    private LauncherCore Core => _core ?? throw new InvalidOperationException("Başlatıcı çekirdeği kurulmadı.");

    /// <summary>
    /// True only between the start and the finally block of DownloadAsync.
    /// </summary>
    private bool Downloading => _download is not null;

    /// <summary>
    /// Blank nicknames are ignored; the site base comes from settings when a core exists and
    /// otherwise from the fixed fallback.
    /// </summary>
    public void OpenProfile(string nickname)
    {
        if (string.IsNullOrWhiteSpace(nickname)) return;
        Log.Write(_paths, "sitede açılıyor: profil");
        UrlOpener(SiteLinks.Url(_core?.Settings.SiteUrl ?? "https://game-site.example", SiteLinks.ProfilePath(nickname)));
    }

    /// <summary>
    /// Joins a site path onto the configured site address, logs which path is opened, and hands the
    /// address to UrlOpener.
    /// </summary>
    private void OpenSite(string path)
    {
        var url = SiteLinks.Url(_core?.Settings.SiteUrl ?? "https://game-site.example", path);
        Log.Write(_paths, "sitede açılıyor: " + path);
        UrlOpener(url);
    }

    public HomeStatus? Status => _status;

    /// <summary>
    /// True while a download or a refresh is in progress.
    /// </summary>
    public bool Busy => Downloading || _refreshing;

    public int ProgressReportsOffUiThread => _progress?.ReportsOffUiThread ?? 0;

    /// <summary>
    /// Install and uninstall modes only show their screen and return without building a core,
    /// wiring events or starting the timer.
    /// </summary>
    public async Task StartAsync(StartMode mode)
    {
        _mode = mode;
        if (mode == StartMode.Install)
        {
            ShowInstall();
            return;
        }
        if (mode == StartMode.Uninstall)
        {
            ShowUninstall();
            return;
        }

        _core = _coreFactory is not null ? _coreFactory() : new LauncherCore(_paths, null, null, null, _exe, null, null);
        // The log line records the result of Core.Self.CleanUp, which runs as part of building the
        // message.
        Log.Write(_paths, "açılış: sürüm " + Core.Version + ", kanal " + Core.Settings.Channel + ", önceki güncelleme: " + Core.Self.CleanUp());
        // When running from the installed location, the registered DisplayVersion is rewritten if
        // it differs from this build's version, for example after a self-update.
        if (_installer.IsInstalledLocation(_exe) && !Equals(_installer.RegisteredValue("DisplayVersion"), Core.Version))
            _installer.Register(Core.Version);
        _shell.SetFooter(Core.Version, Core.Settings.Channel, _paths.IsSandbox);
        _shell.SetServer(null, "Sunucu denetleniyor…");

        // Shell navigation goes through Guarded, so it is ignored during a download or when nobody
        // is signed in.
        _shell.HomeRequested += () => Guarded(ShowHome);
        _shell.AccountRequested += () =>
        {
            if (_core is not null && Core.Account.SignedIn) OpenSite("/hesabim/");
        };
        _shell.LogoutRequested += () => Guarded(() => _ = LogoutAsync());
        _shell.LeaderboardRequested += () => Guarded(ShowLeaderboard);
        _shell.SettingsRequested += () => Guarded(ShowSettings);

        // Session loss and game exit come from other threads, so their handling is posted to the
        // UI thread.
        Core.Account.SessionLost += code =>
            Dispatcher.UIThread.Post(() => ShowLogin(LauncherErrors.Message(code, 0)));
        Core.Game.Exited += code => Dispatcher.UIThread.Post(() =>
        {
            Log.Write(_paths, "oyun kapandı (çıkış kodu " + code + ")");
            // When the game exits, the launcher window comes back to the front and the play state
            // is refreshed.
            _window.BringToFront();
            _ = RefreshAsync();
        });

        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();

        // A remembered account is used only when the Remember setting is on; otherwise the login
        // form starts empty.
        var remembered = Core.Settings.Remember ? Core.Account.Remembered : null;
        ShowLogin(string.Empty, remembered?.UserName ?? string.Empty);
        if (remembered is not null)
        {
            // ShowLogin just created `_login`, so the non-null assertion holds here.
            _login!.SetStatus("Oturum açılıyor…", StatusKind.Busy, true);
            try
            {
                // On a null session, the login status is cleared and the user types credentials. A
                // network ApiException shows its message, while other API errors clear the status
                // without a message.
                var session = await Task.Run(() => Core.Account.ResumeAsync(CancellationToken.None));
                if (session is not null)
                    await AfterSignInAsync(session, true);
                else
                    _login.SetStatus(string.Empty, StatusKind.Error, false);
            }
            catch (ApiException problem)
            {
                _login.SetStatus(problem.IsNetwork ? problem.Message : string.Empty, StatusKind.Error, false);
            }
        }
        // The first refresh runs only after any resumed sign-in has finished, so server status and
        // the play button become known after that step.
        await RefreshAsync();
    }

    /// <summary>İndirme sürmüyorsa ve oturum açıksa çalıştırır.</summary>
    private void Guarded(Action action)
    {
        // The action runs only when no download is in progress, a core exists and the account is
        // signed in.
        if (!Downloading && _core is not null && Core.Account.SignedIn) action();
    }

    /// <summary>
    /// Shows the first-run install screen; confirming installs the launcher and restarts from the
    /// installed copy.
    /// </summary>
    private void ShowInstall()
    {
        var view = new InstallView();
        var bundle = _paths.IsMac ? LauncherPaths.BundleOf(_exe) : null;
        // On macOS the size is the whole app bundle; elsewhere it is the executable file alone, or
        // 0 if that file is missing.
        var size = bundle is not null ? DirectorySize(bundle) : File.Exists(_exe) ? new FileInfo(_exe).Length : 0;
        view.ShowInstall(
            _paths.IsMac ? _paths.AppBundle : _paths.LauncherDirectory,
            "Başlatıcı: " + LauncherErrors.Size(size)
                + ". Oyun başlatıcının içinden indirilir (boyutu indirmeden önce gösterilir) ve "
                + (_paths.IsMac ? _paths.GameDirectory + " altına kurulur." : "aynı klasörün yanına kurulur."),
            _installer.IsInstalled,
            _paths.IsMac);
        view.Cancelled += () => _window.Close();
        view.Confirmed += async (desktop, startMenu) =>
        {
            view.SetStatus("Kuruluyor…", true);
            try
            {
                // Installation runs on the thread pool, and the installed path it returns is the
                // executable that Restart launches.
                var installed = await Task.Run(() => _installer.Install(_exe, LauncherCore.CurrentVersion(), desktop, startMenu));
                Log.Write(_paths, "kuruldu: " + installed);
                Restart(installed);
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or COMException)
            {
                view.SetStatus("Kurulamadı: " + problem.Message, false);
            }
        };
        _shell.SetSession(null, true);
        _shell.Show(view);
    }

    /// <summary>
    /// Shows the uninstall screen with the size of the game directory; it is reachable both as a
    /// start mode and from settings.
    /// </summary>
    private void ShowUninstall()
    {
        var view = new InstallView();
        var size = DirectorySize(_paths.GameDirectory);
        view.ShowUninstall(
            _paths.IsMac ? _paths.AppBundle + "\n" + _paths.Root : _paths.Root,
            LauncherErrors.Size(size),
            _paths.IsMac);
        // In uninstall mode, Cancel closes the launcher; when reached from settings, Cancel
        // returns to the settings screen.
        view.Cancelled += () =>
        {
            if (_mode == StartMode.Uninstall)
            {
                _window.Close();
                return;
            }
            ShowSettings();
        };
        view.Confirmed += (removeGame, removeSettings) =>
        {
            // Uninstall is refused while the game is running; when there is no core, this check is
            // skipped.
            if (_core is not null && Core.Game.IsRunning)
            {
                view.SetStatus("Oyun açıkken kaldırılamaz; önce oyunu kapat.", false);
                return;
            }
            view.SetStatus("Kaldırılıyor…", true);
            // The core is disposed and dropped before files are removed, and the window closes
            // afterwards.
            _core?.Dispose();
            _core = null;
            // Removing settings is passed on only on macOS; on other platforms that flag always
            // goes through as false.
            _installer.Uninstall(removeGame, _exe, _paths.IsMac & removeSettings);
            _window.Close();
        };
        _shell.SetSession(null, true);
        _shell.Show(view);
    }

    public void RequestUninstall()
    {
        // Uninstall cannot be opened during a download or in install mode.
        if (!Downloading && _mode != StartMode.Install) ShowUninstall();
    }

    /// <summary>Yeni kopyayı başlatıp bu pencereyi kapatır.</summary>
    private void Restart(string exe)
    {
        (Application.Current as App)?.ReleaseSingleInstance();
        // On macOS, when the executable lies inside an app bundle, the bundle is opened; otherwise
        // the executable is started directly with its own folder as the working directory.
        var bundle = OperatingSystem.IsMacOS() ? LauncherPaths.BundleOf(exe) : null;
        if (bundle is not null)
        {
            MacInstaller.OpenBundle(bundle, null, Array.Empty<string>());
        }
        else
        {
            var start = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // Only the process is started; its handle is disposed at once, and the current window
            // closes right after.
            using (Process.Start(start)) { }
        }
        _window.Close();
    }

    /// <summary>
    /// The login view is built on first use only, so its handlers are attached once; later calls
    /// only refill it and set its status.
    /// </summary>
    private void ShowLogin(string message = "", string? userName = null, bool passwordChange = false)
    {
        if (_login is null)
        {
            _login = new LoginView();
            // The filled flag is computed when the request arrives, from the typed values, and
            // SignInAsync reports empty fields itself without calling the server.
            _login.LoginRequested += async (user, password, remember) =>
                await SignInAsync(
                    remember,
                    () => Core.Account.LoginAsync(user, password, remember, CancellationToken.None),
                    user.Length > 0 && password.Length > 0);
            _login.CreateAccountRequested += () => OpenSite("/kayit/");
            _login.ForgotRequested += () => OpenSite("/sifremi-unuttum/");
            _login.AccountPageRequested += () => OpenSite("/hesabim/");
        }
        // A null userName keeps whatever the form already holds; an empty string clears it.
        if (userName is not null)
            _login.Fill(userName, "", _core is null || Core.Settings.Remember);
        // The message is shown as information when a password change is required, and as an error
        // otherwise.
        _login.SetStatus(message, passwordChange ? StatusKind.Info : StatusKind.Error, false);
        _login.SetPasswordChangeRequired(passwordChange);
        _login.SetUnreachable(_status is not null && !_status.ServerOnline);
        _shell.SetSession(null, true);
        // Returning to login always stops the social connection and clears the chat memory.
        StopSocial();
        _shell.Show(_login);
    }

    public LoginView? LoginScreen => _login;

    /// <summary>
    /// Runs a sign-in call given as a delegate on the thread pool, then hands the session to
    /// AfterSignInAsync; API errors appear in the login status.
    /// </summary>
    private async Task SignInAsync(bool remember, Func<Task<SessionInfo>> call, bool filled)
    {
        if (!filled)
        {
            _login!.SetStatus("Kullanıcı adını ve şifreni yaz.", StatusKind.Error, false);
            return;
        }
        _login!.SetPasswordChangeRequired(false);
        _login.SetStatus("Oturum açılıyor…", StatusKind.Busy, true);
        try
        {
            var session = await Task.Run(call);
            await AfterSignInAsync(session, remember);
        }
        catch (ApiException problem)
        {
            _login.SetStatus(problem.Message, StatusKind.Error, false);
        }
    }

    private async Task AfterSignInAsync(SessionInfo session, bool remember)
    {
        // The Remember choice is written to the settings file only when it changed.
        if (Core.Settings.Remember != remember)
        {
            Core.Settings.Remember = remember;
            Core.Settings.Save(_paths.SettingsFile);
        }
        // An account that must change its password is signed out again at once and sent back to
        // login with the password-change notice.
        if (session.MustChangePassword)
        {
            Log.Write(_paths, "oturum açıldı ama şifre değişmeli: siteye yönlendirildi");
            await Task.Run(() => Core.Account.LogoutAsync(CancellationToken.None));
            ShowLogin(string.Empty, null, true);
            return;
        }
        Log.Write(_paths, "oturum açıldı");
        ShowHome();
    }

    /// <summary>
    /// Signs out on the thread pool and returns to an empty login form.
    /// </summary>
    private async Task LogoutAsync()
    {
        await Task.Run(() => Core.Account.LogoutAsync(CancellationToken.None));
        Log.Write(_paths, "çıkış yapıldı");
        ShowLogin("Çıkış yapıldı.", string.Empty);
        // ShowLogin set this message as an error, and it is set again here as information.
        _login?.SetStatus("Çıkış yapıldı.", StatusKind.Info, false);
    }

    /// <summary>
    /// Enters the home screen: the view is created once, the social connection starts, and a
    /// refresh is fired without waiting for it.
    /// </summary>
    private void ShowHome()
    {
        if (_home is null)
        {
            _home = new HomeView();
            _home.PrimaryRequested += async () => await PrimaryAsync();
            _home.CancelRequested += () => _download?.Cancel();
            _home.LauncherUpdateRequested += async () => await SelfUpdateAsync();
            _home.PatchNotesRequested += () => OpenSite("/yama-notlari/");
        }
        _shell.SetSession(Core.Account.Nickname, true);
        StartSocial();
        _home.SetNickname(Core.Account.Nickname);
        // The rank may be null before the first social snapshot; OnSocialChanged updates it later.
        _home.SetRank(_social?.Snapshot?.Rank, _social?.Snapshot?.Rank2v2);
        // Until the first refresh arrives, a placeholder status in the checking state is shown.
        _home.SetStatus(
            _status ?? new HomeStatus { Action = PlayAction.Checking, Detail = "Sürüm ve sunucu denetleniyor…" },
            Core.Settings.Channel,
            Core.Account.SignedIn);
        _shell.Show(_home);
        _ = RefreshAsync();
    }

    /// <summary>
    /// Fetches version and server status on the thread pool, logs reachability changes, and updates
    /// the footer, home view and login view.
    /// </summary>
    private async Task RefreshAsync()
    {
        // Skipped with no core, during another refresh, or during a download; DownloadAsync calls
        // it again once the download ends.
        if (_core is null || _refreshing || Downloading) return;
        _refreshing = true;
        try
        {
            var status = await Task.Run(() => Core.RefreshAsync(CancellationToken.None));
            if (status.UpdatesError != _lastUpdatesError)
            {
                _lastUpdatesError = status.UpdatesError;
                Log.Write(_paths, status.UpdatesError.Length > 0
                    ? "güncelleme sunucusuna ulaşılamadı: " + status.UpdatesError
                    : "güncelleme sunucusuna ulaşıldı");
            }
            if (status.ServerError != _lastServerError)
            {
                _lastServerError = status.ServerError;
                Log.Write(_paths, status.ServerError.Length > 0
                    ? "hesap sunucusuna ulaşılamadı: " + status.ServerError
                    : "hesap sunucusuna ulaşıldı");
            }
            _status = status;
            _shell.SetFooter(Core.Version, Core.Settings.Channel, _paths.IsSandbox);
            _shell.SetServer(status.ServerOnline, ServerText(status));
            // During a download, the home view keeps its progress display instead of being reset
            // to the refreshed status.
            if (!Downloading)
            {
                _home?.SetStatus(status, Core.Settings.Channel, Core.Account.SignedIn);
                _home?.SetProgress(null);
            }
            // The login view's unreachable state is updated only while login is the screen being
            // shown.
            if (_shell.Current == _login)
                _login!.SetUnreachable(!status.ServerOnline);
            // An automatic self-update needs an available launcher update, no earlier attempt in
            // this run, an installed location, a closed game, and ARENA_LAUNCHER_NO_SELF_UPDATE
            // not set to "1".
            if (status.LauncherUpdate is not null
                && !_selfUpdateTried
                && _installer.IsInstalledLocation(_exe)
                && !Core.Game.IsRunning
                && Environment.GetEnvironmentVariable("ARENA_LAUNCHER_NO_SELF_UPDATE") != "1")
                await SelfUpdateAsync();
        }
        finally
        {
            // Cleared even when the refresh throws, so later timer ticks are not blocked for good.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Carries out the home button's current action; actions other than install, update, launcher
    /// update and play do nothing.
    /// </summary>
    private async Task PrimaryAsync()
    {
        if (_status is null || Downloading) return;
        switch (_status.Action)
        {
            case PlayAction.Install:
            case PlayAction.Update:
                await DownloadAsync(UpdateGame());
                break;
            case PlayAction.UpdateLauncher:
                await SelfUpdateAsync();
                break;
            case PlayAction.Play:
                await PlayAsync();
                break;
        }
    }

    /// <summary>
    /// The core and the updater are captured when this is called, so replacing GameUpdater later
    /// does not affect a download already prepared.
    /// </summary>
    private Func<CancellationToken, Task<UpdateResult>> UpdateGame()
    {
        var core = Core;
        var updater = GameUpdater;
        var progress = new UiProgress<UpdateProgress>(Dispatcher.UIThread, report =>
        {
            // Reports are forwarded only while the download is still in progress; any that arrive
            // after it has ended are dropped.
            if (Downloading) _home?.SetProgress(report);
        });
        _progress = progress;
        return cancel => updater(core, progress, cancel);
    }

    /// <summary>İndirme/kurulum: gezinme kapanır, sonuç günlüğe yazılır,
    /// sorun varsa yenilemeden sonra ana ekranda gösterilir.</summary>
    private async Task DownloadAsync(Func<CancellationToken, Task<UpdateResult>> work)
    {
        // Setting the token source marks the download as running; from here on, Guarded,
        // RefreshAsync and PrimaryAsync all hold back.
        _download = new CancellationTokenSource();
        var cancel = _download.Token;
        _shell.SetNavigationEnabled(false);
        _home?.SetProgress(new UpdateProgress { Phase = "Hazırlanıyor" });
        Log.Write(_paths, "indirme / kurulum başladı (" + (_status?.Action.ToString() ?? "?") + ", kanal " + Core.Settings.Channel + ")");
        var problem = string.Empty;
        try
        {
            // The work runs on the thread pool with the token that the home view's Cancel button
            // triggers.
            var result = await Task.Run(() => work(cancel));
            Log.Write(_paths, "oyun kuruldu: " + result.Installed.Version
                + ", indirilen " + result.DownloadedBytes + " bayt (" + result.DownloadedFiles
                + " dosya), yeniden kullanılan " + result.ReusedFiles + " dosya");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not logged as an error; its message says the download resumes where
            // it stopped.
            problem = "İndirme durduruldu. Yeniden başlattığında kaldığı yerden sürer.";
        }
        catch (Exception failure) when (failure is UpdateException or HttpRequestException or IOException
                                            or InvalidOperationException or UnauthorizedAccessException)
        {
            // A network failure gets a fixed message; the other listed failures show their own
            // message, and any unlisted exception gets a generic message that names the log file.
            problem = failure is HttpRequestException
                ? "Güncelleme sunucusuna ulaşılamadı. İnen kısım duruyor; yeniden dene."
                : failure.Message;
            Log.Write(_paths, "güncelleme hatası: " + failure);
        }
        catch (Exception failure)
        {
            problem = "Kurulum tamamlanamadı (" + failure.Message + "). İnen kısım duruyor; yeniden dene. Ayrıntı günlükte: " + _paths.LogFile;
            Log.Write(_paths, "güncelleme hatası (beklenmeyen): " + failure);
        }
        finally
        {
            // The download state must be cleared before the RefreshAsync below, because
            // RefreshAsync returns at once while Downloading is true.
            _download.Dispose();
            _download = null;
            _shell.SetNavigationEnabled(true);
        }
        await RefreshAsync();
        // SetProblem is called after the refresh's own SetStatus on the home view.
        if (problem.Length > 0) _home?.SetProblem(problem);
    }

    /// <summary>
    /// Starts the game, logs the redacted arguments, minimizes the window and refreshes; the
    /// returned handle is disposed when this block ends.
    /// </summary>
    private async Task PlayAsync()
    {
        _home!.SetBusy("BAŞLATILIYOR…", "Oyun başlatılıyor.");
        try
        {
            using (await Task.Run(() => Core.PlayAsync(null, CancellationToken.None)))
            {
                Log.Write(_paths, "oyun başlatıldı: " + GameLauncher.Redact(Core.Game.Arguments("x", null)));
                _window.WindowState = WindowState.Minimized;
                await RefreshAsync();
            }
        }
        catch (ApiException exception)
        {
            // On failure the status is refreshed first and the problem is shown after it.
            await RefreshAsync();
            _home.SetProblem(exception.Message);
        }
        catch (Exception problem) when (problem is InvalidOperationException or Win32Exception)
        {
            await RefreshAsync();
            _home.SetProblem("Oyun başlatılamadı: " + problem.Message);
        }
    }

    /// <summary>
    /// Creates the leaderboard view once and reloads its data each time the screen is shown.
    /// </summary>
    private void ShowLeaderboard()
    {
        if (_leaderboard is null)
        {
            _leaderboard = new LeaderboardView();
            _leaderboard.RefreshRequested += async () => await LoadLeaderboardAsync();
            _leaderboard.ProfileRequested += OpenProfile;
        }
        _shell.SetSession(Core.Account.Nickname, true);
        _shell.Show(_leaderboard);
        _ = LoadLeaderboardAsync();
    }

    public LeaderboardView? LeaderboardScreen => _leaderboard;

    private async Task LoadLeaderboardAsync()
    {
        // The view is captured once, so the whole load writes to the same instance.
        var view = _leaderboard;
        if (view is null) return;
        view.SetBusy("Sıralama alınıyor…");
        try
        {
            var board = await Task.Run(() => Core.Account.GetLeaderboardAsync(CancellationToken.None));
            view.Render(board, Core.Account.Nickname);
        }
        catch (ApiException problem)
        {
            // A network error gets a fixed connection message; other API errors show the server's
            // message.
            view.SetProblem(problem.IsNetwork
                ? "Sunucuya ulaşılamıyor. IxroVia çevrimiçi oynanır: internet bağlantını denetle. Bağlantı gelince \"OYNA\" kendiliğinden açılır."
                : problem.Message);
        }
    }

    /// <summary>Başlatıcıyı yeni sürüme günceller ve yeniden başlatır; her
    /// açılışta en çok bir kez kendiliğinden denenir.</summary>
    private async Task SelfUpdateAsync()
    {
        // Does nothing when no launcher update is known or a download is running.
        var manifest = _status?.LauncherUpdate;
        if (manifest is null || Downloading) return;
        // Set before trying, so a failed update is not retried automatically by every 20-second
        // refresh.
        _selfUpdateTried = true;
        _home?.SetBusy("GÜNCELLENİYOR…", "Başlatıcı " + manifest.Version + " sürümüne güncelleniyor.");
        try
        {
            var exe = await Task.Run(() => Core.Self.ApplyAsync(manifest, null, CancellationToken.None));
            Log.Write(_paths, "başlatıcı güncellendi: " + Core.Version + " → " + manifest.Version);
            // On success, the launcher starts the updated executable and this window closes.
            Restart(exe);
        }
        catch (Exception problem) when (problem is UpdateException or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Log.Write(_paths, "başlatıcı güncellenemedi: " + problem.Message);
            // On failure, the last known status is restored on the home view before the error is
            // shown.
            if (_status is not null)
                _home?.SetStatus(_status, Core.Settings.Channel, Core.Account.SignedIn);
            _home?.SetProblem("Başlatıcı güncellenemedi: " + problem.Message);
        }
    }

    public static string ServerText(HomeStatus status) =>
        status.ServerOnline ? "Sunucu çevrimiçi" : "Sunucuya ulaşılamıyor";

    /// <summary>
    /// The settings view is created once with its handlers; each visit refreshes its state and
    /// clears the old status text.
    /// </summary>
    private void ShowSettings()
    {
        if (_settings is null)
        {
            _settings = new SettingsView();
            _settings.ChannelRequested += async channel =>
            {
                // Changing the channel saves it, refreshes so the home screen shows that channel's
                // version, and then redraws the settings.
                Core.Settings.Channel = channel;
                Core.Settings.Save(_paths.SettingsFile);
                _settings.SetStatus("Kanal: " + LauncherSettings.ChannelLabel(channel) + ". Ana ekranda o kanalın sürümü gösterilir.", StatusKind.Info, false);
                await RefreshAsync();
                UpdateSettings();
            };
            _settings.RememberRequested += remember =>
            {
                Core.Settings.Remember = remember;
                Core.Settings.Save(_paths.SettingsFile);
                _settings.SetStatus(
                    remember ? "Oturum bir sonraki girişte bu bilgisayarda saklanır." : "Bir sonraki açılışta şifreniz sorulur.",
                    StatusKind.Info,
                    false);
            };
            _settings.VerifyRequested += async () => await VerifyAsync();
            _settings.RollbackRequested += async () =>
            {
                // Rollback is not attempted while the game is running, and it reports failure when
                // there is no earlier version.
                var done = !Core.Game.IsRunning && Core.Installer.Rollback();
                _settings.SetStatus(
                    done
                        ? "Önceki sürüme dönüldü: " + Core.Installer.Current?.Version
                        : "Önceki sürüme dönülemedi (oyun açık ya da önceki sürüm yok).",
                    done ? StatusKind.Info : StatusKind.Error,
                    false);
                await RefreshAsync();
                UpdateSettings();
            };
            _settings.FolderRequested += () => OpenInShell(_paths.Root);
            _settings.LogRequested += () => OpenInShell(_paths.LogFile);
            _settings.UninstallRequested += ShowUninstall;
        }
        UpdateSettings();
        _settings.SetStatus(string.Empty, StatusKind.Error, false);
        _shell.SetSession(Core.Account.Nickname, true);
        _shell.Show(_settings);
    }

    /// <summary>
    /// Builds the game and launcher description texts and tells the view whether rollback and
    /// verify are possible.
    /// </summary>
    private void UpdateSettings()
    {
        var game = Core.Installer.Current;
        var gameText = game is not null
            ? "Kurulu sürüm " + game.Version + " (" + LauncherSettings.ChannelLabel(game.Channel) + ")  ·  disk: "
              + LauncherErrors.Size(Core.Installer.DiskUsage())
              + (game.PreviousVersion is not null ? "\nGeri dönüş için saklanan sürüm: " + game.PreviousVersion : string.Empty)
              + "\n" + _paths.GameDirectory
            : "Oyun kurulu değil.\n" + _paths.GameDirectory;
        // Shows whether a newer launcher is known from the last status and whether this copy runs
        // from the installed location or as a portable copy.
        var launcherText = "Sürüm " + Core.Version
            + (_status?.LauncherUpdate is not null ? "  ·  yeni sürüm var: " + _status.LauncherUpdate.Version : "  ·  güncel")
            + "\n"
            + (_installer.IsInstalledLocation(_exe)
                ? (_paths.IsMac ? _paths.AppBundle : _paths.LauncherDirectory)
                : "Kurulu değil (taşınabilir çalışıyor): " + Path.GetDirectoryName(_exe));
        _settings!.SetState(
            Core.Settings.Channel,
            Core.Settings.Remember,
            gameText,
            launcherText,
            game?.PreviousVersion is not null,
            game is not null);
    }

    /// <summary>Kurulu dosyaları doğrular; bozuk ya da eksik olanları aynı
    /// manifestten yeniden indirir.</summary>
    private async Task VerifyAsync()
    {
        // Verification is refused while the game runs; this early return skips the UpdateSettings
        // at the end.
        if (Core.Game.IsRunning)
        {
            _settings!.SetStatus("Oyun açıkken doğrulama yapılamaz.", StatusKind.Error, false);
            return;
        }
        _settings!.SetStatus("Dosyalar doğrulanıyor…", StatusKind.Busy, true);
        try
        {
            var broken = await Task.Run(() => Core.Installer.VerifyAsync(CancellationToken.None));
            if (broken.Count == 0)
            {
                _settings.SetStatus("Bütün dosyalar sağlam.", StatusKind.Info, false);
            }
            else
            {
                // Without a readable manifest, an UpdateException is thrown; the catch below shows
                // it as a verification error.
                var manifest = Core.Installer.CurrentManifest
                    ?? throw new UpdateException("Kurulu sürümün manifesti okunamadı; ana ekrandan yeniden kur.", null);
                _settings.SetStatus(broken.Count + " dosya bozuk ya da eksik; yeniden indiriliyor…", StatusKind.Busy, true);
                // Reinstalls from the same manifest; the resulting download count and size are
                // logged and reported.
                var result = await Task.Run(() => Core.Installer.InstallAsync(manifest, null, CancellationToken.None));
                Log.Write(_paths, "onarım: " + result.DownloadedFiles + " dosya yeniden indirildi");
                _settings.SetStatus(broken.Count + " dosya onarıldı (" + LauncherErrors.Size(result.DownloadedBytes) + " indirildi).", StatusKind.Info, false);
            }
        }
        catch (Exception problem) when (problem is UpdateException or HttpRequestException or IOException)
        {
            _settings.SetStatus("Doğrulanamadı: " + problem.Message, StatusKind.Error, false);
        }
        // Runs after both success and the caught errors, so the disk usage shown stays current.
        UpdateSettings();
    }

    /// <summary>
    /// Opens a file or folder with the system shell; a path that does not exist is silently
    /// ignored.
    /// </summary>
    private void OpenInShell(string path)
    {
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                var start = new ProcessStartInfo(path) { UseShellExecute = true };
                using (Process.Start(start)) { }
            }
        }
        catch (Win32Exception problem)
        {
            _settings?.SetStatus("Açılamadı: " + problem.Message, StatusKind.Error, false);
        }
    }

    /// <summary>
    /// Adds up the sizes of all files under the directory, returning 0 when it does not exist;
    /// files that throw IOException while being read are skipped.
    /// </summary>
    private static long DirectorySize(string directory)
    {
        if (!Directory.Exists(directory)) return 0;
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                total += new FileInfo(file).Length;
            }
            catch (IOException)
            {
            }
        }
        return total;
    }

    /// <summary>
    /// Stops social and refresh timers, cancels any running download, then disposes the core.
    /// </summary>
    public void Dispose()
    {
        StopSocial();
        _timer.Stop();
        _download?.Cancel();
        _core?.Dispose();
    }

    public SocialClient? Social => _social;

    /// <summary>Oturum açıksa arkadaş panelini bağlar ve arkadaş sunucusuna
    /// bağlantıyı başlatır.</summary>
    private void StartSocial()
    {
        if (_core is null || !Core.Account.SignedIn) return;
        if (!_socialWired)
        {
            _socialWired = true;
            _socialTimer.Tick += (_, _) => SocialTick();
            var social = _shell.Social;
            // The null-forgiving `_social!` inside these calls holds because CallSocial returns
            // before calling them when there is no client.
            social.AddRequested += nick => CallSocial(done => _social!.AddFriend(nick, done), "İstek gönderildi.");
            social.AcceptRequested += id => CallSocial(done => _social!.AcceptFriend(id, done), "Arkadaş eklendi.");
            social.DeclineRequested += id => CallSocial(done => _social!.DeclineFriend(id, done), "İstek reddedildi.");
            social.CancelRequested += id => CallSocial(done => _social!.CancelRequest(id, done), "İstek geri alındı.");
            social.RemoveRequested += id => CallSocial(done => _social!.RemoveFriend(id, done), "Arkadaşlıktan çıkarıldı.");
            social.BlockRequested += id => CallSocial(done => _social!.Block(id, done), "Engellendi.");
            social.UnblockRequested += id => CallSocial(done => _social!.Unblock(id, done), "Engel kaldırıldı.");
            // The text of the success message gives the party invite a 60-second lifetime.
            social.InviteRequested += id => CallSocial(done => _social!.PartyInvite(id, done), "Parti daveti gönderildi (60 sn geçerli).");
            social.PartyLeaveRequested += () => CallSocial(done => _social!.PartyLeave(done), "Partiden ayrıldın.");
            social.PartyKickRequested += id => CallSocial(done => _social!.PartyKick(id, done), "Partiden çıkarıldı.");
            social.PartyPromoteRequested += id => CallSocial(done => _social!.PartyPromote(id, done), "Liderlik devredildi.");
            WireChat();
        }
        // A client is created only when none exists, so returning to the home screen reuses the
        // live connection.
        if (_social is null)
        {
            _social = SocialFactory(Core);
            _social.Changed += OnSocialChanged;
            _social.Notice += OnSocialNotice;
            _social.Chat += OnChat;
            _social.Start();
            // The tick baseline is reset at start, so the first tick's delta does not include time
            // from before the connection.
            _lastSocialTick = _socialClock.Elapsed.TotalSeconds;
            _socialTimer.Start();
            Log.Write(_paths, "arkadaş sunucusuna bağlanılıyor");
        }
        _shell.ShowSocial(true);
        // Renders right away from whatever snapshot exists, instead of waiting for the first
        // Changed event.
        OnSocialChanged();
    }

    /// <summary>
    /// Stops the timer, detaches and disposes the client and drops it, so the next StartSocial
    /// builds a new one; chat memory and the panel are cleared too.
    /// </summary>
    private void StopSocial()
    {
        _socialTimer.Stop();
        if (_social is not null)
        {
            _social.Changed -= OnSocialChanged;
            _social.Notice -= OnSocialNotice;
            _social.Chat -= OnChat;
            _social.Dispose();
            _social = null;
        }
        ResetChat();
        _shell.ShowSocial(false);
        _shell.Social.Render(null);
        _shell.Social.SetMessage(string.Empty);
    }

    /// <summary>Sosyal bağlantıyı pompalar ve uyarıların sayacını geçen süre
    /// kadar ilerletir.</summary>
    public void SocialTick()
    {
        // The delta is clamped at zero; with the 100 ms timer it is about 0.1 s per tick, and the
        // toasts' countdowns advance by that amount.
        var now = _socialClock.Elapsed.TotalSeconds;
        var delta = Math.Max(0, now - _lastSocialTick);
        _lastSocialTick = now;
        _social?.Pump();
        _shell.Toasts.Tick(delta);
    }

    /// <summary>Sosyal işlemi çağırır; sonucu (başarı metni ya da hata)
    /// panelde gösterir.</summary>
    private void CallSocial(Action<Action<SocialReply>> call, string success)
    {
        if (_social is null) return;
        _shell.Social.SetMessage(string.Empty);
        call(reply => _shell.Social.SetMessage(reply.Ok ? success : reply.Message, !reply.Ok));
    }

    /// <summary>
    /// Runs on every change to the social snapshot and brings the panel, rank, chat, party badge
    /// and toasts into line with it.
    /// </summary>
    private void OnSocialChanged()
    {
        var snapshot = _social?.Snapshot;
        _shell.Social.Render(snapshot, _social?.Online == true);
        _home?.SetRank(snapshot?.Rank, snapshot?.Rank2v2);

        // Sohbetin kendi konuşması yeniden çizilir: otur/kalk ve yasak süresi
        // buradan gelir, getir yanıtlarıyla aynı tazelik.
        RenderChat();
        // An open DM conversation is marked read whenever the snapshot changes, for example when
        // it reports unread messages from that friend.
        if (ChatTarget.Length > 0 && ChatTarget != "party") MarkRead(ChatTarget);
        // When the party is gone, its history and unread badge are cleared so that a new party
        // starts empty.
        if (snapshot?.Party is null && _partyChat.Count > 0)
        {
            _partyChat.Clear();
            _partyUnread = 0;
            _shell.Social.SetPartyUnread(0);
        }

        // Çözülen ilişkinin mesaj/davet/istek uyarısı kalmasın.
        foreach (var key in _shell.Toasts.Keys)
            if (key.StartsWith("mesaj-", StringComparison.Ordinal)
                && (snapshot is null || snapshot.Friends.All(friend => "mesaj-" + friend.Id != key)))
                _shell.Toasts.Dismiss(key);
        // Invite and request toasts are dismissed once their invite id or request id is no longer
        // in the snapshot.
        foreach (var key in _shell.Toasts.Keys)
        {
            if (key.StartsWith("davet-", StringComparison.Ordinal)
                && (snapshot is null || snapshot.Invites.All(invite => "davet-" + invite.InviteId != key)))
            {
                _shell.Toasts.Dismiss(key);
            }
            else if (key.StartsWith("istek-", StringComparison.Ordinal)
                     && (snapshot is null || snapshot.Incoming.All(
                         request => "istek-" + request.Id != key)))
            {
                _shell.Toasts.Dismiss(key);
            }
        }
        // Lider lobi açmış ama üyeye henüz katılmamışsa uyarı kalır; bizzat
        // açtıysak ya da lideriz uyarı anlamsız.
        if (snapshot?.Party?.Lobby is null || snapshot.IsLeader)
            _shell.Toasts.Dismiss(LobbyToast);
    }

    /// <summary>
    /// Turns server notices into toasts keyed by kind and id, which OnSocialChanged later uses to
    /// dismiss them; notice kinds not listed here are ignored.
    /// </summary>
    private void OnSocialNotice(SocialNotice notice)
    {
        switch (notice.Kind)
        {
            case SocialNoticeKind.FriendRequest:
                _shell.Toasts.Show(new Toast
                {
                    Key = "istek-" + notice.Person.Id,
                    Title = "Arkadaşlık isteği",
                    Text = notice.Text,
                    Seconds = 15,
                    PrimaryLabel = "Kabul et",
                    Primary = () => CallSocial(done => _social!.AcceptFriend(notice.Person.Id, done), "Arkadaş eklendi."),
                    SecondaryLabel = "Reddet",
                    Secondary = () => CallSocial(done => _social!.DeclineFriend(notice.Person.Id, done), "İstek reddedildi."),
                });
                break;
            case SocialNoticeKind.FriendAccepted:
                _shell.Toasts.Show(new Toast { Key = "kabul-" + notice.Person.Id, Title = "Yeni arkadaş", Text = notice.Text, Seconds = 6 });
                break;
            // The invite toast's lifetime follows the time left on the invite, at least 1 second:
            // an ExpiresIn of 0 still shows for 1 second.
            case SocialNoticeKind.PartyInvite when notice.Invite is { } invite:
                _shell.Toasts.Show(new Toast
                {
                    Key = "davet-" + invite.InviteId,
                    Title = "Parti daveti",
                    Text = notice.Text,
                    // Uyarı, davetin kalan süresi kadar durur.
                    Seconds = Math.Max(1, invite.ExpiresIn),
                    Countdown = true,
                    PrimaryLabel = "Katıl",
                    Primary = () => CallSocial(done => _social!.PartyAccept(invite.InviteId, done), "Partiye katıldın."),
                    SecondaryLabel = "Reddet",
                    Secondary = () => CallSocial(done => _social!.PartyDecline(invite.InviteId, done), "Davet reddedildi."),
                });
                break;
            case SocialNoticeKind.PartyLobby when notice.Lobby is not null:
                ShowLobbyToast(notice);
                break;
            case SocialNoticeKind.PartyChanged:
                _shell.Toasts.Show(new Toast { Key = "parti", Title = "Parti", Text = notice.Text, Seconds = 6 });
                break;
            case SocialNoticeKind.RankChanged:
                _shell.Toasts.Show(new Toast { Key = "derece", Title = "Kurultay sonucu", Text = notice.Text, Seconds = 12 });
                break;
        }
    }

    /// <summary>Partinin lobisi hazır. Oyun bağlıysa ya da açıksa lobi kendiliğinden
    /// açılır; uyarı yalnızca haber verir. Değilse oyunu açıp katılmak tek tuşta
    /// olmalı, mesajı okuyup elle yazdırmayarak.</summary>
    private void ShowLobbyToast(SocialNotice notice)
    {
        // PartyLobby notices reach this method only with a non-null Lobby, which the case guard in
        // OnSocialNotice ensures.
        var lobby = notice.Lobby!;
        // The format label repeats the team size, so a TeamSize of 2 gives "2v2".
        var format = lobby.TeamSize + "v" + lobby.TeamSize;
        var host = notice.Person.Nickname.Length > 0 ? notice.Person.Nickname : "Parti lideri";

        // Oyun bağlıysa ya da açıksa lobi kendiliğinden bize akacak; katılmaya
        // çalışmak gereksiz.
        if ((_social?.Snapshot?.GameConnected == true) || Core.Game.IsRunning)
        {
            _shell.Toasts.Show(new Toast
            {
                Key = LobbyToast,
                Title = "Partin Kurultay'a girdi",
                Text = host + " " + format + " Kurultay lobisi kurdu. Oyunun lobiye katılıyor.",
                Seconds = 8,
            });
            return;
        }
        _shell.Toasts.Show(new Toast
        {
            Key = LobbyToast,
            Title = "Partin Kurultay'a girdi",
            Text = host + " " + format + " Kurultay lobisi kurdu. Oyunu açıp lobiye katılabilirsin.",
            // Oyun açılması dakika sürüyor; kaçan uyarı kaçan lobi demek.
            Seconds = 120,
            PrimaryLabel = "KATIL",
            Primary = () => _ = JoinPartyLobbyAsync(lobby.Code),
            SecondaryLabel = "Sonra",
        });
    }

    /// <summary>
    /// Starts the game with the lobby-join switch and the lobby code; the game is checked again on
    /// click, since it may have started while the toast was up.
    /// </summary>
    private async Task JoinPartyLobbyAsync(string code)
    {
        // Oyun koşuyorsa yeni bir süreç açmak ikinci pencere demek; lobiye katılmak için
        // oyunu ikinci kez açmak değil, asıl oyunun kendi içinden girmek gerekir.
        if (Core.Game.IsRunning)
        {
            _shell.Toasts.Show(new Toast
            {
                Title = "Oyun açık",
                Text = "Oyun zaten açık. Pencereye geçtiğinde lobi kendiliğinden açılır.",
                Seconds = 8,
            });
            return;
        }
        try
        {
            // The handle from PlayAsync is disposed once the launch is logged; API errors appear
            // as a toast rather than on the home view.
            using var _ = await Task.Run(() => Core.PlayAsync(new[] { GameLauncher.JoinLobbySwitch, code }, CancellationToken.None));
            Log.Write(_paths, "oyun partiye katılmak için açıldı");
        }
        catch (ApiException problem)
        {
            _shell.Toasts.Show(new Toast
            {
                Title = "Lobiye katılınamadı",
                Text = problem.Message,
                Seconds = 10,
            });
        }
    }
}

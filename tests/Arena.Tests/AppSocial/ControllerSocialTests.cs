/*
 * Drives two headless launcher windows against an in-process stub host to check the social
 * features end to end, as a player uses them. StubServer starts the host once for the whole test
 * class on a free loopback port. Each test then signs in fresh accounts through SignIn, which
 * registers over HTTP and then submits the window's login screen. Until is the only way the tests
 * wait: it pumps the UI dispatcher and every open controller's SocialTick until a condition holds,
 * so hub traffic reaches both windows. Dispose closes each window and deletes the temporary folder
 * it used.
 */
using System.Diagnostics;
using Arena.Launcher;
using Arena.Launcher.App;
using Arena.Launcher.App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
using static Arena.Tests.AppSocial.SocialViewTests;

namespace Arena.Tests.AppSocial;

/// <summary>The stand-in servers (accounts, updates, social hub) in this process, for the whole class.</summary>
public sealed class StubServer : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync runs, which is why DisposeAsync checks it before disposing.
    /// </summary>
    private Microsoft.AspNetCore.Builder.WebApplication? _app;
    /// <summary>
    /// The first address the host bound, read after start; empty before InitializeAsync.
    /// </summary>
    public string Url { get; private set; } = string.Empty;

    /// <summary>
    /// Walks from the test binary's directory up through each parent to the filesystem root and
    /// returns the first stubs/releases folder found. It throws DirectoryNotFoundException when no
    /// ancestor has one.
    /// </summary>
    public static string Releases
    {
        get
        {
            for (var dir = AppContext.BaseDirectory; dir is not null; dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "stubs", "releases")))
                    return Path.Combine(dir, "stubs", "releases");
            throw new DirectoryNotFoundException("stubs/releases");
        }
    }

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address is only known
        // from Urls afterwards.
        _app = await ArenaStub.StubHost.StartAsync("http://127.0.0.1:0", Releases);
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}

/// <summary>
/// Two launchers signed in as two accounts on the stand-in hub, driven through their windows:
/// the friends panel, the toasts and the chat pane as a player uses them.
/// </summary>
public sealed class ControllerSocialTests(StubServer stub) : IClassFixture<StubServer>, IDisposable
{
    /// <summary>
    /// Every launcher signed in by SignIn goes here, so Until pumps all of them and Dispose cleans
    /// up all of them.
    /// </summary>
    private readonly List<Launcher> _open = [];

    /// <summary>
    /// Bundles one signed-in window with its nickname, its temporary root and the core that the
    /// window's factory creates.
    /// </summary>
    private sealed class Launcher
    {
        public required MainWindow Window;
        public required string Nickname, Root;
        /// <summary>
        /// Stays null until the window calls the factory passed at construction.
        /// </summary>
        public LauncherCore Core = null!;
        public Shell Shell => Window.Shell;
        public Controller Controller => Window.Controller;
        /// <summary>
        /// Empty until the first social snapshot names the signed-in account.
        /// </summary>
        public string Id => Controller.Social?.Snapshot?.Self.Id ?? string.Empty;
        /// <summary>
        /// Turns a nickname into the suffix the panel uses in control names, for example
        /// "Bilge_Kağan" stays as it is.
        /// </summary>
        public string Key(string nick) => SocialView.Identifier(nick);
    }

    public void Dispose()
    {
        foreach (var launcher in _open)
        {
            launcher.Window.Close();
            // IO and access errors while deleting are ignored, so teardown never fails a test; the
            // folder then stays behind in the temp directory.
            try { Directory.Delete(launcher.Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Runs the UI's queued work and both social pumps until the condition holds.</summary>
    private void Until(Func<bool> done, string what)
    {
        // The 20-second budget is measured afresh on each call, not across a whole test.
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException(what);
            // Queued UI work runs only when pumped here, so posted updates are in place before the
            // condition is checked again.
            Dispatcher.UIThread.RunJobs();
            // Each launcher is ticked, not only the one being waited on, because an action in one
            // window reaches the other only through the hub.
            foreach (var launcher in _open) launcher.Controller.SocialTick();
            Thread.Sleep(5);
        }
    }

    /// <summary>Registers an account on the stand-in and signs in to it through a new window's login screen.</summary>
    private Launcher SignIn(string prefix)
    {
        // A prefix plus six hex characters, for example "Alp_3f9a1c", keeps accounts distinct on
        // the host shared by every test in the class.
        var nickname = prefix + "_" + Guid.NewGuid().ToString("N")[..6];
        var root = Path.Combine(Path.GetTempPath(), "arena-app-social-" + Guid.NewGuid().ToString("N"));
        var paths = new LauncherPaths(root);
        Directory.CreateDirectory(root);
        // The registration runs on the thread pool while this thread blocks on it, so its
        // continuations never need the UI dispatcher that is waiting here.
        Task.Run(async () =>
        {
            using var http = new HttpClient();
            var account = new AccountClient(http, stub.Url);
            var kvkk = await account.GetKvkkAsync();
            // The password "parola-" plus the nickname is the one the login screen is filled with
            // below.
            await account.RegisterAsync(nickname, nickname, "parola-" + nickname, kvkk.Version, false);
        }).GetAwaiter().GetResult();
        // The factory lambda captures the variable, so when the window calls it, it sees the
        // Launcher assigned just below and stores the new core there.
        Launcher? launcher = null;
        var window = new MainWindow(paths, Path.Combine(root, "indirilen", "baslatici"), StartMode.Normal, 
            () => launcher!.Core = new LauncherCore(paths, new LauncherSettings { BackendUrl = stub.Url, UpdatesUrl = stub.Url, SiteUrl = stub.Url }, null, null, null, null, null));
        launcher = new Launcher { Window = window, Nickname = nickname, Root = root };
        _open.Add(launcher);
        window.Show();
        // The login screen only appears after queued UI work has run, hence the wait instead of a
        // direct read.
        Until(() => window.Controller.LoginScreen is not null, "giriş ekranı");
        var login = window.Controller.LoginScreen!;
        login.Fill(nickname, "parola-" + nickname, rememberChecked: false);
        Click(login, "SubmitButton");
        // Signing in is done once the controller's social link reports Online.
        Until(() => window.Controller.Social?.Online == true, "arkadaş sunucusu");
        return launcher;
    }

    private static SocialView Panel(Launcher launcher) => launcher.Shell.Social;
    private static bool Toast(Launcher launcher, string key) => launcher.Shell.Toasts.Keys.Contains(key);

    /// <summary>
    /// a sends the request, b's panel shows an Accept button named after a's nickname, b accepts,
    /// and both sides must list the other as a friend.
    /// </summary>
    private void Befriend(Launcher a, Launcher b)
    {
        Panel(a).FillNickname(b.Nickname);
        Click(Panel(a), "SocialAdd");
        Until(() => Has(Panel(b), "Accept_" + b.Key(a.Nickname)), "gelen istek");
        Click(Panel(b), "Accept_" + b.Key(a.Nickname));
        Until(() => Has(Panel(a), "Friend_" + a.Key(b.Nickname)) && Has(Panel(b), "Friend_" + b.Key(a.Nickname)), "arkadaşlık");
    }

    /// <summary>
    /// The invite toast's key is not known beforehand, so it is found by its "davet-" prefix and
    /// its button name is built from Identifier of that key.
    /// </summary>
    private void Party(Launcher leader, Launcher member)
    {
        Click(Panel(leader), "Invite_" + leader.Key(member.Nickname));
        var invite = "";
        // The assignment inside the lambda keeps the key that matched for the click after the
        // wait.
        Until(() => (invite = member.Shell.Toasts.Keys.FirstOrDefault(key => key.StartsWith("davet-", StringComparison.Ordinal)) ?? "").Length > 0, "davet uyarısı");
        Click(member.Shell.Toasts, "ToastPrimary_" + SocialView.Identifier(invite));
        Until(() => Has(Panel(leader), "Member_" + leader.Key(member.Nickname)) && Has(Panel(member), "Member_" + member.Key(leader.Nickname)), "parti");
    }

    [AvaloniaFact]
    public void Adding_a_friend_sends_a_request_the_other_accepts_from_its_toast()
    {
        var a = SignIn("Alp");
        var b = SignIn("Bay");
        Panel(a).FillNickname(b.Nickname);
        Click(Panel(a), "SocialAdd");
        Until(() => Has(Panel(a), "Outgoing_" + a.Key(b.Nickname)), "giden istek");
        Assert.Equal("İstek gönderildi.", Panel(a).MessageText);

        // The toast key carries a's account id, so a.Id must already come from a snapshot.
        Until(() => Toast(b, "istek-" + a.Id), "istek uyarısı");
        Assert.True(Has(Panel(b), "Incoming_" + b.Key(a.Nickname)));
        // Accepting from b's toast has the same effect as the panel's Accept button.
        Click(b.Shell.Toasts, "ToastPrimary_" + SocialView.Identifier("istek-" + a.Id));
        Until(() => Has(Panel(a), "Friend_" + a.Key(b.Nickname)) && Has(Panel(b), "Friend_" + b.Key(a.Nickname)), "arkadaşlık");
        Assert.False(Has(Panel(a), "Outgoing_" + a.Key(b.Nickname)));
        // The sender gets its own toast, keyed by the accepter's id, once the friendship is made.
        Until(() => Toast(a, "kabul-" + b.Id), "kabul uyarısı");

        // The hub refuses a request to a nickname nobody holds; the panel says why.
        Panel(a).FillNickname("Yok_" + Guid.NewGuid().ToString("N")[..8]);
        Click(Panel(a), "SocialAdd");
        Until(() => Panel(a).MessageText.Length > 0, "ret");
        Assert.NotEqual("İstek gönderildi.", Panel(a).MessageText);
    }

    [AvaloniaFact]
    public void A_direct_message_counts_as_unread_until_its_toast_opens_the_conversation()
    {
        var a = SignIn("Alp");
        var b = SignIn("Bay");
        Befriend(a, b);

        // The Message button opens the chat pane aimed at the friend's account id rather than the
        // nickname.
        Click(Panel(a), "Message_" + a.Key(b.Nickname));
        Assert.True(a.Shell.ChatVisible);
        Assert.Equal(b.Id, a.Shell.Chat.Target);
        a.Shell.Chat.Type("Akşam dereceli var mı?");
        Click(a.Shell.Chat, "ChatSend");
        // One line means the sent message is shown in the sender's own pane.
        Until(() => a.Shell.Chat.LineCount == 1, "gönderilen satır");

        // The receiver has no open conversation, so it gets both a badge beside the sender and a
        // toast keyed by the sender's id.
        Until(() => Has(Panel(b), "Unread_" + b.Key(a.Nickname)) && Toast(b, "mesaj-" + a.Id), "okunmamış");
        // The badge is a Border whose TextBlock child shows the count, here 1 for one line.
        Assert.Equal("1", ((TextBlock)Find<Border>(Panel(b), "Unread_" + b.Key(a.Nickname)).Child!).Text);
        Click(b.Shell.Toasts, "ToastPrimary_" + SocialView.Identifier("mesaj-" + a.Id));
        // The history comes from the hub; reading it clears the count on the next snapshot.
        Until(() => b.Shell.Chat.LineCount == 1 && !Has(Panel(b), "Unread_" + b.Key(a.Nickname)), "okundu");
        Assert.Equal("Akşam dereceli var mı?", b.Shell.Chat.LineText(0));

        b.Shell.Chat.Type("Var, 21:00 gibi.");
        Click(b.Shell.Chat, "ChatSend");
        // The reply arrives as the second line, index 1, of a's still open conversation.
        Until(() => a.Shell.Chat.LineCount == 2, "yanıt");
        Assert.Equal("Var, 21:00 gibi.", a.Shell.Chat.LineText(1));
        // The conversation was open on screen: no toast, and the hub's count for it is read at once.
        Assert.False(Toast(a, "mesaj-" + b.Id));
        Until(() => !Has(Panel(a), "Unread_" + a.Key(b.Nickname)), "açık konuşma okundu");
    }

    [AvaloniaFact]
    public void An_invite_accepted_from_the_toast_makes_a_party_whose_chat_counts_unread_lines()
    {
        var a = SignIn("Alp");
        var b = SignIn("Bay");
        Befriend(a, b);
        Party(a, b);
        // The PartyLeader marker sits inside the leader's member row on the member's side.
        Assert.True(Has(Find<Border>(Panel(b), "Member_" + b.Key(a.Nickname)), "PartyLeader"));
        // A party member is no longer offered an invite.
        Assert.False(Has(Panel(a), "Invite_" + a.Key(b.Nickname)));

        Click(Panel(b), "PartyChat");
        // Party chat uses the fixed target "party" instead of an account id.
        Assert.Equal("party", b.Shell.Chat.Target);
        b.Shell.Chat.Type("Hazırım. Kim lider?");
        Click(b.Shell.Chat, "ChatSend");
        Until(() => Has(Panel(a), "PartyUnread"), "parti okunmamış");
        Assert.Equal("1", ((TextBlock)Find<Border>(Panel(a), "PartyUnread").Child!).Text);

        Click(Panel(a), "PartyChat");
        // Opening the party chat clears the badge at once, without waiting for the hub.
        Assert.False(Has(Panel(a), "PartyUnread"));
        // Party lines are shown as the sender's nickname, a colon and the text, so the line is
        // searched among all lines.
        Assert.Contains(Enumerable.Range(0, a.Shell.Chat.LineCount), i => a.Shell.Chat.LineText(i) == b.Nickname + ": Hazırım. Kim lider?");
    }

    [AvaloniaFact]
    public void The_leader_promotes_and_kicks_and_a_member_leaves()
    {
        var a = SignIn("Alp");
        var b = SignIn("Bay");
        Befriend(a, b);
        Party(a, b);

        // After promotion b holds the Kick buttons and a loses them.
        Click(Panel(a), "Promote_" + a.Key(b.Nickname));
        Until(() => Has(Panel(b), "Kick_" + b.Key(a.Nickname)), "yeni lider");
        Assert.False(Has(Panel(a), "Kick_" + a.Key(b.Nickname)));
        Assert.Equal("Liderlik devredildi.", Panel(a).MessageText);

        Click(Panel(b), "Kick_" + b.Key(a.Nickname));
        // a's panel losing its PartyLeave button shows a is no longer in a party.
        Until(() => !Has(Panel(a), "PartyLeave"), "çıkarıldı");

        // The party is formed again with b as leader so that a can leave by itself.
        Party(b, a);
        Click(Panel(a), "PartyLeave");
        Until(() => !Has(Panel(b), "Member_" + b.Key(a.Nickname)) && !Has(Panel(a), "PartyLeave"), "ayrıldı");
        Assert.Equal("Partiden ayrıldın.", Panel(a).MessageText);
    }

    [AvaloniaFact]
    public void Blocking_ends_the_friendship_both_ways_until_unblocked()
    {
        var a = SignIn("Alp");
        var b = SignIn("Bay");
        Befriend(a, b);

        // Blocking is reached only through the friend's menu, not a row button.
        Menu(Panel(a), b.Nickname, "Block");
        Until(() => !Has(Panel(a), "Friend_" + a.Key(b.Nickname)) && !Has(Panel(b), "Friend_" + b.Key(a.Nickname)), "engel");
        // The blocked list is folded, so its toggle must be opened before the Unblock button can
        // be clicked.
        Click(Panel(a), "BlockedToggle");
        Click(Panel(a), "Unblock_" + a.Key(b.Nickname));
        // The toggle disappears once the blocked list is empty.
        Until(() => !Has(Panel(a), "BlockedToggle"), "engel kalktı");
        Assert.Equal("Engel kaldırıldı.", Panel(a).MessageText);
    }

    [AvaloniaFact]
    public void The_lobby_toast_starts_the_game_with_the_lobby_switch()
    {
        var a = SignIn("Alp");
        var b = SignIn("Bay");
        Befriend(a, b);
        Party(a, b);
        // The game is installed on a worker thread while Until keeps pumping the UI; GetResult
        // rethrows any installation failure.
        var installed = Task.Run(() => b.Core.UpdateGameAsync(null, CancellationToken.None));
        Until(() => installed.IsCompleted, "oyun kurulumu");
        installed.GetAwaiter().GetResult();

        // The leader's game opens a lobby; the member's launcher offers to join it.
        a.Controller.Social!.PartyLobby("KRLT42", 2);
        Until(() => Toast(b, "parti-lobisi"), "lobi uyarısı");
        Assert.Equal(a.Nickname + " 2v2 Kurultay lobisi kurdu. Oyunu açıp lobiye katılabilirsin.",
            Find<TextBlock>(b.Shell.Toasts, "ToastText_parti_lobisi").Text);
        Assert.False(Toast(a, "parti-lobisi"));

        // The window is closed only after the game's exit has reached it.
        var exited = false;
        // The handler is added before the click so a quick exit is not missed, and it posts the
        // flag so it is set while Until pumps the dispatcher.
        b.Core.Game.Exited += _ => Dispatcher.UIThread.Post(() => exited = true);
        Click(b.Shell.Toasts, "ToastPrimary_parti_lobisi");
        string[] started = [];
        // The installed client writes arguments.log somewhere under the game directory, so the
        // search covers all subfolders.
        Until(() => (started = Directory.GetFiles(b.Core.Paths.GameDirectory, "arguments.log", SearchOption.AllDirectories)).Length > 0, "oyun açıldı");
        // A newline means the arguments line has been fully written before its contents are
        // checked.
        Until(() => File.ReadAllText(started[0]).Contains('\n'), "oyunun satırı");
        Assert.Contains("-arenaJoinLobby KRLT42", File.ReadAllText(started[0]));
        Until(() => exited, "oyun kapandı");
    }
}

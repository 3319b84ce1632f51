using System.Diagnostics;
using System.Text.Json;
using Arena.Launcher;
using Arena.Launcher.App;
using Arena.Launcher.App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Arena.Tests.App;

/// <summary>
/// One launcher window against the stand-in servers started in this process, with its own root and
/// its own copy of stubs/releases; the test clicks what a player clicks.
/// </summary>
public sealed class TestLauncher : IDisposable
{
    public const string Password = "parola-12345";
    private readonly WebApplication _stub;

    public TestLauncher(StartMode mode = StartMode.Normal, string? exe = null)
    {
        Directory = Path.Combine(Path.GetTempPath(), "arena-app-" + Guid.NewGuid().ToString("N"));
        Copy(AppSocial.StubServer.Releases, Releases);
        _stub = Task.Run(() => ArenaStub.StubHost.StartAsync("http://127.0.0.1:0", Releases)).GetAwaiter().GetResult();
        Url = _stub.Urls.First().TrimEnd('/');
        Paths = new LauncherPaths(Path.Combine(Directory, "kok"));
        new LauncherSettings { BackendUrl = Url, UpdatesUrl = Url, SiteUrl = Url, Remember = false }.Save(Paths.SettingsFile);
        Window = new MainWindow(Paths, exe ?? Path.Combine(Directory, "indirilen"), mode, () => Core = new LauncherCore(Paths));
        Window.Controller.UrlOpener = Opened.Add;
        Window.Show();
    }

    public string Directory { get; }
    public string Releases => Path.Combine(Directory, "releases");
    public string Url { get; }
    public LauncherPaths Paths { get; }
    public MainWindow Window { get; }
    public LauncherCore Core { get; private set; } = null!;
    public Shell Shell => Window.Shell;
    public Controller Controller => Window.Controller;
    public List<string> Opened { get; } = [];
    public HomeView Home => Assert.IsType<HomeView>(Shell.Current);

    /// <summary>Registers an account on the stand-in (the site's job) and returns its user name.</summary>
    public string Register()
    {
        var user = "kurt" + Guid.NewGuid().ToString("N")[..8];
        Task.Run(async () =>
        {
            using var http = new HttpClient();
            var account = new AccountClient(http, Url);
            var kvkk = await account.GetKvkkAsync();
            await account.RegisterAsync(user, "Kurt_" + user[4..], Password, kvkk.Version, false);
        }).GetAwaiter().GetResult();
        return user;
    }

    public void SignIn(string user, string password)
    {
        Until(() => Controller.LoginScreen is not null && Shell.Current == Controller.LoginScreen, "giriş ekranı");
        Controller.LoginScreen!.Fill(user, password, rememberChecked: false);
        Click(Controller.LoginScreen, "SubmitButton");
    }

    /// <summary>Signs a new account in and waits for the home screen's first verdict.</summary>
    public void SignedInHome()
    {
        SignIn(Register(), Password);
        Until(() => Shell.Current is HomeView && Controller.Status is not null && !Controller.Busy, "ana ekran");
    }

    /// <summary>KUR / GÜNCELLE on the home screen, then waits until the game is installed and playable.</summary>
    public void Install()
    {
        Click(Home, "PlayButton");
        Until(() => !Controller.Busy && Controller.Status?.Action == PlayAction.Play, "kurulum");
    }

    /// <summary>Publishes another game version: a copy of the stand-in's 1.0.0 with one file changed.</summary>
    public void Publish(string version)
    {
        var platform = LauncherPlatform.CurrentGame;
        var folder = Path.Combine(Releases, "game", "stable", platform, version);
        Copy(Path.Combine(Releases, "game", "stable", platform, "1.0.0"), folder);
        File.WriteAllText(Path.Combine(folder, "Data", "arena.txt"), "sürüm " + version);
        File.WriteAllText(Path.Combine(folder, "release.json"), JsonSerializer.Serialize(new { executable = "ArenaClient", gameVersion = "1.0.0" }));
    }

    public static T Find<T>(Control root, string name) where T : Control =>
        root.FindControl<T>(name) ?? throw new InvalidOperationException(name + " yok");

    public static string Text(Control root, string name) => Find<TextBlock>(root, name).Text ?? string.Empty;

    public static void Click(Control root, string name)
    {
        var button = Find<Button>(root, name);
        Assert.True(button.IsEffectivelyEnabled, name + " kapalı");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the UI's queued work until the condition holds.</summary>
    public static void Until(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException(what);
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
    }

    public void Dispose()
    {
        Window.Close();
        Task.Run(async () => await _stub.DisposeAsync()).GetAwaiter().GetResult();
        try { System.IO.Directory.Delete(Directory, true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static void Copy(string source, string target)
    {
        System.IO.Directory.CreateDirectory(target);
        foreach (var entry in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            var destination = Path.Combine(target, entry.Name);
            if (entry is DirectoryInfo) Copy(entry.FullName, destination);
            else File.Copy(entry.FullName, destination, overwrite: true);
        }
    }
}

public sealed class WindowTests
{
    private sealed class Inline(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }

    [AvaloniaFact]
    public void Sign_in_refuses_empty_fields_shows_a_wrong_password_and_opens_the_site_links()
    {
        using var launcher = new TestLauncher();
        var user = launcher.Register();
        launcher.SignIn("", "");
        var login = launcher.Controller.LoginScreen!;
        Assert.Equal("Kullanıcı adını ve şifreni yaz.", TestLauncher.Text(login, "Status"));

        launcher.SignIn(user, "yanlis-parola");
        TestLauncher.Until(() => TestLauncher.Find<Button>(login, "SubmitButton").IsEnabled && TestLauncher.Text(login, "Status") != "Oturum açılıyor…", "ret");
        Assert.NotEmpty(TestLauncher.Text(login, "Status"));
        Assert.Same(login, launcher.Shell.Current);

        TestLauncher.Click(login, "CreateAccountButton");
        TestLauncher.Click(login, "ForgotButton");
        Assert.Equal([launcher.Url + "/kayit/", launcher.Url + "/sifremi-unuttum/"], launcher.Opened);
    }

    [AvaloniaFact]
    public void Sign_in_opens_home_with_the_versions_and_the_install_button()
    {
        using var launcher = new TestLauncher();
        launcher.SignedInHome();
        var home = launcher.Home;
        Assert.Equal(PlayAction.Install, launcher.Controller.Status!.Action);
        Assert.Equal("KUR", TestLauncher.Find<Button>(home, "PlayButton").Content);
        Assert.Equal("kurulu değil", TestLauncher.Text(home, "Installed"));
        Assert.StartsWith("1.0.0", TestLauncher.Text(home, "Available"));
        Assert.Equal("çevrimiçi", TestLauncher.Text(home, "Server"));
        Assert.True(launcher.Shell.FindControl<Control>("Nav")!.IsVisible);
    }

    [AvaloniaFact]
    public void A_download_shows_live_progress_can_be_stopped_and_resumes()
    {
        using var launcher = new TestLauncher();
        launcher.SignedInHome();
        var controller = launcher.Controller;
        var real = controller.GameUpdater;
        // The real download, held where its downloading starts until the player presses stop.
        controller.GameUpdater = (core, progress, cancel) => real(core, new Inline(report =>
        {
            progress.Report(report);
            if (report.Phase == "İndiriliyor") cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(20));
        }), cancel);

        TestLauncher.Click(launcher.Home, "PlayButton");
        var home = launcher.Home;
        TestLauncher.Until(() => TestLauncher.Text(home, "Phase") == "İndiriliyor", "ilerleme");
        Assert.True(TestLauncher.Find<Border>(home, "ProgressPanel").IsVisible);
        Assert.StartsWith("%", TestLauncher.Text(home, "Percent"));
        Assert.False(launcher.Shell.FindControl<Button>("SettingsButton")!.IsEnabled);

        TestLauncher.Click(home, "CancelButton");
        TestLauncher.Until(() => !controller.Busy && TestLauncher.Text(home, "Detail").StartsWith("İndirme durduruldu", StringComparison.Ordinal), "durdurma");
        Assert.Null(launcher.Core.Installer.Current);

        controller.GameUpdater = real;
        launcher.Install();
        Assert.Equal("1.0.0", launcher.Core.Installer.Current!.Version);
        Assert.Equal("OYNA", TestLauncher.Find<Button>(home, "PlayButton").Content);
    }

    [AvaloniaFact]
    public void The_download_bar_fills_as_far_as_the_percent_reads()
    {
        var home = new HomeView();
        home.SetProgress(new UpdateProgress { Phase = "İndiriliyor", BytesTotal = 100, BytesDone = 86 });
        var bar = TestLauncher.Find<ProgressBar>(home, "Bar");
        Assert.Equal("%86", TestLauncher.Text(home, "Percent"));
        Assert.Equal(0.86, bar.Value / bar.Maximum, 3);
    }

    [AvaloniaFact]
    public void Play_starts_the_game_and_the_window_comes_back_when_it_exits()
    {
        using var launcher = new TestLauncher();
        launcher.SignedInHome();
        launcher.Install();
        TestLauncher.Click(launcher.Home, "PlayButton");
        var log = Path.Combine(launcher.Core.Installer.Current!.Directory, "arguments.log");
        TestLauncher.Until(() => File.Exists(log) && launcher.Window.WindowState == WindowState.Minimized, "oyun");
        Assert.Contains(launcher.Core.Account.Nickname, File.ReadAllText(log));
        TestLauncher.Until(() => launcher.Window.WindowState == WindowState.Normal && launcher.Controller.Status?.Action == PlayAction.Play, "oyun kapandı");
    }

    [AvaloniaFact]
    public void Settings_repair_a_damaged_file_and_roll_back_to_the_previous_version()
    {
        using var launcher = new TestLauncher();
        launcher.SignedInHome();
        launcher.Install();
        launcher.Publish("1.0.1");
        TestLauncher.Click(launcher.Shell, "HomeButton");
        TestLauncher.Until(() => launcher.Controller.Status?.Action == PlayAction.Update && !launcher.Controller.Busy, "güncelleme");
        launcher.Install();
        var data = Path.Combine(launcher.Core.Installer.Current!.Directory, "Data", "arena.txt");
        File.WriteAllText(data, "bozuk");

        TestLauncher.Click(launcher.Shell, "SettingsButton");
        var settings = Assert.IsType<SettingsView>(launcher.Shell.Current);
        TestLauncher.Click(settings, "VerifyButton");
        TestLauncher.Until(() => TestLauncher.Text(settings, "Status").Contains("onarıldı", StringComparison.Ordinal), "onarım");
        Assert.StartsWith("1 dosya onarıldı", TestLauncher.Text(settings, "Status"));
        Assert.Equal("sürüm 1.0.1", File.ReadAllText(data));

        TestLauncher.Click(settings, "RollbackButton");
        TestLauncher.Until(() => TestLauncher.Text(settings, "Status").StartsWith("Önceki sürüme dönüldü", StringComparison.Ordinal) && !launcher.Controller.Busy, "geri dönüş");
        Assert.Equal("1.0.0", launcher.Core.Installer.Current!.Version);
        Assert.False(TestLauncher.Find<Button>(settings, "RollbackButton").IsEnabled);

        TestLauncher.Find<RadioButton>(settings, "TestChannel").IsChecked = true;
        TestLauncher.Until(() => !launcher.Controller.Busy, "kanal");
        Assert.Equal("test", LauncherSettings.Load(launcher.Paths.SettingsFile).Channel);
        TestLauncher.Find<RadioButton>(settings, "StableChannel").IsChecked = true;
        TestLauncher.Until(() => !launcher.Controller.Busy, "kanal");
        Assert.Equal("stable", LauncherSettings.Load(launcher.Paths.SettingsFile).Channel);
    }

    [AvaloniaFact]
    public void Sign_out_returns_to_the_login_screen()
    {
        using var launcher = new TestLauncher();
        launcher.SignedInHome();
        TestLauncher.Click(launcher.Shell, "LogoutButton");
        TestLauncher.Until(() => launcher.Shell.Current is LoginView, "giriş ekranı");
        Assert.Equal("Çıkış yapıldı.", TestLauncher.Text(launcher.Controller.LoginScreen!, "Status"));
        Assert.False(launcher.Core.Account.SignedIn);
        Assert.False(launcher.Shell.FindControl<Control>("Nav")!.IsVisible);
    }

    [AvaloniaFact]
    public void Cancel_on_the_uninstall_screen_from_settings_brings_the_signed_in_shell_back()
    {
        using var launcher = new TestLauncher();
        launcher.SignedInHome();
        TestLauncher.Click(launcher.Shell, "SettingsButton");
        TestLauncher.Click(launcher.Shell.Current!, "UninstallButton");
        TestLauncher.Click(Assert.IsType<InstallView>(launcher.Shell.Current), "CancelButton");
        Assert.IsType<SettingsView>(launcher.Shell.Current);
        Assert.True(launcher.Shell.FindControl<Control>("Nav")!.IsVisible);
        Assert.True(launcher.Shell.FindControl<Control>("SessionArea")!.IsVisible);
        Assert.Equal(launcher.Core.Account.Nickname, TestLauncher.Text(launcher.Shell, "Who"));
    }

    [AvaloniaFact]
    public void The_install_screen_copies_the_launcher_and_starts_the_installed_copy()
    {
        if (OperatingSystem.IsWindows()) return;
        var source = Path.Combine(Path.GetTempPath(), "arena-indirilen-" + Guid.NewGuid().ToString("N"));
        // A stand-in for the downloaded launcher: the installed copy, once started, leaves a mark.
        File.WriteAllText(source, "#!/bin/sh\necho \"$0\" > \"$(dirname \"$0\")/acildi\"\n");
        File.SetUnixFileMode(source, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var launcher = new TestLauncher(StartMode.Install, source);
        var view = Assert.IsType<InstallView>(launcher.Shell.Current);
        Assert.Equal(launcher.Paths.LauncherDirectory, TestLauncher.Text(view, "Location"));
        TestLauncher.Click(view, "InstallButton");
        var mark = Path.Combine(launcher.Paths.LauncherDirectory, "acildi");
        TestLauncher.Until(() => File.Exists(mark) && !launcher.Window.IsVisible, "kurulu kopya");
        Assert.Equal(launcher.Paths.LauncherExe, File.ReadAllText(mark).Trim());
        File.Delete(source);
    }
}

/*
 * Checks two LauncherCore features outside the CLI commands: CreateSocial connecting to the hub
 * with the registered account's session, and ShellInstaller copying the launcher into its own
 * directory and removing it again. The installer tests each use a fresh temporary root and delete
 * it in a finally block.
 */
using Arena.Launcher;
using Xunit;

namespace Arena.Tests.Cli;

/// <summary>What the core and the install shell do beside the CLI commands: the social link and the launcher's own install.</summary>
public sealed class CoreShellTests
{
    [Fact]
    public async Task CreateSocial_reaches_the_backend_hub_with_the_accounts_token()
    {
        await using var stub = await StubHarness.StartAsync();
        var nick = await stub.RegisterAsync();

        using var social = stub.Core.CreateSocial();
        social.Start();
        // Pumps up to 200 times with 25 ms pauses, about five seconds, before the Online check.
        for (var i = 0; i < 200 && !social.Online; i++)
        {
            social.Pump();
            await Task.Delay(25);
        }
        Assert.True(social.Online);
        Assert.Equal(nick, social.Snapshot.Self.Nickname);
    }

    [Fact]
    public void Shell_installer_copies_the_launcher_and_removes_it_again()
    {
        var directory = Path.Combine(Path.GetTempPath(), "arena-shell-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(directory, "indirilen", "TengriArenasi-Baslatici");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllText(source, "başlatıcı");
        try
        {
            var paths = new LauncherPaths(Path.Combine(directory, "kok"));
            var shell = new ShellInstaller(paths);
            Assert.False(shell.IsInstalled);

            var installed = shell.Install(source, "1.2.3", desktopShortcut: false, startMenuShortcut: false);
            Assert.Equal(paths.LauncherExe, installed);
            Assert.Equal("başlatıcı", File.ReadAllText(installed));
            Assert.True(shell.IsInstalledLocation(installed));
            Assert.False(shell.IsInstalledLocation(source));
            // The installed copy installing itself keeps its file.
            Assert.Equal(installed, shell.Install(installed, "1.2.3"));

            Directory.CreateDirectory(paths.GameDirectory);
            File.WriteAllText(paths.SettingsFile, "{}");
            // The running executable here is not the installed copy, so the launcher and game
            // folders go at once and Uninstall returns false; the settings file is left in place.
            Assert.False(shell.Uninstall(removeGame: true, runningExe: source));
            Assert.False(Directory.Exists(paths.LauncherDirectory));
            Assert.False(Directory.Exists(paths.GameDirectory));
            Assert.True(File.Exists(paths.SettingsFile));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void Shell_installer_leaves_the_running_launchers_folder_until_this_process_exits()
    {
        var paths = new LauncherPaths(Path.Combine(Path.GetTempPath(), "arena-shell-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(paths.LauncherDirectory);
        File.WriteAllText(paths.LauncherExe, "başlatıcı");
        try
        {
            // The running executable is the installed copy, so Uninstall returns true and the file
            // is still present half a second later.
            Assert.True(new ShellInstaller(paths).Uninstall(runningExe: paths.LauncherExe));
            Thread.Sleep(500);
            Assert.True(File.Exists(paths.LauncherExe));
        }
        finally
        {
            Directory.Delete(paths.Root, recursive: true);
        }
    }
}

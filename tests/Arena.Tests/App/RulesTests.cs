using Arena.Launcher;
using Arena.Launcher.App;
using Avalonia;
using Avalonia.Headless.XUnit;
using Xunit;
using LauncherApp = Arena.Launcher.App.App;
using LauncherProgram = Arena.Launcher.App.Program;

namespace Arena.Tests.App;

public sealed class RulesTests
{
    [Fact]
    public void Turkish_upper_case_dots_the_capital_i_and_leaves_the_dotless_one_plain()
    {
        Assert.Equal("İSTANBUL'DA ILIK BİR GÜN", TurkishText.Upper("istanbul'da ılık bir gün"));
    }

    [Fact]
    public void Site_links_join_the_site_and_the_page_with_one_slash_and_encode_the_nickname()
    {
        Assert.Equal("https://site.example/kayit/", SiteLinks.Url("https://site.example/", "/kayit/"));
        Assert.Equal("/profil/G%C3%B6k_B%C3%B6r%C3%BC%20II/", SiteLinks.ProfilePath("Gök_Börü II"));
    }

    [Theory]
    [InlineData(new[] { "--uninstall" }, false, StartMode.Uninstall)]
    [InlineData(new string[0], false, StartMode.Install)]
    [InlineData(new string[0], true, StartMode.Normal)]
    public void The_start_mode_puts_uninstall_first_then_installs_a_copy_away_from_the_installed_place(string[] args, bool installed, StartMode mode) =>
        Assert.Equal(mode, LauncherProgram.ModeOf(args, installed));

    [AvaloniaFact]
    public void One_launcher_holds_the_claim_until_it_lets_go_for_the_next_one()
    {
        var paths = new LauncherPaths(Path.Combine(Path.GetTempPath(), "arena-tek-" + Guid.NewGuid().ToString("N")));
        var app = Assert.IsType<LauncherApp>(Application.Current);
        try
        {
            Assert.True(LauncherApp.ClaimSingleInstance(paths));
            Assert.False(LauncherApp.ClaimSingleInstance(paths));
            app.ReleaseSingleInstance();
            Assert.True(LauncherApp.ClaimSingleInstance(paths));
        }
        finally
        {
            app.ReleaseSingleInstance();
            Directory.Delete(paths.Root, true);
        }
    }
}

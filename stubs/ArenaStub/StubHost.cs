// Stand-in for the game's servers: hosts the account server, the update server and the social hub
// (see AccountServer.cs, UpdateServer.cs, SocialHub.cs) in one ASP.NET Core program, in memory.
using System.Globalization;

namespace ArenaStub;

/// <summary>Settings; on the command line as --releases, --token-seconds, --launch-code-seconds,
/// --invite-seconds, --game-version.</summary>
public sealed class StubOptions
{
    public string Releases { get; set; } = "releases";
    /// <summary>Lifetime of an access token (expiresIn).</summary>
    public int TokenSeconds { get; set; } = 900;
    public int LaunchCodeSeconds { get; set; } = 60;
    public int InviteSeconds { get; set; } = 60;
    /// <summary>The game version the server runs; empty: the newest published stable game's.</summary>
    public string GameVersion { get; set; } = string.Empty;
}

public static class StubHost
{
    /// <summary>Starts the whole stand-in on <paramref name="url"/> (e.g. http://127.0.0.1:0);
    /// the bound address is then in <c>app.Urls</c>.</summary>
    public static async Task<WebApplication> StartAsync(string url, string releasesDirectory, StubOptions? options = null)
    {
        options ??= new StubOptions();
        options.Releases = releasesDirectory;
        var app = Create(["--urls", url], options, quiet: true);
        await app.StartAsync();
        return app;
    }

    public static WebApplication Create(string[] args, StubOptions? options = null, bool quiet = false)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        options ??= new StubOptions
        {
            Releases = config["releases"] ?? "releases",
            TokenSeconds = Number(config["token-seconds"], 900),
            LaunchCodeSeconds = Number(config["launch-code-seconds"], 60),
            InviteSeconds = Number(config["invite-seconds"], 60),
            GameVersion = config["game-version"] ?? string.Empty,
        };
        builder.Logging.AddFilter("Microsoft", quiet ? LogLevel.Error : LogLevel.Warning);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<Releases>();
        builder.Services.AddSingleton<StubState>();
        builder.Services.AddHostedService<InviteSweeper>();
        builder.Services.AddSignalR();

        var app = builder.Build();
        AccountServer.Map(app);
        UpdateServer.Map(app);
        SocialHub.Map(app);
        return app;
    }

    static int Number(string? text, int fallback)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : fallback;
}

/// <summary>Drops party invites whose time ran out and tells the accounts concerned.</summary>
sealed class InviteSweeper(StubState state) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stop)) await state.SweepInvitesAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }
}

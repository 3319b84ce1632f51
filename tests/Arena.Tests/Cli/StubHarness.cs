using System.Collections.Concurrent;
using System.Text.Json;
using Arena.Launcher;
using ArenaStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Arena.Tests.Cli;

/// <summary>
/// The stand-in servers (stubs/ArenaStub) on a loopback port, serving a copy of stubs/releases from
/// a temporary folder, and one LauncherCore at a temporary root pointed at them. Its HttpClient runs
/// through <see cref="Wire"/>, so a test can see and alter what travels.
/// </summary>
public sealed class StubHarness : IAsyncDisposable
{
    public const string Password = "cok-gizli-sifre";

    private readonly HttpClient _http;
    private WebApplication? _app;

    private StubHarness(string directory, WebApplication app, string? launcherLocation)
    {
        Directory = directory;
        _app = app;
        Url = app.Urls.First().TrimEnd('/');
        Wire = new Wire { InnerHandler = new SocketsHttpHandler() };
        _http = new HttpClient(Wire);
        Paths = new LauncherPaths(System.IO.Path.Combine(directory, "kok"));
        var settings = new LauncherSettings { BackendUrl = Url, UpdatesUrl = Url };
        Core = new LauncherCore(Paths, settings, _http, null, launcherLocation, null, null);
    }

    public string Directory { get; }
    public string Releases => System.IO.Path.Combine(Directory, "releases");
    public string Url { get; }
    public Wire Wire { get; }
    public LauncherPaths Paths { get; }
    public LauncherCore Core { get; }
    public static string Platform => LauncherPlatform.CurrentGame;

    public static async Task<StubHarness> StartAsync(string? launcherLocation = null)
    {
        var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "arena-cli-" + Guid.NewGuid().ToString("N"));
        CopyTree(Arena.Tests.AppSocial.StubServer.Releases, System.IO.Path.Combine(directory, "releases"));
        var app = await StubHost.StartAsync("http://127.0.0.1:0", System.IO.Path.Combine(directory, "releases"));
        return new StubHarness(directory, app, launcherLocation);
    }

    /// <summary>Runs one command on the core; the password is what the environment would hold.</summary>
    public async Task<Result> RunAsync(string command, string? password = Password, CancellationToken cancel = default)
    {
        var output = new StringWriter();
        var code = await new LauncherCli(Core, output, () => password)
            .RunAsync(command.Split(' ', StringSplitOptions.RemoveEmptyEntries), cancel);
        return new Result(code, output.ToString());
    }

    /// <summary>Registers a fresh account on the core; the session stays open.</summary>
    public async Task<string> RegisterAsync()
    {
        var nick = "Kurt" + Guid.NewGuid().ToString("N")[..8];
        var result = await RunAsync("register --user " + nick.ToLowerInvariant() + " --nick " + nick);
        Assert.Equal(0, result.Code);
        return nick;
    }

    /// <summary>Publishes a game version: the stand-in's 1.0.0 files, changed by <paramref name="change"/>.</summary>
    public string Publish(string version, Action<string>? change = null, string channel = "stable")
    {
        var folder = System.IO.Path.Combine(Releases, "game", channel, Platform, version);
        CopyTree(System.IO.Path.Combine(Releases, "game", "stable", Platform, "1.0.0"), folder);
        File.WriteAllText(System.IO.Path.Combine(folder, "release.json"),
            JsonSerializer.Serialize(new { executable = "ArenaClient", gameVersion = version, notes = "Sürüm " + version }));
        change?.Invoke(folder);
        return folder;
    }

    /// <summary>Stops the stand-in: every server is out of reach from then on.</summary>
    public async Task StopServerAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopServerAsync();
        Core.Dispose();
        _http.Dispose();
        try { System.IO.Directory.Delete(Directory, recursive: true); }
        catch (IOException) { }
    }

    private static void CopyTree(string source, string target)
    {
        System.IO.Directory.CreateDirectory(target);
        foreach (var entry in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            var destination = System.IO.Path.Combine(target, entry.Name);
            if (entry.LinkTarget is { } link) File.CreateSymbolicLink(destination, link);
            else if (entry is DirectoryInfo) CopyTree(entry.FullName, destination);
            else File.Copy(entry.FullName, destination, overwrite: true);
        }
    }
}

/// <summary>What a command printed ("anahtar=değer" lines) and its exit code.</summary>
public sealed record Result(int Code, string Text)
{
    public IEnumerable<string> All(string key) => Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.TrimEnd('\r')).Where(line => line.StartsWith(key + "=", StringComparison.Ordinal))
        .Select(line => line[(key.Length + 1)..]);

    /// <summary>The last value printed for the key (null when none).</summary>
    public string? this[string key] => All(key).LastOrDefault();

    public override string ToString() => "exit " + Code + "\n" + Text;
}

/// <summary>The launcher's side of the wire: records each request and lets a test alter the reply.</summary>
public sealed class Wire : DelegatingHandler
{
    public readonly ConcurrentQueue<(string Path, string? Range)> Requests = new();

    /// <summary>Changes a request's path before it is sent (e.g. to another channel's manifest).</summary>
    public Func<string, string>? Redirect { get; set; }

    /// <summary>Replaces a reply; gets the request path and the reply.</summary>
    public Func<string, HttpResponseMessage, Task<HttpResponseMessage>>? Reply { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (Redirect is { } redirect)
            request.RequestUri = new UriBuilder(request.RequestUri) { Path = redirect(path) }.Uri;
        Requests.Enqueue((path, request.Headers.Range?.ToString()));
        var response = await base.SendAsync(request, cancel);
        return Reply is { } reply ? await reply(path, response) : response;
    }

    /// <summary>A copy of the reply with another body.</summary>
    public static HttpResponseMessage With(HttpResponseMessage response, HttpContent content)
    {
        var copy = new HttpResponseMessage(response.StatusCode) { Content = content, RequestMessage = response.RequestMessage };
        foreach (var header in response.Content.Headers.Where(h => h.Key != "Content-Length" && h.Key != "Content-Range"))
            copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        foreach (var header in response.Headers) copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        response.Dispose();
        return copy;
    }
}

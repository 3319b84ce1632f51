/*
 * Exercises GameInstaller directly against FileServer, an in-memory handler for the hash-addressed
 * file route, so no request leaves the process. Release builds a manifest from path and text pairs
 * and publishes each text's bytes under its hash, so the installer can fetch exactly those files.
 * Tests install a release, steer the server through Skew, Cut and Requests or damage files on
 * disk, then check Current, PlanAsync, VerifyAsync and Rollback. Each test gets its own temporary
 * root, removed in Dispose.
 */
using System.Net;
using System.Text;
using Arena.Launcher;
using Xunit;
using static Arena.Tests.Launcher.ManifestTests;

namespace Arena.Tests.Launcher;

public sealed class GameInstallerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "arena-installer-" + Guid.NewGuid().ToString("N"));
    private readonly FileServer _server = new();
    private readonly GameInstaller _installer;

    public GameInstallerTests()
    {
        // Two attempts with no delay between them; the client's handler is FileServer, so the base
        // address is never contacted over the network.
        var source = new UpdateSource(new HttpClient(_server), "http://127.0.0.1:9", ManifestSigner.TrustedKeys())
        {
            Attempts = 2,
            RetryDelayMs = 0,
        };
        _installer = new GameInstaller(new LauncherPaths(_root), source);
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>Files by path; each is also published on the server under its hash.</summary>
    private ReleaseManifest Release(string version, params (string Path, string Text)[] files)
    {
        var entries = new List<ManifestFile>();
        foreach (var (path, text) in files)
        {
            var content = Encoding.UTF8.GetBytes(text);
            // Texts with equal content share one server entry, since the key is derived from the
            // bytes.
            _server.Files[Sha(content)] = content;
            // Mode 0b111_101_101 is rwxr-xr-x, so every regular file is executable by its owner.
            entries.Add(new ManifestFile { Path = path, Size = content.Length, Sha256 = Sha(content), Mode = 0b111_101_101 });
        }
        // Each release also carries bin/current, a link to arena with no content to fetch, so it
        // never counts toward DownloadedFiles.
        entries.Add(new ManifestFile { Path = "bin/current", Link = "arena", Mode = 0b111_111_111 });
        return Manifest(version, entries);
    }

    /// <summary>
    /// 300,000 ASCII characters, hence 300,000 UTF-8 bytes, large enough to cut or resume part-way.
    /// </summary>
    private static readonly string Big = new('x', 300_000);

    /// <summary>
    /// Dereferences Current, so it is usable only after an install.
    /// </summary>
    private string Installed(string path) => Path.Combine(_installer.Current!.Directory, path);

    [Fact]
    public async Task UpdateReusesUnchangedFilesKeepsThePreviousVersionAndRollsBack()
    {
        var first = Release("1.0.0", ("bin/arena", "#!/bin/sh\necho 1\n"), ("data/map.pak", Big), ("data/old.pak", "old"));
        var phases = new List<string>();
        var result = await _installer.InstallAsync(first, new Collect(report => phases.Add(report.Phase)));

        // Three downloads, one per text file; the link entry is created locally.
        Assert.Equal(3, result.DownloadedFiles);
        Assert.Contains("İndiriliyor", phases);
        Assert.Equal("1.0.0", _installer.Current!.Version);
        Assert.Equal(Installed("bin/arena"), _installer.ExecutablePath);
        if (!OperatingSystem.IsWindows())
        {
            Assert.True(File.GetUnixFileMode(_installer.ExecutablePath!).HasFlag(UnixFileMode.UserExecute));
            Assert.Equal("arena", new FileInfo(Installed("bin/current")).LinkTarget);
        }

        // map.pak is unchanged, moved.pak has old.pak's content under a new path: both are copied.
        var second = Release("1.1.0", ("bin/arena", "#!/bin/sh\necho 2\n"), ("data/map.pak", Big), ("data/moved.pak", "old"));
        // Only bin/arena's content changed; map.pak matches by path, and moved.pak is matched to
        // the local old.pak, whose content it shares.
        var plan = await _installer.PlanAsync(second);
        Assert.Equal(new[] { "bin/arena" }, plan.Download.Select(file => file.Path));
        Assert.Contains(plan.Reuse, item => item.File.Path == "data/moved.pak" && item.LocalRelativePath == "data/old.pak");

        _server.Requests.Clear();
        result = await _installer.InstallAsync(second, null);
        // One download and two reuses, and PlannedBytes equals what the plan predicted; the single
        // recorded request is bin/arena's.
        Assert.Equal((1, 2), (result.DownloadedFiles, result.ReusedFiles));
        Assert.Equal(plan.DownloadBytes, result.PlannedBytes);
        Assert.Single(_server.Requests);
        Assert.Equal(("1.1.0", "1.0.0"), (_installer.Current!.Version, _installer.Current.PreviousVersion));
        Assert.Equal("#!/bin/sh\necho 2\n", File.ReadAllText(_installer.ExecutablePath!));
        // The new version's folder holds only what its manifest lists, so old.pak is gone although
        // its bytes were reused.
        Assert.False(File.Exists(Installed("data/old.pak")));
        var newer = _installer.Current.Directory;

        // Rollback makes 1.0.0 current with no earlier version behind it and deletes the 1.1.0
        // folder; a second call returns false because nothing is left to roll back to.
        Assert.True(_installer.Rollback());
        Assert.Equal("1.0.0", _installer.Current!.Version);
        Assert.Null(_installer.Current.PreviousVersion);
        Assert.Equal("#!/bin/sh\necho 1\n", File.ReadAllText(_installer.ExecutablePath!));
        Assert.Equal("1.0.0", _installer.CurrentManifest!.Version);
        Assert.False(Directory.Exists(newer));
        Assert.False(_installer.Rollback());
    }

    [Fact]
    public async Task VerifyFindsDamageAndTheSameVersionIsRepairedInPlace()
    {
        var release = Release("1.0.0", ("bin/arena", "run"), ("data/a.pak", "aaaa"), ("data/b.pak", "bbbb"));
        await _installer.InstallAsync(release, null);
        Assert.Empty(await _installer.VerifyAsync());
        var directory = _installer.Current!.Directory;

        // Same length, different bytes, so a size check alone would pass; VerifyAsync has to
        // compare content to report it.
        File.WriteAllText(Installed("data/a.pak"), "AAAA");      // same size, other content
        File.Delete(Installed("data/b.pak"));
        if (!OperatingSystem.IsWindows()) File.Delete(Installed("bin/current"));
        var damaged = await _installer.VerifyAsync();
        // Damaged paths come back in manifest order; on Windows the link is left alone, so only
        // the first two are expected.
        Assert.Equal(new[] { "data/a.pak", "data/b.pak", "bin/current" }.Take(OperatingSystem.IsWindows() ? 2 : 3), damaged);

        _server.Requests.Clear();
        // Reinstalling the current manifest fetches just the two broken files, not the link or
        // bin/arena, and repairs them inside the same version folder.
        var result = await _installer.InstallAsync(_installer.CurrentManifest!, null);
        Assert.Equal(2, result.DownloadedFiles);
        Assert.Equal(2, _server.Requests.Count);
        Assert.Empty(await _installer.VerifyAsync());
        Assert.Equal(directory, _installer.Current!.Directory);
    }

    [Fact]
    public async Task ACancelledDownloadResumesWithARangeRequest()
    {
        var release = Release("1.0.0", ("bin/arena", "run"), ("data/map.pak", Big));
        using var stop = new CancellationTokenSource();
        // Cut makes the server stop Big's body after 100,000 bytes and cancel stop, so
        // InstallAsync sees the cancellation part-way through that file.
        _server.Cut = (Sha(Encoding.UTF8.GetBytes(Big)), 100_000, stop);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _installer.InstallAsync(release, null, stop.Token));
        Assert.Null(_installer.Current);

        _server.Cut = null;
        var progress = new List<UpdateProgress>();
        var result = await _installer.InstallAsync(release, new Collect(progress.Add));
        // Requests logs the Range header when one is sent, so this entry shows the resume asked
        // for everything from byte 100,000 on.
        Assert.Contains("bytes=100000-", _server.Requests);
        // The first downloading report already counts the 100,000 bytes kept from the cancelled
        // run.
        Assert.Equal(100_000, progress.First(report => report.Phase == "İndiriliyor").BytesDone);
        Assert.Equal(2, result.DownloadedFiles);
        Assert.Equal(Big, File.ReadAllText(Installed("data/map.pak")));
    }

    [Theory]
    [InlineData(-10)]
    [InlineData(+10)]
    public async Task AShortOrOversizedDownloadIsRejectedAndLeavesTheInstallAlone(int skew)
    {
        await _installer.InstallAsync(Release("1.0.0", ("bin/arena", "one"), ("data/map.pak", "small")), null);
        var release = Release("1.1.0", ("bin/arena", "two"), ("data/map.pak", Big));
        // Skew makes the server send Big with ten bytes missing or ten extra zero bytes.
        _server.Skew = (Sha(Encoding.UTF8.GetBytes(Big)), skew);

        // A short body is expected as HttpRequestException and a long one as UpdateException;
        // either way the message names the file and 1.0.0 stays installed and intact.
        Exception error = skew < 0
            ? await Assert.ThrowsAsync<HttpRequestException>(() => _installer.InstallAsync(release, null))
            : await Assert.ThrowsAsync<UpdateException>(() => _installer.InstallAsync(release, null));
        Assert.Contains("data/map.pak", error.Message);
        Assert.Equal("1.0.0", _installer.Current!.Version);
        Assert.Equal("one", File.ReadAllText(_installer.ExecutablePath!));
        Assert.Empty(await _installer.VerifyAsync());
    }

    /// <summary>
    /// Forwards each report to the handler at once on the reporting thread, without the
    /// synchronization context Progress&lt;T&gt; would post to.
    /// </summary>
    private sealed class Collect(Action<UpdateProgress> handler) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => handler(value);
    }

    /// <summary>
    /// The update server's file route, /game/files/{sha256}, with Range requests. Skew serves
    /// one file with that many bytes fewer or more than it has; Cut stops the body of one file after some
    /// bytes and cancels the token, as a player pressing stop would.
    /// </summary>
    private sealed class FileServer : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Files = new(StringComparer.Ordinal);
        public readonly List<string> Requests = [];
        public (string Sha, int Bytes)? Skew;
        public (string Sha, int After, CancellationTokenSource Stop)? Cut;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // The hash is the last URI segment; an unknown hash gets 404.
            var sha = request.RequestUri!.Segments[^1];
            // Locked because downloads may run concurrently; when a Range header is present it is
            // logged in place of the hash.
            lock (Requests) Requests.Add(request.Headers.Range?.ToString() ?? sha);
            if (!Files.TryGetValue(sha, out var content))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            var skew = Skew is { } off && off.Sha == sha ? off.Bytes : 0;
            // A negative skew trims from the end and a positive one pads with zeros: 300,000 bytes
            // with skew -10 become 299,990, with +10 become 300,010.
            var body = skew < 0 ? content[..^-skew] : [.. content, .. new byte[skew]];
            // The offset is the Range start or 0; clamped to the body length it selects the tail
            // served, and any offset above 0 answers 206 Partial Content.
            var from = (int)(request.Headers.Range?.Ranges.First().From ?? 0);
            Stream stream = new MemoryStream(body[Math.Min(from, body.Length)..]);
            // Cut ignores the offset and serves only the first After bytes of the body.
            if (Cut is { } cut && cut.Sha == sha) stream = new Stopping(body[..cut.After], cut.Stop);
            return Task.FromResult(new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            {
                Content = new StreamContent(stream),
            });
        }
    }

    private sealed class Stopping(byte[] first, CancellationTokenSource stop) : MemoryStream(first)
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
        {
            // The prefix is handed out normally; only the read that finds it exhausted cancels
            // stop and throws, so the receiver holds exactly those bytes when the cancel arrives.
            var read = await base.ReadAsync(buffer, cancel);
            if (read > 0) return read;
            await stop.CancelAsync();
            throw new OperationCanceledException(stop.Token);
        }
    }
}

using System.Text;
using System.Text.Json;
using Xunit;

namespace Arena.Tests.Cli;

/// <summary>
/// <c>update</c> when what arrives from the update server is not what was published: a tampered,
/// a foreign or a broken reply, and a download cut off by a cancel.
/// </summary>
public sealed class UpdateWireTests
{
    private static bool IsManifest(string path) => path.EndsWith("/manifest.json", StringComparison.Ordinal);

    [Theory]
    [InlineData("tampered", "imzası doğrulanamadı")]
    [InlineData("channel", "başka bir kanala ait")]
    [InlineData("platform", "başka bir platforma ait")]
    public async Task Update_refuses_a_manifest_that_is_not_the_channels_own(string how, string message)
    {
        await using var stub = await StubHarness.StartAsync();
        // Picks whichever of the two Linux targets is not the running one, so the platform case
        // always redirects to a different folder.
        var other = StubHarness.Platform == "linux-x64" ? "linux-arm64" : "linux-x64";
        switch (how)
        {
            case "tampered":
                // The payload changes on the way, the signature stays.
                stub.Wire.Reply = async (path, response) =>
                {
                    // Only successful manifest replies are rewritten; file bodies and error
                    // replies pass through untouched.
                    if (!IsManifest(path) || !response.IsSuccessStatusCode) return response;
                    var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(await response.Content.ReadAsStringAsync())!;
                    var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope["payload"]));
                    // One size value inside the decoded payload changes and is re-encoded, while
                    // the envelope's other fields, the signature among them, stay exactly as
                    // served, so only the signature check can catch it.
                    envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("\"size\":52", "\"size\":53")));
                    return Wire.With(response, new StringContent(JsonSerializer.Serialize(envelope)));
                };
                break;
            case "channel":
                // A signed manifest for the same files now exists under the test channel, so the
                // redirected reply is genuine but belongs to another channel.
                stub.Publish("1.0.0", channel: "test");
                stub.Wire.Redirect = path => path.Replace("/game/stable/", "/game/test/");
                break;
            case "platform":
                stub.Wire.Redirect = path => path.Replace("/" + StubHarness.Platform + "/", "/" + other + "/");
                break;
        }

        var result = await stub.RunAsync("update");
        Assert.Equal(1, result.Code);
        Assert.Equal("UpdateException", result["hata_turu"]);
        Assert.Contains(message, result["hata"]);
        Assert.Null(stub.Core.Installer.Current);
        // The refusal must come before any file is fetched: no request path under /files/ may
        // appear.
        Assert.DoesNotContain(stub.Wire.Requests, request => request.Path.Contains("/files/"));

        // A later status run still reports the refusal message, with the update server itself
        // listed as reachable.
        var status = await stub.RunAsync("status");
        Assert.Equal("Unreachable", status["dugme"]);
        Assert.Equal("açık", status["guncelleme_sunucusu"]);
        Assert.Contains(message, status["guncelleme_sorunu"]);
    }

    [Fact]
    public async Task A_short_download_is_resumed_and_an_oversized_one_refused()
    {
        await using var stub = await StubHarness.StartAsync();
        var cut = 0;
        stub.Wire.Reply = async (path, response) =>
        {
            // The first file reply stops half-way.
            if (!path.Contains("/files/") || Interlocked.Exchange(ref cut, 1) == 1) return response;
            var body = await response.Content.ReadAsByteArrayAsync();
            return Wire.With(response, new ByteArrayContent(body[..(body.Length / 2)]));
        };
        var result = await stub.RunAsync("update");
        Assert.Equal(0, result.Code);
        var resumed = stub.Wire.Requests.Where(r => r.Path.Contains("/files/")).ToList();
        // Three file requests: the halved one, a Range request for the same path that fetches the
        // rest, and one further file.
        Assert.Equal(3, resumed.Count);
        Assert.Equal(resumed[0].Path, resumed[1].Path);
        Assert.StartsWith("bytes=", resumed[1].Range);
        Assert.Equal("0", (await stub.RunAsync("verify"))["bozuk_dosya"]);

        stub.Publish("1.1.0", folder => File.WriteAllText(Path.Combine(folder, "Data", "yeni.txt"), "yeni veri"));
        stub.Wire.Reply = async (path, response) =>
        {
            if (!path.Contains("/files/")) return response;
            var body = await response.Content.ReadAsByteArrayAsync();
            // Appending bytes to every file body makes each larger than its manifest size; the
            // failed update must leave 1.0.0 as current.
            return Wire.With(response, new ByteArrayContent([.. body, .. "fazladan"u8.ToArray()]));
        };
        var oversized = await stub.RunAsync("update");
        Assert.Equal(1, oversized.Code);
        Assert.Contains("beklenenden büyük", oversized["hata"]);
        Assert.Equal("1.0.0", stub.Core.Installer.Current!.Version);
    }

    [Fact]
    public async Task A_cancelled_download_resumes_where_it_stopped()
    {
        await using var stub = await StubHarness.StartAsync();
        var big = new byte[300_000];
        // A fixed seed gives the same 300,000 bytes on every run.
        new Random(7).NextBytes(big);
        stub.Publish("1.0.1", folder => File.WriteAllBytes(Path.Combine(folder, "Data", "buyuk.pak"), big));

        using var cancel = new CancellationTokenSource();
        stub.Wire.Reply = async (path, response) =>
        {
            // Matching the full Content-Length wraps only the complete reply for the big file; a
            // later Range reply is shorter and passes through.
            if (!path.Contains("/files/") || response.Content.Headers.ContentLength != big.Length) return response;
            var body = await response.Content.ReadAsByteArrayAsync();
            return Wire.With(response, new StreamContent(new CancelAfter(body, 65_536, cancel)));
        };
        // The token given to RunAsync is the one CancelAfter cancels, so the update ends with
        // OperationCanceledException instead of an exit code.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stub.RunAsync("update", cancel: cancel.Token));
        Assert.Null(stub.Core.Installer.Current);

        stub.Wire.Reply = null;
        var result = await stub.RunAsync("update");
        Assert.Equal(0, result.Code);
        Assert.Equal("1.0.1", result["sonra"]);
        // The resume asks for bytes from 65,536 on, so the bytes read before the cancel were kept
        // and reused.
        Assert.Contains(stub.Wire.Requests, request => request.Range == "bytes=65536-");
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(stub.Core.Installer.Current!.Directory, "Data", "buyuk.pak")));
    }

    /// <summary>A body that cancels the update once <c>after</c> bytes have been read.</summary>
    private sealed class CancelAfter(byte[] body, int after, CancellationTokenSource cancel) : MemoryStream(body)
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position >= after)
            {
                cancel.Cancel();
                throw new OperationCanceledException(cancel.Token);
            }
            // Reads are capped at the boundary: with after at 65,536, a request for 81,920 bytes
            // at position 0 returns 65,536, and the next read cancels the source and throws.
            return base.Read(buffer, offset, (int)Math.Min(count, after - Position));
        }

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            // Routing the async read through Read keeps the cap and the cancel on whichever path
            // the HTTP stack uses; the token argument is not consulted.
            var chunk = new byte[buffer.Length];
            var read = Read(chunk, 0, chunk.Length);
            chunk.AsSpan(0, read).CopyTo(buffer.Span);
            return ValueTask.FromResult(read);
        }
    }
}

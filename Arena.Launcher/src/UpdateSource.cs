/*
 * Fetches a signed release manifest for a kind (the launcher or the game), a channel and a
 * platform, then downloads each listed file by its SHA-256 into a part file, resuming where it
 * can. FetchManifestAsync and DownloadAsync wrap single attempts and retry them after
 * HttpRequestException or IOException, pausing RetryDelayMs times the attempt number; other
 * exceptions propagate at once. The onBytes callback gets positive counts for bytes written and
 * negative counts when bytes it was already told about are discarded, so a running sum follows the
 * bytes actually kept on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Arena.Launcher;

/// <summary>Imzalı güncelleme manifestini ve onun dosyalarını indirir; indirilen her dosya
/// manifestteki SHA-256 ile doğrulanır.</summary>
public sealed class UpdateSource
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    /// <summary>
    /// Manifest signatures are checked against these keys through ManifestSigner.Verify; the
    /// constructor rejects an empty list.
    /// </summary>
    private readonly IReadOnlyList<ECDsa> _trustedKeys;

    /// <summary>Denetim (manifest) istekleri deneme sayısıdır; dosya parçaları <see cref="Attempts"/> ile
    /// sınırlandırılır.</summary>
    public const int ManifestAttempts = 2;

    /// <summary>Geçici ağ hatalarında aynı dosyayı en çok bu kadar kez dener.</summary>
    public int Attempts { get; set; } = 4;

    /// <summary>Oyun platformu; yayımlanan manifestin platformu bundan farklıysa reddedilir,
    /// platform yolları buna göre kurulur.</summary>
    public string GamePlatform { get; set; } = LauncherPlatform.CurrentGame;

    /// <summary>Kendi güncelleme yolunun platformu.</summary>
    public string LauncherPlatformName { get; set; } = LauncherPlatform.CurrentLauncher;
    /// <summary>
    /// The pause grows linearly: with 500, it waits 500 ms after the first failure, 1000 ms after
    /// the second, and so on.
    /// </summary>
    public int RetryDelayMs { get; set; } = 500;

    public UpdateSource(HttpClient http, string baseUrl, IReadOnlyList<ECDsa> trustedKeys)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // The trailing slash is trimmed because every path appended later starts with "/", so a
        // base ending in "/" would otherwise produce "//".
        _baseUrl = (baseUrl ?? throw new ArgumentNullException(nameof(baseUrl))).TrimEnd('/');
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
        if (_trustedKeys.Count == 0) throw new ArgumentException("En az bir güvenilen anahtar gerekli.", nameof(trustedKeys));
    }

    public string BaseUrl => _baseUrl;

    /// <summary>
    /// Only kind "launcher" uses LauncherPlatformName; any other kind uses GamePlatform.
    /// </summary>
    public string ManifestUrl(string kind, string channel)
        => ManifestUrl(kind, channel, kind == "launcher" ? LauncherPlatformName : GamePlatform);

    public string ManifestUrl(string kind, string channel, string platform)
        => _baseUrl + ManifestPath(kind, channel, platform);

    /// <summary>Yalnızca <paramref name="platform"/> win-x64 ise düz yol; aksi halde platform
    /// dizini öneklenir.</summary>
    public static string ManifestPath(string kind, string channel, string platform)
    {
        // For example, game, beta and linux-x64 give "/game/beta/linux-x64/manifest.json", while
        // win-x64 gives "/game/beta/manifest.json". Launcher channel "test" gives
        // "/launcher/test/manifest.json", and every other launcher channel shares
        // "/launcher/manifest.json". The prefix uses the platform as passed, not its normalized
        // form.
        var prefix = LauncherPlatform.Normalize(platform) == "win-x64" ? string.Empty : "/" + platform;
        return kind == "launcher"
            ? "/launcher" + (channel == "test" ? "/test" : string.Empty) + prefix + "/manifest.json"
            : "/game/" + channel + prefix + "/manifest.json";
    }

    /// <summary>`GET {base}/{kind}/files/{sha256}` — özet, indirme sonrası doğrulanır.</summary>
    public string FileUrl(string kind, string sha256) => _baseUrl + "/" + kind + "/files/" + sha256;

    /// <summary>
    /// With ManifestAttempts at 2, the first network failure pauses RetryDelayMs and tries again.
    /// On the second failure the filters are false, so the exception reaches the caller.
    /// </summary>
    public async Task<ReleaseManifest> FetchManifestAsync(string kind, string channel, CancellationToken cancel = default)
    {
        var attempt = 1;
        // Only the catch blocks assign this, so reaching the delay means one of them ran.
        TimeSpan pause;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            try { return await FetchManifestOnceAsync(kind, channel, cancel); }
            catch (HttpRequestException) when (attempt < ManifestAttempts) { pause = TimeSpan.FromMilliseconds(RetryDelayMs * attempt); }
            catch (IOException) when (attempt < ManifestAttempts) { pause = TimeSpan.FromMilliseconds(RetryDelayMs * attempt); }
            attempt++;
            await Task.Delay(pause, cancel);
        }
    }

    private async Task<ReleaseManifest> FetchManifestOnceAsync(string kind, string channel, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl(kind, channel));
        // Önbellekteki bayat manifest yükseltmeyi gizlemesin.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // Reading headers first lets the status and Content-Length be checked before any body is
        // read.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new UpdateException(kind == "launcher"
                ? "Başlatıcı için yayımlanmış sürüm yok."
                : "Bu kanalda (" + LauncherSettings.ChannelLabel(channel) + ") yayımlanmış sürüm yok.");
        // A 404 becomes an UpdateException above. Other failing codes throw HttpRequestException
        // here, which the outer loop retries.
        response.EnsureSuccessStatusCode();
        // Manifest küçüktür; aşırı büyüğü reddet.
        if (response.Content.Headers.ContentLength is > 8 * 1024 * 1024)
            throw new UpdateException("Güncelleme bilgisi çok büyük; reddedildi.");
        // The size limit applies only when the server sends Content-Length. The kind, channel and
        // platform checks that follow run on the manifest that Verify returns.
        var manifest = ManifestSigner.Verify(await response.Content.ReadAsStringAsync(cancel), _trustedKeys);
        // Kendi kendine tutarlı ama başka bir kanal/ürüne ait imzalı manifest reddedilir.
        if (manifest.Kind != kind)
            throw new UpdateException("Güncelleme bilgisi başka bir ürüne ait; reddedildi.");
        // Every launcher channel but "test" reads the shared path, whose manifest is the stable one.
        if (manifest.Channel != (kind == "launcher" && channel != "test" ? "stable" : channel))
            throw new UpdateException("Güncelleme bilgisi başka bir kanala ait (" + manifest.Channel + "); reddedildi.");
        // Both sides are normalized so that different spellings of the same platform still match.
        var expected = kind == "launcher" ? LauncherPlatformName : GamePlatform;
        if (LauncherPlatform.Normalize(manifest.Platform) != LauncherPlatform.Normalize(expected))
            throw new UpdateException("Güncelleme bilgisi başka bir platforma ait (" + LauncherPlatform.Label(manifest.Platform) + "); reddedildi.");
        return manifest;
    }

    /// <summary>Dosyayı <paramref name="partPath"/>'e indirir (varsa yarım kalmış kısmın sonundan devam
    /// eder); boyutu ve SHA-256 özeti doğrulanır. Her ağ/ dosya hatasında aynı dosyayı en çok
    /// <see cref="Attempts"/> kez dener.</summary>
    public async Task DownloadAsync(string kind, ManifestFile file, string partPath, Action<long>? onBytes = null, CancellationToken cancel = default)
    {
        // The folder is created once, before any attempt.
        var dir = Path.GetDirectoryName(partPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        Exception? last = null;
        // Math.Max guarantees one try even when Attempts is zero or negative. A failed final
        // attempt still waits out its pause before the wrapping exception is thrown.
        for (var attempt = 1; attempt <= Math.Max(1, Attempts); attempt++)
        {
            cancel.ThrowIfCancellationRequested();
            try { await DownloadOnceAsync(kind, file, partPath, onBytes, cancel); return; }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                last = ex;
                await Task.Delay(TimeSpan.FromMilliseconds(RetryDelayMs * attempt), cancel);
            }
        }
        throw new HttpRequestException("Dosya indirilemedi: " + file.Path, last);
    }

    private async Task DownloadOnceAsync(string kind, ManifestFile file, string partPath, Action<long>? onBytes, CancellationToken cancel)
    {
        // These are bytes left by an earlier attempt or run; they are kept only if the server
        // honours a Range request.
        var have = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        // Manifest boyutundan büyük yarım dosya asla yamalanmaz; baştan.
        if (have > file.Size)
        {
            File.Delete(partPath);
            onBytes?.Invoke(-have);
            have = 0;
        }

        // Zaten tam ise HTTP'ye gidilmez.
        if (have < file.Size || file.Size == 0)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, FileUrl(kind, file.Sha256));
            // This asks for bytes from offset have to the end.
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);

            // A 416 deletes the part and throws IOException, so DownloadAsync retries the file
            // from byte zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                File.Delete(partPath);
                onBytes?.Invoke(-have);
                throw new IOException("Aralık isteği reddedildi; dosya baştan indirilecek.");
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new UpdateException("Güncelleme dosyası sunucuda yok: " + file.Path);
            response.EnsureSuccessStatusCode();

            // A 200 instead of 206 means the server sent the whole file. Earlier bytes are
            // withdrawn from progress, and FileMode.Create truncates the file.
            var resuming = response.StatusCode == HttpStatusCode.PartialContent;
            if (!resuming && have > 0)
            {
                onBytes?.Invoke(-have);
                have = 0;
            }

            await using var output = new FileStream(partPath,
                resuming ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using var input = await response.Content.ReadAsStreamAsync(cancel);

            var buffer = new byte[65536];
            // The count starts at have, so the size cap includes bytes already on disk. With Size
            // 1000, have 600 and a 500-byte chunk, written reaches 1100 and the file is rejected;
            // onBytes then gets −600, the amount reported so far.
            var written = have;
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancel);
                if (read == 0) break;
                written += read;
                // Sunucu daha fazlasını yollarsa disk dolmasın.
                if (written > file.Size)
                {
                    // The stream is closed before the delete so the file is not held open while it
                    // is removed.
                    await output.DisposeAsync();
                    File.Delete(partPath);
                    onBytes?.Invoke(-(written - read));
                    throw new UpdateException("Güncelleme dosyası beklenenden büyük; reddedildi: " + file.Path);
                }
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                onBytes?.Invoke(read);
            }
        }

        // A short file throws IOException, which is retried, and the next attempt resumes from
        // this length.
        var length = new FileInfo(partPath).Length;
        if (length < file.Size)
            throw new IOException("İndirme yarıda kesildi (" + length + " / " + file.Size + " bayt).");

        var digest = await ManifestSigner.HashFileAsync(partPath, cancel);
        // The hex digests are compared ordinally, so letter case must match. On a mismatch the
        // file is deleted, so any later call starts from zero.
        if (length != file.Size || !string.Equals(digest, file.Sha256, StringComparison.Ordinal))
        {
            File.Delete(partPath);
            onBytes?.Invoke(-length);
            throw new UpdateException("Güncelleme dosyası doğrulanamadı (özet tutmuyor); reddedildi: " + file.Path);
        }
    }
}

using System.Security.Cryptography;
using System.Text.Json;

namespace Arena.Launcher;

/// <summary>
/// İmzalı manifest zarfını doğrular:
/// <c>{"payload":"&lt;manifest JSON'unun base64'ü&gt;","signature":"&lt;çözülmüş payload baytları üzerinde
/// ECDSA P-256 SHA-256 imzasının base64'ü, IEEE P1363 (r||s)&gt;"}</c>.
/// Manifest alanları camelCase'dir.
/// </summary>
public static class ManifestSigner
{
    /// <summary>
    /// The project's release key. Its private half lives only in stubs/ArenaStub and signs the
    /// stand-in's releases.
    /// </summary>
    public const string TrustedKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEibpxMD/xAGjfY50C4x+ZDQ2WRmZS
        5fkxEyPVTGNLxiFRoxpvvZ+C4GPyASGkZ5k/pFORPF3eHgvutaP2ntf5UA==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Manifest JSON: camelCase names, case-insensitive reading, and a null in a non-nullable field
    /// fails the parse.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { RespectNullableAnnotations = true };

    /// <summary>Güvenilen anahtarlar; her çağrıda yeni nesneler.</summary>
    public static IReadOnlyList<ECDsa> TrustedKeys()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(TrustedKeyPem);
        return [key];
    }

    /// <summary>Zarfı anahtarlardan biriyle doğrular, manifesti okur ve denetler.</summary>
    public static ReleaseManifest Verify(string text, IReadOnlyList<ECDsa> keys)
    {
        byte[] payload, signature;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(text, Json)
                ?? throw new JsonException("boş zarf");
            payload = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentNullException)
        {
            throw new UpdateException("Güncelleme bilgisi okunamadı; reddedildi.", error);
        }

        // Only the signed bytes are parsed, so nothing outside the signature can change the manifest.
        if (!keys.Any(key => key.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)))
            throw new UpdateException("Güncelleme bilgisinin imzası doğrulanamadı; reddedildi.");

        ReleaseManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(payload, Json)
                ?? throw new JsonException("boş manifest");
        }
        catch (JsonException error)
        {
            throw new UpdateException("Güncelleme bilgisi okunamadı; reddedildi.", error);
        }
        manifest.Validate();
        return manifest;
    }

    /// <summary>Dosyanın SHA-256 özeti, küçük harfli onaltılık.</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken cancel = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancel));
    }

    private sealed record Envelope(string Payload, string Signature);
}

/*
 * Encrypts data with AES-256-GCM under a 32-byte key held in an IKeychain entry that is found by
 * Service and a per-install account name. Protect reuses the stored key or creates and saves one
 * through NewKey. It then returns a blob of one version byte, a 12-byte nonce, a 16-byte tag and
 * the ciphertext. Unprotect reads that layout back and never creates a key. It returns null for a
 * short blob, a wrong version byte, a missing or wrong-sized key, or a failed tag check.
 */
using System.Security.Cryptography;
using System.Text;

namespace Arena.Launcher;

/// <summary>
/// Rastgele üretilen 256 bitlik anahtar <see cref="IKeychain"/>'de
/// saklanır; verinin kendisi AES-256-GCM ile şifrelenir.
/// </summary>
public sealed class KeychainSecretStore : ISecretStore
{
    public const string Service = "LannovioArena.Launcher";
    private const byte Version = 1;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private readonly IKeychain _keychain;
    private readonly string _account;

    public KeychainSecretStore(IKeychain keychain, string account)
    {
        _keychain = keychain ?? throw new ArgumentNullException(nameof(keychain));
        _account = account ?? throw new ArgumentNullException(nameof(account));
    }

    /// <summary>
    /// Kurulum kökünün mutlak yolunun SHA-256 özetinden, kuruluma özgü
    /// Keychain hesap adını üretir.
    /// </summary>
    public static string AccountFor(string root)
    {
        // Resolving to a full path makes relative and absolute spellings of the same root produce
        // the same account name.
        string normal = Path.GetFullPath(root);
        // Only the first 6 hash bytes are kept, giving 12 lowercase hex digits, so the name is
        // "session-" followed by those 12 characters.
        string digest = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(normal)), 0, 6).ToLowerInvariant();
        return "session-" + digest;
    }

    public bool Available => _keychain.Available;

    public byte[] Protect(byte[] plain)
    {
        byte[] stored = _keychain.Find(Service, _account) ?? [];
        // A stored value of any length other than 32 is replaced by a newly saved key, and blobs
        // made with the earlier entry then no longer decrypt.
        byte[] key = stored.Length == 32 ? stored : NewKey();
        // A fresh random nonce is drawn on every call, because GCM must not reuse a nonce under
        // the same key.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagBytes];
        using (var gcm = new AesGcm(key, TagBytes))
            gcm.Encrypt(nonce, plain, cipher, tag);

        // Layout: version at 0, nonce at 1..12, tag at 13..28, ciphertext from 29; a 100-byte
        // plaintext gives 1 + 12 + 16 + 100 = 129 bytes.
        var blob = new byte[1 + NonceBytes + TagBytes + cipher.Length];
        blob[0] = Version;
        Buffer.BlockCopy(nonce, 0, blob, 1, NonceBytes);
        Buffer.BlockCopy(tag, 0, blob, 1 + NonceBytes, TagBytes);
        Buffer.BlockCopy(cipher, 0, blob, 1 + NonceBytes + TagBytes, cipher.Length);
        return blob;
    }

    public byte[]? Unprotect(byte[] cipher)
    {
        // The minimum is 29 bytes; exactly 29 bytes decrypts to an empty plaintext.
        if (cipher.Length < 1 + NonceBytes + TagBytes || cipher[0] != Version)
            return null;
        // Kayıtta anahtar yoksa yenisi üretilmez; hiçbir şey çözülemez.
        byte[]? stored = _keychain.Find(Service, _account);
        if (stored is null || stored.Length != 32)
            return null;

        int length = cipher.Length - 1 - NonceBytes - TagBytes;
        var plain = new byte[length];
        try
        {
            using var gcm = new AesGcm(stored, TagBytes);
            // Arguments follow AesGcm's order: nonce, ciphertext, tag, plaintext output, taken
            // from the offsets that Protect writes.
            gcm.Decrypt(
                cipher.AsSpan(1, NonceBytes),
                cipher.AsSpan(1 + NonceBytes + TagBytes),
                cipher.AsSpan(1 + NonceBytes, TagBytes),
                plain);
            return plain;
        }
        catch (CryptographicException)
        {
            // Etiket tutmuyor: anahtar değişmiş ya da kayıt bozulmuş.
            return null;
        }
    }

    private byte[] NewKey()
    {
        byte[] key = RandomNumberGenerator.GetBytes(32);
        // A failed save throws, so Protect never returns data encrypted under a key that the
        // keychain does not hold.
        if (!_keychain.Save(Service, _account, key))
            throw new IOException("Anahtar zincirine yazılamadı; oturum saklanamıyor.");
        return key;
    }
}

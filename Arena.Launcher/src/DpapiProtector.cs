/*
 * Encrypts and decrypts byte arrays through the Windows CryptProtectData and CryptUnprotectData
 * calls, so the result is bound to the current Windows user and a fixed entropy value. Protect and
 * Unprotect both route through Transform, which pins the managed arrays, passes their addresses to
 * crypt32 in Blob structs, copies the native output into a managed array and releases it with
 * LocalFree. Protect throws on failure or off Windows, while Unprotect reports both as null.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Arena.Launcher;

/// <summary>
/// Windows veri koruma API'si (DPAPI); veri o kullanıcı hesabına bağlı
/// şifrelenir.
/// </summary>
public sealed class DpapiProtector : ISecretStore
{
    // Sabit ek entropi: aynı kullanıcının başka uygulamaları bu veriyi
    // doğrudan açamaz.
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("LannovioArena.Launcher.Session.v1");

    /// <summary>Yalnız Windows'ta kullanılabilir.</summary>
    public bool Available => OperatingSystem.IsWindows();

    public byte[] Protect(byte[] plain)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        // A null from Transform means crypt32 returned false; because the imports set
        // SetLastError, GetLastWin32Error yields that call's error code.
        return Transform(plain, protect: true)
               ?? throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public byte[]? Unprotect(byte[] cipher)
    {
        // Off Windows this returns null instead of throwing, so callers see an undecryptable blob.
        if (!OperatingSystem.IsWindows()) return null;
        return Transform(cipher, protect: false);
    }

    [SupportedOSPlatform("windows")]
    private static byte[]? Transform(byte[] input, bool protect)
    {
        var dataIn = new Blob { Size = input.Length };
        var entropy = new Blob { Size = Entropy.Length };
        // dataOut starts with a zero pointer, so the finally block can tell whether crypt32
        // allocated an output buffer.
        var dataOut = new Blob();

        // Pinning stops the garbage collector from moving the arrays while native code reads them
        // through raw addresses; both handles are freed in finally.
        GCHandle inHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
        GCHandle entropyHandle = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        try
        {
            dataIn.Data = inHandle.AddrOfPinnedObject();
            entropy.Data = entropyHandle.AddrOfPinnedObject();

            // Flag 0x1 is passed in both directions so no prompt is ever shown, and the same
            // Entropy must be supplied to unprotect what was protected.
            bool ok = protect
                ? CryptProtectData(ref dataIn, null, ref entropy,
                    IntPtr.Zero, IntPtr.Zero,
                    flags: 0x1 /* CRYPTPROTECT_UI_FORBIDDEN */, ref dataOut)
                : CryptUnprotectData(ref dataIn, IntPtr.Zero, ref entropy,
                    IntPtr.Zero, IntPtr.Zero,
                    flags: 0x1, ref dataOut);
            if (!ok) return null;

            // The output buffer belongs to the OS, so its bytes are copied out before the finally
            // block frees it.
            var output = new byte[dataOut.Size];
            Marshal.Copy(dataOut.Data, output, 0, dataOut.Size);
            return output;
        }
        finally
        {
            inHandle.Free();
            entropyHandle.Free();
            // LocalFree runs only when crypt32 filled dataOut, including when the copy above
            // fails.
            if (dataOut.Data != IntPtr.Zero)
                _ = LocalFree(dataOut.Data);
        }
    }

    /// <summary>
    /// The field order (a 32-bit length, then a pointer) must match the native blob layout, because
    /// Sequential layout follows declaration order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob dataIn, string? description, ref Blob entropy,
        nint reserved, nint prompt, int flags, ref Blob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref Blob dataIn, nint description, ref Blob entropy,
        nint reserved, nint prompt, int flags, ref Blob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint handle);
}

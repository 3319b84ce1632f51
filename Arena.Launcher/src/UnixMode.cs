namespace Arena.Launcher;

/// <summary>Manifestteki unix izin bitlerini dosyaya uygular; Windows'ta bir şey yapmaz.</summary>
public static class UnixMode
{
    /// <summary>
    /// A mode of 0 means the manifest gave none. Only the rwx bits are applied: setuid, setgid and
    /// sticky bits from a download are dropped.
    /// </summary>
    public static void Apply(string path, int mode)
    {
        if (OperatingSystem.IsWindows() || mode == 0) return;
        File.SetUnixFileMode(path, (UnixFileMode)(mode & 0x1FF));
    }
}

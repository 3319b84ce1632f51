namespace Arena.Launcher;

/// <summary>
/// Platforma göre gizli veri deposunu seçer: macOS'ta Keychain,
/// diğerlerinde DPAPI.
/// </summary>
public static class SecretStores
{
    public static ISecretStore Create(LauncherPaths paths)
    {
        // Every non-macOS platform gets DPAPI, whose Available is false outside Windows.
        if (!OperatingSystem.IsMacOS())
            return new DpapiProtector();
        return new KeychainSecretStore(
            new MacKeychain(),
            KeychainSecretStore.AccountFor(paths.Root));
    }
}

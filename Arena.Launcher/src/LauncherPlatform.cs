using System.Runtime.InteropServices;

namespace Arena.Launcher;

/// <summary>Yayın platformlarının adları ("win-x64", "linux-x64", "linux-arm64", "osx-arm64"...).</summary>
public static class LauncherPlatform
{
    private static readonly string[] Known = ["win-x64", "win-arm64", "linux-x64", "linux-arm64", "osx-x64", "osx-arm64"];

    /// <summary>
    /// The game is chosen for the machine (the OS architecture), so an emulated launcher still
    /// installs the native game.
    /// </summary>
    public static string CurrentGame => Name(RuntimeInformation.OSArchitecture);

    /// <summary>The launcher updates itself to the build that is running (the process architecture).</summary>
    public static string CurrentLauncher => Name(RuntimeInformation.ProcessArchitecture);

    private static string Name(Architecture architecture)
        => (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-"
           + architecture.ToString().ToLowerInvariant();

    /// <summary>Yazım farklarını tek adda toplar: "Windows_X64", "win64-amd64" -> "win-x64",
    /// "macos-aarch64" -> "osx-arm64". Bilinmeyen parça küçük harfle aynen kalır.</summary>
    public static string Normalize(string? platform)
    {
        var text = (platform ?? string.Empty).Trim().ToLowerInvariant().Replace('_', '-');
        var dash = text.IndexOf('-');
        if (dash < 0) return text;
        var system = text[..dash] switch
        {
            "windows" or "win" or "win32" or "win64" => "win",
            "macos" or "mac" or "darwin" or "osx" => "osx",
            var other => other,
        };
        var architecture = text[(dash + 1)..] switch
        {
            "x64" or "amd64" or "x86-64" => "x64",
            "arm64" or "aarch64" => "arm64",
            var other => other,
        };
        return system + "-" + architecture;
    }

    public static bool IsKnown(string? platform) => Known.Contains(Normalize(platform));

    public static bool IsMacPlatform(string? platform) => Normalize(platform).StartsWith("osx-", StringComparison.Ordinal);

    /// <summary>Oyuncuya gösterilen ad.</summary>
    public static string Label(string? platform) => Normalize(platform) switch
    {
        "win-x64" => "Windows x64",
        "win-arm64" => "Windows ARM64",
        "linux-x64" => "Linux x64",
        "linux-arm64" => "Linux ARM64",
        "osx-x64" => "macOS (Intel)",
        "osx-arm64" => "macOS (Apple Silicon)",
        "" => "bilinmeyen platform",
        var other => other,
    };
}

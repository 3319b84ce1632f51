using System.Runtime.InteropServices;

namespace Arena.Launcher.App;

/// <summary>Windows'a özgü çağrılar; çağıranlar OperatingSystem.IsWindows() ile korur.</summary>
internal static class Native
{
    /// <summary>-1: üst sürecin konsolu.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool AttachConsole(int processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int MessageBoxW(nint owner, string text, string caption, uint type);
}

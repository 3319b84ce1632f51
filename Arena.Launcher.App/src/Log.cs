using System.Globalization;

namespace Arena.Launcher.App;

/// <summary>Başlatıcının günlüğü: her satır zaman damgasıyla <see cref="LauncherPaths.LogFile"/> dosyasına eklenir.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(LauncherPaths paths, string text)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + Environment.NewLine;
        // Günlüğe yazılamaması başlatıcıyı durdurmamalı; çökme raporu da buradan geçer.
        try
        {
            lock (Gate)
            {
                var directory = Path.GetDirectoryName(paths.LogFile);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.AppendAllText(paths.LogFile, line, new System.Text.UTF8Encoding(false));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}

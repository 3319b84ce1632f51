/*
 * Loads, cleans and saves the launcher's local preferences as indented JSON. Load builds them in
 * order: built-in defaults, then the file at path, then non-empty ARENA_LAUNCHER_* environment
 * variables, and last Sanitize, so the channel and every URL that Load returns have passed its
 * checks. Save writes the values back and ignores I/O failures.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Arena.Launcher;

/// <summary>Yerel tercihler. Hesap (oturum) burada değil ayrı dosyada.</summary>
public sealed class LauncherSettings
{
    /// <summary>Varsayılan sunucu adresleri; ortam değişkenleriyle değiştirilebilir.</summary>
    public const string DefaultBackend = "https://api.game.example";
    public const string DefaultUpdates = "https://updates.game.example";

    public string Channel { get; set; } = "stable";
    public string BackendUrl { get; set; } = DefaultBackend;
    public string UpdatesUrl { get; set; } = DefaultUpdates;
    public string SiteUrl { get; set; } = "https://game.example";
    public bool Remember { get; set; } = true;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static LauncherSettings Load(string path)
    {
        var settings = new LauncherSettings();
        try
        {
            // A file holding the JSON literal null deserializes to null, so the defaults are kept.
            if (File.Exists(path))
                settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path, System.Text.Encoding.UTF8), Json) ?? settings;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // Bozuk dosyada varsayılan tercihlerle başlanır.
            settings = new LauncherSettings();
        }

        // Environment values override the file. Sanitize runs afterwards, so a rejected override
        // falls back to the built-in default, not to the file's value.
        settings.BackendUrl = Environment.GetEnvironmentVariable("ARENA_LAUNCHER_BACKEND") is { Length: > 0 } backend
            ? backend
            : settings.BackendUrl;
        settings.UpdatesUrl = Environment.GetEnvironmentVariable("ARENA_LAUNCHER_UPDATES") is { Length: > 0 } updates
            ? updates
            : settings.UpdatesUrl;
        settings.SiteUrl = Environment.GetEnvironmentVariable("ARENA_LAUNCHER_SITE") is { Length: > 0 } site
            ? site
            : settings.SiteUrl;
        settings.Channel = Environment.GetEnvironmentVariable("ARENA_LAUNCHER_CHANNEL") is { Length: > 0 } channel
            ? channel
            : settings.Channel;
        settings.Sanitize();
        return settings;
    }

    public void Sanitize()
    {
        if (!ReleaseManifest.IsChannel(Channel)) Channel = "stable";
        BackendUrl = AccountClient.IsAcceptableUrl(BackendUrl ?? string.Empty) ? BackendUrl.TrimEnd('/') : DefaultBackend;
        UpdatesUrl = AccountClient.IsAcceptableUrl(UpdatesUrl ?? string.Empty) ? UpdatesUrl.TrimEnd('/') : DefaultUpdates;
        SiteUrl = AccountClient.IsAcceptableUrl(SiteUrl ?? string.Empty) ? SiteUrl.TrimEnd('/') : "https://game.example";
    }

    public void Save(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The full JSON goes to a side file first, then replaces path in one move.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Tercihler kaydedilmezse başlatıcı yine de çalışmalı.
        }
    }

    /// <summary>
    /// Only "test" gets the test label; any other value, "stable" included, shows as stable.
    /// </summary>
    public static string ChannelLabel(string channel) => channel == "test" ? "Test" : "Kararlı";
}

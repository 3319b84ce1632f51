namespace Arena.Launcher;

/// <summary>Bir sürümün tek dosyası.</summary>
public sealed class ManifestFile
{
    /// <summary>Kurulum klasörüne göre yol, ayırıcı '/'.</summary>
    public string Path { get; init; } = string.Empty;

    public long Size { get; init; }

    /// <summary>İçeriğin SHA-256 özeti, küçük harfli onaltılık.</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>Sembolik bağlantının hedefi; sıradan dosyada null.</summary>
    public string? Link { get; init; }

    /// <summary>Unix izin bitleri (0755 gibi); 0 verilmemiş demek.</summary>
    public int Mode { get; init; }
}

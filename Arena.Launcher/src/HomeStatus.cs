namespace Arena.Launcher;

/// <summary>Ana ekranın bir yenilemede öğrendiği her şey: düğmenin eylemi, sürümler, sunucular.</summary>
public sealed class HomeStatus
{
    public PlayAction Action { get; init; } = PlayAction.Checking;

    /// <summary>Düğmenin altındaki açıklama.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>Kurulu oyun sürümü; kurulu değilse null.</summary>
    public string? InstalledVersion { get; init; }

    /// <summary>Kanalda yayımlanan, imzası doğrulanmış sürüm; yoksa null.</summary>
    public string? AvailableVersion { get; init; }

    /// <summary>Sunucunun bağlı olduğu oyun sürümü; bilinmiyorsa "".</summary>
    public string ServerGameVersion { get; init; } = string.Empty;

    public bool ServerOnline { get; init; }

    public bool UpdatesReachable { get; init; }

    /// <summary>Yayımlanan sürümü kurmak için indirilecek bayt ve dosya.</summary>
    public long DownloadBytes { get; init; }

    public int DownloadFiles { get; init; }

    /// <summary>Başlatıcının daha yeni bir sürümü; yoksa null.</summary>
    public ReleaseManifest? LauncherUpdate { get; init; }

    /// <summary>Oyuncuya gösterilecek güncelleme sorunu; yoksa "".</summary>
    public string UpdateProblem { get; init; } = string.Empty;

    /// <summary>Güncelleme sunucusundan gelen hatanın ayrıntısı (günlük için); yoksa "".</summary>
    public string UpdatesError { get; init; } = string.Empty;

    /// <summary>Hesap sunucusu hatasının ayrıntısı (günlük için); yoksa "".</summary>
    public string ServerError { get; init; } = string.Empty;

    /// <summary>Gösterilen sürümün yama notu.</summary>
    public string? Notes { get; init; }

    public DateTime? PublishedAt { get; init; }
}

namespace Arena.Launcher;

/// <summary>
/// The game build currently installed: its version, release channel, location on disk
/// and what it replaced.
/// </summary>
public sealed class InstalledGame
{
    /// <summary>Version id (<c>v0.6.37-alpha.2</c>).</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>Game package version (<c>0.6.37</c>).</summary>
    public string GameVersion { get; init; } = string.Empty;

    /// <summary>Release channel name (<c>Alpha</c>...).</summary>
    public string Channel { get; init; } = string.Empty;

    /// <summary>Absolute directory of <c>ArenaClient.exe</c>.</summary>
    public string Directory { get; init; } = string.Empty;

    /// <summary>Absolute path of <c>ArenaClient.exe</c>.</summary>
    public string Executable { get; init; } = string.Empty;

    /// <summary>
    /// Previous directory for rollback, when the install was a staged swap. <c>null</c> on a
    /// fresh or patched default install.
    /// </summary>
    public string? PreviousDirectory { get; init; }

    /// <summary>Version installed before this one (rollback / account metadata).</summary>
    public string? PreviousVersion { get; init; }

    /// <summary>UTC timestamp of the last successful install or repair.</summary>
    public DateTime InstalledAt { get; init; }
}

/// <summary>
/// Live update progress. A progress bar binds to <see cref="Fraction"/> (0..1) and the
/// remaining-time readout to <see cref="Remaining"/>, with <see cref="BytesPerSecond"/>
/// for a speed readout. A UI thread marshalling is the caller's concern: the core
/// reports from whatever thread did the work.
/// </summary>
public sealed class UpdateProgress
{
    /// <summary>Phase the payload describes.</summary>
    public string Phase { get; init; } = string.Empty;

    /// <summary>Total bytes of work for the phase (sum of file sizes); 0 if unknown.</summary>
    public long BytesTotal { get; init; }

    /// <summary>Bytes completed so far (verified present, downloaded, copied, or rolled back).</summary>
    public long BytesDone { get; init; }

    /// <summary>Total file count for the phase.</summary>
    public int FilesTotal { get; init; }

    /// <summary>Files completed so far.</summary>
    public int FilesDone { get; init; }

    /// <summary>
    /// Smoothed throughput in bytes per second over a short window; 0 when no
    /// measurable byte movement (verification or pure local renaming).
    /// </summary>
    public double BytesPerSecond { get; init; }

    /// <summary>
    /// Estimated time remaining from <see cref="BytesPerSecond"/>; null when the rate
    /// or the remaining bytes are unknown.
    /// </summary>
    public TimeSpan? Remaining { get; init; }

    /// <summary>
    /// Fraction complete 0..1. Byte-based (clamped) with a file-count fallback for
    /// a zero-byte payload; reads complete for an empty (fully valid) plan.
    /// </summary>
    public double Fraction => BytesTotal > 0
        ? Math.Clamp((double)BytesDone / BytesTotal, 0.0, 1.0)
        : FilesTotal > 0 ? (double)FilesDone / FilesTotal : 1.0;
}

/// <summary>What <see cref="GameInstaller.PlanAsync"/> found.</summary>
public sealed class UpdatePlan
{
    /// <summary>Files to fetch from the content store (missing or hash-mismatched).</summary>
    public IReadOnlyList<ManifestFile> Download { get; init; } = Array.Empty<ManifestFile>();

    /// <summary>Files to reuse, each with a relative path beside the installed game that holds identical content.</summary>
    public IReadOnlyList<(ManifestFile File, string LocalRelativePath)> Reuse { get; init; }
        = Array.Empty<(ManifestFile, string)>();

    /// <summary>Bytes fetched from the store for Download.</summary>
    public long DownloadBytes { get; init; }

    /// <summary>Number of files in Download.</summary>
    public int DownloadCount => Download.Count;
}

/// <summary>What <see cref="GameInstaller.InstallAsync"/> installed.</summary>
public sealed class UpdateResult
{
    /// <summary>
    /// The build this update left installed. It defaults to a new InstalledGame rather than null,
    /// so reading it never needs a null check. A result that never sets it still reports an install
    /// with empty version, channel and paths and a default InstalledAt, instead of failing when
    /// accessed.
    /// </summary>
    public InstalledGame Installed { get; init; } = new();

    /// <summary>Bytes fetched from the content store.</summary>
    public long DownloadedBytes { get; init; }

    /// <summary>Files fetched from the content store.</summary>
    public int DownloadedFiles { get; init; }

    /// <summary>Files copied locally from the installed game.</summary>
    public int ReusedFiles { get; init; }

    /// <summary>Byte count the plan forecast for the downloaded side.</summary>
    public long PlannedBytes { get; init; }
}

using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Arena.Launcher;

/// <summary>
/// Oyunu başlatır ve oyun zaten açıkken yeniden başlatmayı reddeder. Açık oyun,
/// kurulum klasörüne yazılan izden de tanınır; böylece başlatıcı yeniden
/// açıldığında da ikinci bir kopya başlamaz.
/// </summary>
public sealed class GameLauncher
{
    public const string LaunchCodeSwitch = "-arenaLaunchCode";
    public const string BackendSwitch = "-arenaBackend";
    public const string NicknameSwitch = "-arenaNickname";
    public const string JoinLobbySwitch = "-arenaJoinLobby";

    private readonly GameInstaller _installer;
    private readonly string _backendUrl;
    private Process? _process;

    public GameLauncher(GameInstaller installer, string backendUrl)
    {
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _backendUrl = backendUrl ?? throw new ArgumentNullException(nameof(backendUrl));
    }

    /// <summary>
    /// This record lives in the install folder, so a restarted launcher still finds the running
    /// game.
    /// </summary>
    private string RunningFile => Path.Combine(_installer.Root, "running.json");

    public event Action<int>? Exited;

    /// <summary>Oyun açıkken yazılan iz (kapatılınca silinir).</summary>
    private sealed record RunningModel(int Pid, long StartTicks);

    /// <summary>Oyuna verilecek komut satırı bağımsız değişkenlerini kurar.</summary>
    public IReadOnlyList<string> Arguments(string launchCode, IEnumerable<string>? extra = null)
    {
        // The launch code must come right after its switch. Redact masks only the value that
        // follows the switch.
        var arguments = new List<string> { LaunchCodeSwitch, launchCode, BackendSwitch, _backendUrl };
        if (extra is not null) arguments.AddRange(extra);
        return arguments;
    }

    public Process Start(string launchCode, IEnumerable<string>? extra = null)
    {
        if (string.IsNullOrEmpty(launchCode))
            throw new ArgumentException("Başlatma kodu gerekli.", nameof(launchCode));

        var executable = _installer.ExecutablePath
            ?? throw new InvalidOperationException("Oyun kurulu değil.");
        if (IsRunning)
            throw new InvalidOperationException("Oyun zaten açık.");

        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable),
        };
        // ArgumentList passes each value as one argument with no shell quoting, so spaces in a
        // value stay inside it.
        foreach (var argument in Arguments(launchCode, extra)) info.ArgumentList.Add(argument);

        var process = Process.Start(info) ?? throw new InvalidOperationException("Oyun başlatılamadı.");
        // The process is tracked before the record is written, so IsRunning holds in this launcher
        // even if the write fails.
        _process = process;
        try
        {
            // The start time is stored as UTC ticks, so a later launcher can tell a reused process
            // id from the game.
            File.WriteAllText(RunningFile, JsonSerializer.Serialize(new RunningModel(process.Id,
                process.StartTime.ToUniversalTime().Ticks)), new UTF8Encoding(false));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Yedek; işlemeyince ikinci başlatma iki oyun açar.
        }

        // The caller may dispose the process it is handed, which ends that object's Exited, so the
        // exit is watched on a handle of this launcher's own (the process itself once it is gone).
        Process watch;
        try { watch = Process.GetProcessById(process.Id); } catch (ArgumentException) { watch = process; }
        // Exited is only raised when this is set.
        watch.EnableRaisingEvents = true;
        watch.Exited += (_, _) =>
        {
            var code = 0;
            // The exit code may be unavailable. Handlers then receive 0. On unix only the starting
            // object reads it, and only until its holder disposes it.
            try { code = process.ExitCode; } catch (InvalidOperationException) { }
            // The record is removed before handlers run, so IsRunning is false inside them.
            TryDeleteRunningFile();
            Exited?.Invoke(code);
        };
        return process;
    }

    /// <summary>
    /// Başlatılan süreç ya da iz dosyasında kayıtlı, başlangıç zamanı tutan
    /// süreç hâlâ açıksa oyun açık sayılır.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            if (_process is { } tracked)
            {
                // If HasExited throws, the tracked process is ignored and the record decides.
                try { if (!tracked.HasExited) return true; }
                catch (InvalidOperationException) { }
            }
            using var recorded = FindRecorded();
            return recorded is not null;
        }
    }

    private Process? FindRecorded()
    {
        Process? process = null;
        try
        {
            if (!File.Exists(RunningFile)) return null;
            var recorded = JsonSerializer.Deserialize<RunningModel>(
                File.ReadAllText(RunningFile, Encoding.UTF8));
            if (recorded is not null)
            {
                process = Process.GetProcessById(recorded.Pid);
                // Start times must differ by less than one second (10,000,000 ticks). Otherwise
                // the id belongs to another process.
                if (!process.HasExited
                    && Math.Abs(process.StartTime.ToUniversalTime().Ticks - recorded.StartTicks) < TimeSpan.TicksPerSecond)
                {
                    return process;
                }
            }
        }
        catch (Exception error) when (
            error is ArgumentException or InvalidOperationException or IOException
                or JsonException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
        }
        // A missing, unreadable, exited or mismatched record is deleted, so it cannot block later
        // starts.
        process?.Dispose();
        TryDeleteRunningFile();
        return null;
    }

    private void TryDeleteRunningFile()
    {
        try { File.Delete(RunningFile); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Başlatma kodunu gizleyerek bağımsız değişkenleri günlükler için yazar.</summary>
    public static string Redact(IEnumerable<string> arguments)
    {
        var text = new StringBuilder();
        var hideNext = false;
        foreach (var argument in arguments)
        {
            text.Append(text.Length > 0 ? " " : string.Empty).Append(hideNext ? "<gizli>" : argument);
            // Only the single value after the switch is hidden.
            // ["-arenaLaunchCode","abc","-arenaBackend","u"] gives "-arenaLaunchCode <gizli>
            // -arenaBackend u". The match is exact and case-sensitive.
            hideNext = argument == LaunchCodeSwitch;
        }
        return text.ToString();
    }
}

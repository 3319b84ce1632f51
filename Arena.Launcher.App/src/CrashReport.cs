/*
 * Catches unhandled exceptions from the UI dispatcher, background threads and unobserved tasks,
 * writes each one to the launcher log, and can show a native alert. Install wires all three
 * sources, while InstallBackground wires only the two non-UI ones. Every path goes through Handle,
 * which first logs through Record and then passes the text built by Message to the current Dialog.
 * Dialog is shared static state: null turns alerts off, and NativeAlert is the default.
 */
using Avalonia.Threading;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Arena.Launcher.App;

public static class CrashReport
{
    /// <summary>
    /// Remembers exceptions that have already been recorded, held weakly so these entries do not
    /// keep the exceptions alive. The unobserved-task handler checks it so the same exception is
    /// not logged twice.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, object> Reported = [];
    private static int _showing;
    private static int _count;

    public static int Count => Volatile.Read(ref _count);
    public static string LastEntry { get; private set; } = string.Empty;
    public static Action<string, bool> Dialog { get; set; } = NativeAlert;

    public static void Install(LauncherPaths paths, bool silent)
    {
        if (silent)
            Dialog = null!;
        Dispatcher.UIThread.UnhandledException += (_, error) =>
        {
            HandleUi(paths, error.Exception);
            // Marking the exception handled keeps the UI thread running after the report.
            error.Handled = true;
        };
        // keepDialog mirrors silent because InstallBackground clears Dialog by default.
        InstallBackground(paths, keepDialog: !silent);
    }

    public static void InstallBackground(LauncherPaths paths, bool keepDialog = false)
    {
        if (!keepDialog)
            Dialog = null!;
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
            Handle(paths, "arka plan iş parçacığı", error.ExceptionObject as Exception, error.IsTerminating);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, error) =>
        {
            error.SetObserved();
            // Task exceptions arrive wrapped in an AggregateException. A single inner exception is
            // unwrapped so it matches the instance Record may already have stored in Reported.
            Exception exception = error.Exception.InnerExceptions.Count == 1
                ? error.Exception.InnerExceptions[0]
                : error.Exception;
            if (!Reported.TryGetValue(exception, out _))
                Handle(paths, "gözlenmemiş görev", exception, false);
        };
    }

    public static void HandleUi(LauncherPaths paths, Exception exception) =>
        Handle(paths, "arayüz iş parçacığı", exception, false);

    public static void Handle(LauncherPaths paths, string source, Exception? exception, bool fatal)
    {
        Record(paths, source, exception, fatal);
        // Dialog is read once into a local, so a concurrent change cannot null it between the
        // check and the call.
        Action<string, bool>? dialog = Dialog;
        if (dialog is not null)
            Show(dialog, Message(paths, exception, fatal), fatal);
    }

    public static string Record(LauncherPaths paths, string source, Exception? exception, bool fatal)
    {
        Interlocked.Increment(ref _count);
        if (exception is not null)
            Reported.AddOrUpdate(exception, source);
        string entry = $"YAKALANMAMIŞ HATA ({source}{(fatal ? "; başlatıcı kapanıyor" : string.Empty)}): "
            + (exception?.ToString() ?? "bilinmeyen hata (istisna nesnesi yok)");
        LastEntry = entry;
        Log.Write(paths, entry);
        return entry;
    }

    public static string Message(LauncherPaths paths, Exception? exception, bool fatal)
    {
        string detail = exception?.Message ?? "Bilinmeyen hata.";
        // Long messages are cut: a 1000-character message becomes its first 400 characters plus an
        // ellipsis, 401 characters in all.
        if (detail.Length > 400)
            detail = detail[..400] + "…";
        return "Bir hata oluştu; günlük: " + paths.LogFile + "\n\n" + detail + "\n\n"
            + (fatal
                ? "Başlatıcı kapanacak. Yeniden açıp dene; sorun sürerse günlük dosyasını bize ilet."
                : "Başlatıcı açık kalır; işlemi yeniden deneyebilirsin.");
    }

    private static void Show(Action<string, bool> dialog, string text, bool fatal)
    {
        // Only one dialog is shown at a time; a report that arrives while one is open is still
        // logged but not shown. The flag is reset in finally even if the dialog throws.
        if (Interlocked.CompareExchange(ref _showing, 1, 0) != 0)
            return;
        try { dialog(text, fatal); }
        finally { Volatile.Write(ref _showing, 0); }
    }

    private static void NativeAlert(string text, bool fatal)
    {
        try
        {
            // On Windows this shows a task-modal message box (0x2000) with an error icon (0x10) or
            // a warning icon (0x30). On macOS it runs an osascript alert, escaping backslashes
            // before quotes so the added quote escapes are not doubled. On other systems nothing
            // is shown.
            if (OperatingSystem.IsWindows())
                Native.MessageBoxW(nint.Zero, text, "Tengri Arenası",
                    0x2000u | (fatal ? 0x10u : 0x30u));
            else if (OperatingSystem.IsMacOS())
            {
                using System.Diagnostics.Process? osascript = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/osascript")
                {
                    UseShellExecute = false,
                    ArgumentList =
                    {
                        "-e", "display alert \"Tengri Arenası\" message \"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"")
                            + "\" as " + (fatal ? "critical" : "warning")
                    }
                });
                // Blocks until the alert is dismissed, so the _showing gate stays held while the
                // alert is open.
                osascript?.WaitForExit();
            }
        }
        catch (Exception caught) when (caught is System.ComponentModel.Win32Exception
            or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}

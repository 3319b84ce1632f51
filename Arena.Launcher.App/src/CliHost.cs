/*
 * Runs the launcher in command-line mode. RunAsync removes --out, attaches to the parent console
 * on Windows, and buffers all output so it can be written at the end to standard output and the
 * optional file. RunCommandAsync handles install, uninstall and shell-status through the platform
 * installer. It passes any other command to LauncherCli with a LauncherCore that is disposed
 * afterwards. Before that hand-off, a registered version that differs from the running one is
 * refreshed, but only when running from the installed location.
 */
using Arena.Launcher.App.Views;

namespace Arena.Launcher.App;

/// <summary>Başlatıcının komut satırı modu: komutu çalıştırır, çıktıyı konsola ve isteğe bağlı <c>--out</c> dosyasına yazar.</summary>
public static class CliHost
{
    public static async Task<int> RunAsync(LauncherPaths paths, string[] args)
    {
        string? outFile = null;
        var cleaned = new List<string>();
        // Example: ["check","--out","r.txt","--","--out","x"] gives outFile r.txt and arguments
        // ["check","--","--out","x"]. A trailing --out with no value is kept as an ordinary
        // argument.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--") // -- ve arkasındaki her şey olduğu gibi aktarılır.
            {
                cleaned.AddRange(args.Skip(i));
                break;
            }
            if (args[i] == "--out" && i + 1 < args.Length)
                outFile = args[++i];
            else
                cleaned.Add(args[i]);
        }
        // Windows alt sistemi konsol bağlamaz; komut satırı modunda üst sürecin konsoluna bağlanılır.
        if (OperatingSystem.IsWindows())
            Native.AttachConsole(-1);
        // Masaüstünde konsol yoktur: çıktı bellekte topla, sonunda hem terminale hem --out dosyasına yaz.
        using var buffer = new System.IO.StringWriter();
        try
        {
            // The finally block writes the buffered output even when the command throws; the
            // exception still propagates afterwards.
            return await RunCommandAsync(paths, cleaned, buffer);
        }
        finally
        {
            var text = buffer.ToString();
            if (outFile is not null)
            {
                // GetFullPath gives a bare file name a directory, so GetDirectoryName does not
                // return an empty path.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(outFile))!);
                // Written as UTF-8 without a byte order mark.
                await System.IO.File.WriteAllTextAsync(outFile, text, new System.Text.UTF8Encoding(false));
            }
            // Pipe kapanmışsa (akışlı çağıran erken bırakırsa) son karakterlerin peşindeki hata kodu kaybolmasın.
            try { await new System.IO.StreamWriter(System.Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true }.WriteAsync(text); }
            catch (System.IO.IOException) { }
        }
    }

    private static async Task<int> RunCommandAsync(LauncherPaths paths, List<string> args, System.IO.TextWriter output)
    {
        // With no arguments the command is empty, and it falls through to LauncherCli.
        var command = args.Count > 0 ? args[0] : string.Empty;
        // The running executable is both the install source and the path checked against the
        // installed location.
        var source = System.Environment.ProcessPath ?? paths.LauncherExe;
        var shell = LauncherInstallers.Create(paths);

        if (command == "install")
        {
            var installed = shell.Install(source, LauncherCore.CurrentVersion(),
                desktopShortcut: !args.Contains("--no-desktop"), startMenuShortcut: !args.Contains("--no-startmenu"));
            output.WriteLine("kuruldu=" + installed);
            WriteShell(paths, shell, output);
            return 0;
        }
        if (command == "uninstall")
        {
            var left = shell.Uninstall(removeGame: !args.Contains("--keep-game"), runningExe: source);
            // The printed text treats a true result as the folder being left behind, to be deleted
            // once this process exits.
            output.WriteLine("kaldirildi=" + (left ? "kısayollar ve kayıt girdisi silindi; klasör süreç kapanınca silinir" : "evet"));
            WriteShell(paths, shell, output);
            return 0;
        }
        if (command == "shell-status") // Dosya ve kayıt durumunu okur.
        {
            WriteShell(paths, shell, output);
            return 0;
        }

        // Kayıtlı sürüm çalışan sürümden farklıysa kayıt girdisi güncellenir.
        if (shell.IsInstalledLocation(source) && shell.RegisteredValue("DisplayVersion") is string registered && registered != LauncherCore.CurrentVersion())
            shell.Register(LauncherCore.CurrentVersion());

        // The launcher location is passed only when running from the installed location; otherwise
        // it is null.
        var core = new LauncherCore(paths, launcherLocation: shell.IsInstalledLocation(source) ? source : null);
        try
        {
            // Only the arguments before -- are logged, and they pass through Redact first.
            Log.Write(paths, "komut satırı: " + GameLauncher.Redact(args.TakeWhile(argument => argument != "--")));
            return await new LauncherCli(core, output).RunAsync(args);
        }
        finally
        {
            core.Dispose();
        }
    }

    private static void WriteShell(LauncherPaths paths, ILauncherInstaller shell, System.IO.TextWriter output)
    {
        output.WriteLine("kok=" + paths.Root);
        output.WriteLine("deneme=" + (paths.IsSandbox ? "evet" : "hayır"));
        // Prints the executable's size in bytes, or "yok" when the file is missing.
        output.WriteLine("baslatici_exe=" + (System.IO.File.Exists(paths.LauncherExe) ? $"{paths.LauncherExe} ({new System.IO.FileInfo(paths.LauncherExe).Length} bayt)" : "yok"));
        output.WriteLine("oyun_klasoru=" + (System.IO.Directory.Exists(paths.GameDirectory) ? paths.GameDirectory : "yok"));
        // On Mac, only the app bundle is reported; the shortcut and registry lines are skipped.
        if (paths.IsMac)
        {
            output.WriteLine("uygulama_paketi=" + (System.IO.Directory.Exists(paths.AppBundle) ? paths.AppBundle : "yok"));
            return;
        }
        if (OperatingSystem.IsWindows())
            foreach (var (label, link) in new[] { ("baslat_menusu", paths.StartMenuShortcut), ("masaustu", paths.DesktopShortcut) })
            {
                var info = ShellInstaller.ReadShortcut(link);
                output.WriteLine($"{label}_kisayolu=" + (info is not null ? $"{link} → {info.Target}" : "yok"));
            }
        // Non-Mac platforms always print the uninstall key and each registry value, with "yok"
        // wherever RegisteredValue returns null.
        output.WriteLine("kaldirma_anahtari=HKCU\\" + paths.UninstallKey);
        foreach (var value in new[] { "DisplayName", "DisplayVersion", "Publisher", "InstallLocation", "UninstallString", "EstimatedSize" })
            output.WriteLine("kayit_" + value + "=" + (shell.RegisteredValue(value)?.ToString() ?? "yok"));
    }
}

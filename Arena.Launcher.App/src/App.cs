using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Arena.Launcher.App;

/// <summary>Avalonia uygulaması (Fluent, koyu). Pencere açılışında tek başlatıcı hakkını tutar:
/// kök klasörde kilitli bir dosya ve ikinci açılışın "öne gel" dediği yerel bir soket.</summary>
public sealed class App : Application
{
    // Süreç başına tek hak: Program pencereden (ve App'ten) önce alır.
    private static FileStream? _lock;
    private static Socket? _listener;
    private static string _socketPath = string.Empty;

    /// <summary>Pencere açılışının verileri; testlerin ve kare kaydının App'inde boş kalır.</summary>
    public LauncherPaths? Paths { get; init; }
    public string Exe { get; init; } = string.Empty;
    public StartMode Mode { get; init; }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
        // Yalnız okunsun diye: başlık, gövde ve açıklama metinleri satır kırar (yerinde NoWrap diyen kalır).
        foreach (var name in new[] { "heading", "body", "caption" })
            Styles.Add(new Style(selector => selector.OfType<TextBlock>().Class(name))
            {
                Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) },
            });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (Paths is not null && ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            CrashReport.Install(Paths, silent: false);
            var window = new MainWindow(Paths, Exe, Mode);
            desktop.MainWindow = window;
            desktop.Exit += (_, _) => ReleaseSingleInstance();
            Listen(window);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Hakkı almaya çalışır. Başka bir başlatıcı tutuyorsa ona öne gelmesini söyler ve false döner.</summary>
    public static bool ClaimSingleInstance(LauncherPaths paths)
    {
        var root = paths.Root;
        Directory.CreateDirectory(root);
        _socketPath = Path.Combine(root, "baslatici.soket");
        try
        {
            // FileShare.None, Unix'te de (flock) ikinci açılışı geri çevirir; süreç ölünce kilit kalkar.
            _lock = new FileStream(Path.Combine(root, "baslatici.kilit"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            try
            {
                // Bağlantının kendisi istektir; ilk başlatıcı penceresini öne getirir.
                using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                socket.Connect(new UnixDomainSocketEndPoint(_socketPath));
            }
            catch (SocketException)
            {
                // İlk başlatıcı henüz dinlemiyor ya da kapanıyor; bu açılış yine de çekilir.
            }
            return false;
        }
    }

    private void Listen(MainWindow window)
    {
        try
        {
            // Çöken bir önceki açılıştan kalan soket dosyası bağlanmayı engellemesin; kilit bizde.
            File.Delete(_socketPath);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
            listener.Listen(4);
            _listener = listener;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        using var client = await listener.AcceptAsync();
                    }
                    catch (Exception closed) when (closed is SocketException or ObjectDisposedException)
                    {
                        return;
                    }
                    Dispatcher.UIThread.Post(window.BringToFront);
                }
            });
        }
        catch (Exception problem) when (problem is SocketException or IOException or UnauthorizedAccessException)
        {
            // Soket yoksa ikinci açılış pencereyi öne getiremez ama kilit yine tek başlatıcı bırakır.
            Log.Write(Paths!, "tek başlatıcı soketi açılamadı: " + problem.Message);
        }
    }

    /// <summary>Hakkı bırakır: kurulu kopyaya ya da güncellenmiş sürüme geçmeden önce, yeni süreç
    /// hakkı alabilsin diye.</summary>
    public void ReleaseSingleInstance()
    {
        _listener?.Dispose();
        _listener = null;
        if (_lock is null) return;
        try { File.Delete(_socketPath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        _lock.Dispose();
        _lock = null;
    }
}

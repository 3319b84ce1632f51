/*
 * Builds the launcher's main window: it sets size limits, the dark theme and the icon, installs a
 * wired Shell as content, and swaps the system title bar for the shell's own. A Controller gets
 * the shell and the window. It is started once the window has opened and disposed when the window
 * begins closing. UseCustomChrome and ToggleMaximize are static and accept any Window.
 */
using Arena.Social;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Text.Json;

namespace Arena.Launcher.App;

public sealed class MainWindow : Window
{
    private readonly Controller _controller;

    public MainWindow(LauncherPaths paths, string exe, StartMode mode, Func<LauncherCore>? coreFactory = null)
    {
        Title = "Tengri Arenası";
        Width = 1400;
        Height = 760;
        MinWidth = 1200;
        MinHeight = 660;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        RequestedThemeVariant = ThemeVariant.Dark;
        Background = Palette.Night;
        try
        {
            using Stream icon = AssetLoader.Open(new Uri("avares://TengriArenasi-Baslatici/Assets/Art/tengri_arenasi.ico"));
            Icon = new WindowIcon(icon);
        }
        catch (Exception caught) when (caught is FileNotFoundException or InvalidOperationException)
        {
            // A missing icon must not stop the launcher opening.
        }
        var shell = new Shell();
        shell.Wire();
        Content = shell;
        Shell = shell;
        UseCustomChrome(this, shell, OperatingSystem.IsMacOS());
        _controller = new Controller(paths, exe, shell, this, coreFactory);
        // Starting on Opened, not in the constructor, puts the window on screen before the
        // controller runs.
        Opened += async (_, _) => await _controller.StartAsync(mode);
        Closing += (_, _) => _controller.Dispose();
    }

    /// <summary>
    /// The design draws its own title bar. On macOS the system traffic lights stay; elsewhere
    /// the native chrome is suppressed and self-drawn window buttons take its place.
    /// </summary>
    public static void UseCustomChrome(Window window, Shell shell, bool mac)
    {
        // Extending the client area lets the shell draw into the title-bar region.
        window.ExtendClientAreaToDecorationsHint = true;
        window.ExtendClientAreaChromeHints = mac
            ? ExtendClientAreaChromeHints.PreferSystemChrome
            : ExtendClientAreaChromeHints.NoChrome;
        window.ExtendClientAreaTitleBarHeightHint = mac ? 82.0 : -1;
        shell.SetChrome(buttons: !mac, mac);
        shell.MinimizeRequested += () => window.WindowState = WindowState.Minimized;
        shell.MaximizeToggleRequested += () => ToggleMaximize(window);
        shell.CloseRequested += window.Close;
        shell.TitleBarPressed += e =>
        {
            // Only the left button drags or maximizes. A double click toggles maximize and is
            // marked handled, so no drag begins.
            if (!e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
                return;
            if (e.ClickCount == 2)
            {
                ToggleMaximize(window);
                e.Handled = true;
                return;
            }
            window.BeginMoveDrag(e);
        };
        window.PropertyChanged += (_, change) =>
        {
            // When maximized, the shell is inset by OffScreenMargin so content is not hidden past
            // the screen edges. The margin can change after the state does, so both properties are
            // watched.
            if (change.Property == Window.WindowStateProperty
                || change.Property == Window.OffScreenMarginProperty)
            {
                shell.SetMaximized(window.WindowState == WindowState.Maximized);
                shell.Margin = window.WindowState == WindowState.Maximized
                    ? window.OffScreenMargin
                    : default;
            }
        };
    }

    public static void ToggleMaximize(Window window) => window.WindowState =
        window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    public Controller Controller => _controller;
    public Shell Shell { get; }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        // Setting and then clearing Topmost raises the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
    }
}

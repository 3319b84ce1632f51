/*
 * A settings panel that turns channel and remember-me changes and button clicks into events for
 * its host. The host pushes state in through SetState and progress text through SetStatus. The
 * _loading flag keeps values set by the host from being raised back to it as user requests.
 */
using System;
using Avalonia.Controls;

namespace Arena.Launcher.App.Views;

/// <summary>
/// AYARLAR: update channel (Stable / Test), remember me, verify, rollback, install folder,
/// log, uninstall. Rollback and verify are enabled or disabled by the caller's state.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>Puts a U+200B zero-width space before each slash and backslash so that a
    /// long path can wrap there.</summary>
    public static string BreakablePath(string text) =>
        text.Replace("\\", "\u200B\\").Replace("/", "\u200B/");

    /// <summary>
    /// True only while SetState writes the check boxes, so their change handlers stay silent and
    /// don't echo the host's own values back as requests.
    /// </summary>
    private bool _loading;

    public event Action<string>? ChannelRequested;
    public event Action<bool>? RememberRequested;

    public event Action? VerifyRequested;
    public event Action? RollbackRequested;
    public event Action? FolderRequested;
    public event Action? LogRequested;
    public event Action? UninstallRequested;

    public SettingsView()
    {
        InitializeComponent();
        // Switching channels fires IsCheckedChanged on both buttons, but only the one becoming
        // checked raises a request, so one switch gives one ChannelChanged.
        StableChannel.IsCheckedChanged += (_, _) => { if (StableChannel.IsChecked == true) ChannelChanged("stable"); };
        TestChannel.IsCheckedChanged += (_, _) => { if (TestChannel.IsChecked == true) ChannelChanged("test"); };
        Remember.IsCheckedChanged += (_, _) => RememberChanged();
        if (OperatingSystem.IsMacOS()) UninstallNote.Text = "Başlatıcıyı (Uygulamalar klasöründen) ve istersen oyun dosyalarını ve oyun ayarlarını bu Mac'ten kaldırır. Aynı işlem başlatıcının uygulama menüsünden de açılır.";
        VerifyButton.Click += (_, _) => VerifyRequested?.Invoke();
        RollbackButton.Click += (_, _) => RollbackRequested?.Invoke();
        FolderButton.Click += (_, _) => FolderRequested?.Invoke();
        LogButton.Click += (_, _) => LogRequested?.Invoke();
        UninstallButton.Click += (_, _) => UninstallRequested?.Invoke();
    }

    /// <summary>
    /// Any channel other than "test", including an unknown value, selects Stable.
    /// </summary>
    public void SetState(string channel, bool remember, string gameInfo, string launcherInfo,
        bool canRollback, bool gameInstalled)
    {
        _loading = true;
        StableChannel.IsChecked = channel != "test";
        TestChannel.IsChecked = channel == "test";
        Remember.IsChecked = remember;
        _loading = false;
        GameInfo.Text = BreakablePath(gameInfo);
        LauncherInfo.Text = BreakablePath(launcherInfo);
        RollbackButton.IsEnabled = canRollback;
        VerifyButton.IsEnabled = gameInstalled;
    }

    /// <summary>
    /// Busy shows a muted color, Error a warning color, and any other kind a success color. Busy
    /// mode turns Verify and Rollback off, but clearing it does not turn them back on; only a later
    /// SetState does that. Uninstall follows busy both ways.
    /// </summary>
    public void SetStatus(string text, StatusKind kind = StatusKind.Error, bool busy = false)
    {
        Status.Text = text;
        Status.Foreground = kind switch
        {
            StatusKind.Busy => Palette.Muted,
            StatusKind.Error => Palette.Warning,
            _ => Palette.Success
        };
        if (busy)
        {
            VerifyButton.IsEnabled = false;
            RollbackButton.IsEnabled = false;
        }
        UninstallButton.IsEnabled = !busy;
    }

    private void ChannelChanged(string channel)
    {
        if (_loading) return;
        ChannelRequested?.Invoke(channel);
    }

    private void RememberChanged()
    {
        if (_loading) return;
        RememberRequested?.Invoke(Remember.IsChecked == true);
    }
}

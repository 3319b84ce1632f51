using Arena.Launcher.App.Views;
using Avalonia;
using Avalonia.Controls;

namespace Arena.Launcher.App;

/// <summary>
/// Frameless shell: a custom minimal title bar with brand, navigation, server status, session
/// and window buttons, a content host sandwiched between two kilim strips, and a quiet footer.
/// Account / session actions live on the website.
/// </summary>
public partial class Shell : UserControl
{
    public Shell()
    {
        InitializeComponent();
        // These panes are created once and stay in their layers while Host swaps pages, so their
        // state survives navigation.
        Social = new SocialView();
        Toasts = new ToastHost();
        SocialHost.Content = Social;
        ToastLayer.Content = Toasts;
        Chat = new ChatPane();
        ChatLayer.Content = Chat;
    }

    /// <summary>The team chat panel — single instance shown in the chat layer.</summary>
    public ChatPane Chat { get; }

    /// <summary>Show or hide the chat panel.</summary>
    public void ShowChat(bool interactive)
    {
        ChatLayer.IsVisible = interactive;
    }

    /// <summary>The chat panel's current visibility, for the Social host to toggle.</summary>
    public bool ChatVisible => ChatLayer.IsVisible;

    public SocialView Social { get; }

    /// <summary>The transient toast host.</summary>
    public ToastHost Toasts { get; }

    /// <summary>Show or hide the social panel. Hide clears all toasts and closes the chat.</summary>
    public void ShowSocial(bool interactive)
    {
        // Showing the panel does not reopen the chat; hiding it also clears all toasts and hides
        // the chat, so the chat is never visible without the social panel.
        SocialHost.IsVisible = interactive;
        if (!interactive)
        {
            Toasts.Clear();
            ChatLayer.IsVisible = false;
        }
    }

    /// <summary>The social panel's current visibility.</summary>
    public bool SocialVisible => SocialHost.IsVisible;

    /// <summary>Fired when the player picks "Hesabım ↗".</summary>
    public event Action? AccountRequested;

    /// <summary>Fired when the player picks "Ana ekran".</summary>
    public event Action? HomeRequested;

    /// <summary>Fired when the player picks "Çıkış" (ends the account session).</summary>
    public event Action? LogoutRequested;

    /// <summary>Fired when the player picks "Sıralama" (the leaderboard screen).</summary>
    public event Action? LeaderboardRequested;

    /// <summary>Fired when the player picks "Ayarlar" (the settings screen).</summary>
    public event Action? SettingsRequested;

    /// <summary>The page currently shown in the host.</summary>
    public Control? Current => Host.Content as Control;

    /// <summary>Drag-to-move: fired on a press in the title bar. The minimize, maximize and
    /// close buttons are controls, so they keep their own clicks.</summary>
    public event Action<Avalonia.Input.PointerPressedEventArgs>? TitleBarPressed;

    /// <summary>The minimize / maximize / close requests, routed by name.</summary>
    public event Action? MinimizeRequested, MaximizeToggleRequested, CloseRequested;

    /// <summary>Draw our own window buttons or reserve room for the native traffic lights (macOS).</summary>
    public void SetChrome(bool buttons, bool macLights)
    {
        WindowButtons.IsVisible = buttons;
        // When the native macOS buttons are used, this left margin keeps the brand clear of them.
        Brand.Margin = new Thickness(macLights ? 62 : 0, 0, 0, 0);
    }

    /// <summary>Swap the maximize glyph between "grow" and "restore".</summary>
    public void SetMaximized(bool maximized)
    {
        // The tooltip and accessible name are updated along with the glyph so they always describe
        // the action the button will take.
        MaximizeGlyph.Data = Avalonia.Media.Geometry.Parse(maximized
            ? "M2.5,0.5 L9.5,0.5 L9.5,7.5 M0.5,2.5 L7.5,2.5 L7.5,9.5 L0.5,9.5 Z"
            : "M0.5,0.5 L9.5,0.5 L9.5,9.5 L0.5,9.5 Z");
        var tip = maximized ? "Önceki boyut" : "Büyüt";
        Avalonia.Controls.ToolTip.SetTip(MaximizeButton, tip);
        Avalonia.Automation.AutomationProperties.SetName(MaximizeButton, tip);
    }

    /// <summary>Whether our own window buttons are what the player sees.</summary>
    public bool WindowButtonsVisible => WindowButtons.IsVisible;

    /// <summary>
    /// Call this once only: every call adds another handler to each button, so a second call would
    /// fire each request event twice per click.
    /// </summary>
    public void Wire()
    {
        HomeButton.Click += (_, _) => HomeRequested?.Invoke();
        AccountButton.Click += (_, _) => AccountRequested?.Invoke();
        LeaderboardButton.Click += (_, _) => LeaderboardRequested?.Invoke();
        SettingsButton.Click += (_, _) => SettingsRequested?.Invoke();
        LogoutButton.Click += (_, _) => LogoutRequested?.Invoke();

        MinimizeButton.Click += (_, _) => MinimizeRequested?.Invoke();
        MaximizeButton.Click += (_, _) => MaximizeToggleRequested?.Invoke();
        CloseButton.Click += (_, _) => CloseRequested?.Invoke();
        // The top kilim strip raises the same drag event, so the window can also be grabbed by its
        // top edge.
        TitleBar.PointerPressed += (_, e) => TitleBarPressed?.Invoke(e);
        DragTop.PointerPressed += (_, e) => TitleBarPressed?.Invoke(e);
    }

    public void Show(Control view)
    {
        // Exactly one nav button is marked as current, or none when the page is not Home,
        // Leaderboard or Settings (for example the account page).
        Host.Content = view;
        Mark(HomeButton, view is HomeView);
        Mark(LeaderboardButton, view is LeaderboardView);
        Mark(SettingsButton, view is SettingsView);
    }

    private static void Mark(Button button, bool current)
    {
        if (current) button.Classes.Add("current"); else button.Classes.Remove("current");
    }

    /// <summary>Show the signed-in identity ("oturum açık" pill) or hide it when signed out.</summary>
    public void SetSession(string? nickname, bool interactive = true)
    {
        // null hides both nav and indicator; the player's setting can hide just the navigation.
        Nav.IsVisible = nickname is not null && interactive;
        SessionArea.IsVisible = nickname is not null;
        Who.Text = nickname ?? string.Empty;
        // An empty nickname still counts as signed in: the pill shows, with a blank name and
        // initial.
        WhoInitial.Text = string.IsNullOrEmpty(nickname) ? string.Empty : TurkishText.Upper(nickname[..1]);
    }

    /// <summary>
    /// Lock the main navigation while an account operation is modal: the buttons sit outside
    /// the host's page area, so disabling them is what stops a Home/Leaderboard nav from
    /// yanking the in-flight Account/Settings page out from under its operation.
    /// </summary>
    public void SetNavigationEnabled(bool enabled)
    {
        // The window buttons stay enabled, so the window can still be moved, resized and closed
        // during an account operation.
        HomeButton.IsEnabled = enabled;
        LeaderboardButton.IsEnabled = enabled;
        // The account, settings and sign-out buttons are locked along with the page navigation.
        AccountButton.IsEnabled = enabled;
        SettingsButton.IsEnabled = enabled;
        LogoutButton.IsEnabled = enabled;
    }

    /// <summary>
    /// The quiet footer: launcher version, the current patch channel and — for a trial
    /// install — a note saying so.
    /// </summary>
    public void SetFooter(string version, string channel, bool sandbox)
    {
        FooterLeft.Text = $"Başlatıcı {version}  ·  Kanal: {LauncherSettings.ChannelLabel(channel)}"
                          + (sandbox ? "  ·  deneme kurulumu" : string.Empty);
    }

    /// <summary>Reflect auth-server health in the title bar pill (null = still probing).</summary>
    public void SetServer(bool? online, string detail)
    {
        // A null status gives the same grey dot as the XAML default, which means still probing.
        ServerDot.Fill = online switch
        {
            true => Palette.Success,
            false => Palette.Danger,
            _ => Palette.Disabled,
        };
        // ServerDetail reads this text back, so callers compare against exactly the string passed
        // here.
        ServerText.Text = detail;
    }

    /// <summary>The current server-status label text, for live-check comparison.</summary>
    public string ServerDetail => ServerText.Text ?? string.Empty;
}

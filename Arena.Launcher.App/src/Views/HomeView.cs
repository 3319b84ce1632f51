/*
 * Turns the status, progress, rank and patch-note data its owner pushes in into button states,
 * texts and rows built in code, and raises events with no arguments when its buttons are clicked.
 * The owner calls SetStatus for each new status snapshot. SetProgress, SetBusy and SetProblem then
 * overwrite parts of what SetStatus wrote, such as whether the button is enabled, the detail text
 * and whether the update button is visible, so the most recent call decides. SetStatus also
 * rebuilds the patch-note list through SetNotes, and the read-only properties report what the rank
 * card and note tags currently show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

namespace Arena.Launcher.App.Views;

public partial class HomeView : UserControl
{
    /// <summary>Kartta en çok kaç yama maddesi gösterilir (asıl listeyi site gösteriyor).</summary>
    public const int SummaryItems = 6;

    public HomeView()
    {
        InitializeComponent();
        // Clicks are only forwarded as events, and the null-conditional invoke does nothing when
        // no handler is attached.
        PlayButton.Click += (_, _) => PrimaryRequested?.Invoke();
        CancelButton.Click += (_, _) => CancelRequested?.Invoke();
        LauncherUpdateButton.Click += (_, _) => LauncherUpdateRequested?.Invoke();
        AllNotesButton.Click += (_, _) => PatchNotesRequested?.Invoke();
        // Starting with SetRank(null) hides the league card and lets the info card span all three
        // grid columns until a rank arrives.
        SetRank(null);
    }

    /// <summary>"Bütün yama notları" — sitenin sayfası tarayıcıda açılır.</summary>
    public event Action? PatchNotesRequested;

    public event Action? PrimaryRequested;
    public event Action? CancelRequested;
    public event Action? LauncherUpdateRequested;

    /// <summary>
    /// Any action not listed here, including Checking, falls to the default checking text.
    /// </summary>
    public static string ButtonText(PlayAction action) => action switch
    {
        PlayAction.Install => "KUR",
        PlayAction.Update => "GÜNCELLE",
        PlayAction.UpdateLauncher => "BAŞLATICIYI GÜNCELLE",
        PlayAction.Play => "OYNA",
        PlayAction.ServerMismatch => "GÜNCELLEME BEKLENİYOR",
        PlayAction.Unreachable => "SUNUCUYA ULAŞILAMIYOR",
        PlayAction.Running => "OYUN AÇIK",
        _ => "DENETLENİYOR…",
    };

    public void SetNickname(string nickname) => Welcome.Text = nickname.Length > 0 ? nickname : "Tengri Arenası";

    public void SetStatus(HomeStatus status, string channel, bool signedIn)
    {
        // ServerMismatch is styled as offline too.
        bool offline = status.Action is PlayAction.Unreachable or PlayAction.ServerMismatch;
        PlayButton.Content = ButtonText(status.Action);
        // The launcher-update label and the two offline labels get the smaller 21-point font, and
        // every other action gets 34.
        PlayButton.FontSize = status.Action == PlayAction.UpdateLauncher || offline ? 21 : 34;
        // Play also needs a signed-in user. Checking, Unreachable, ServerMismatch and Running
        // always leave the button disabled.
        PlayButton.IsEnabled = status.Action is not (PlayAction.Checking or PlayAction.Unreachable
            or PlayAction.ServerMismatch or PlayAction.Running)
            && (status.Action != PlayAction.Play || signedIn);
        // When Play is possible but nobody is signed in, the sign-in prompt replaces status.Detail
        // to explain why the button is disabled.
        Detail.Text = status.Action == PlayAction.Play && !signedIn ? "Oynamak için giriş yap." : status.Detail;
        // Only whether UpdateProblem is non-empty matters here: it turns the detail
        // warning-coloured, but its text is not shown by this line.
        Detail.Foreground = offline || status.UpdateProblem.Length > 0 ? Palette.Warning : Palette.Ivory;
        // The separate update button is hidden while the main button already offers the launcher
        // update, or while the game is running.
        LauncherUpdateButton.IsVisible = status.LauncherUpdate != null
            && status.Action != PlayAction.UpdateLauncher
            && status.Action != PlayAction.Running;
        LauncherUpdateButton.Content = (status.LauncherUpdate is not null
            ? "Başlatıcıyı güncelle (" + status.LauncherUpdate.Version + ")"
            : "Başlatıcıyı güncelle");
        Installed.Text = status.InstalledVersion ?? "kurulu değil";
        // There are three outcomes: a known version with its channel label appended, otherwise one
        // of two texts chosen by whether the update server was reached.
        Available.Text = status.AvailableVersion != null
            ? status.AvailableVersion + " (" + LauncherSettings.ChannelLabel(channel) + ")"
            : status.UpdatesReachable ? "yok ya da doğrulanamadı" : "güncelleme sunucusuna ulaşılamıyor";
        ServerDot.Fill = status.ServerOnline ? Palette.Success : Palette.Danger;
        Server.Text = status.ServerOnline ? "çevrimiçi" : "ulaşılamıyor";
        // A null tip removes the tooltip when the server reported no game version.
        ToolTip.SetTip(Server, status.ServerGameVersion.Length > 0 ? "Sunucudaki oyun sürümü: " + status.ServerGameVersion : null);
        // The notes header uses the available version when there is one, otherwise the installed
        // one, and the generic title when both are null.
        SetNotes(status.Notes, status.AvailableVersion ?? status.InstalledVersion, status.PublishedAt);
    }

    /// <summary>null gelirse panel görünmez.</summary>
    public void SetProgress(UpdateProgress? progress)
    {
        // A null progress only hides the panel, and the button state returns on the next
        // SetStatus.
        if (progress is null) { ProgressPanel.IsVisible = false; return; }
        ProgressPanel.IsVisible = true;
        PlayButton.IsEnabled = false;
        LauncherUpdateButton.IsVisible = false;
        Phase.Text = progress.Phase;
        // Fraction is treated as a 0–1 value, so 0.456 becomes 45.6, formatted with no decimals as
        // "%46".
        Percent.Text = "%" + (progress.Fraction * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        Bar.Value = progress.Fraction;
        // When BytesTotal is 0 the byte sizes are left out and only the file counts are shown.
        Bytes.Text = progress.BytesTotal > 0
            ? LauncherErrors.Size(progress.BytesDone) + " / " + LauncherErrors.Size(progress.BytesTotal)
              + "  ·  " + progress.FilesDone + " / " + progress.FilesTotal + " dosya"
            : progress.FilesDone + " / " + progress.FilesTotal + " dosya";
        // A rate of zero or less leaves the speed line empty.
        Speed.Text = progress.BytesPerSecond > 0
            ? LauncherErrors.Size((long)progress.BytesPerSecond) + "/sn  ·  kalan " + LauncherErrors.Remaining(progress.Remaining)
            : "";
    }

    /// <summary>
    /// Oyun sunucusunun rütbe kartı. rank null ise bilgi kartı tam genişlik kalır.
    /// 2. satır: 2v2 rütbesi — rank2v2 null ise gizlenir.
    /// </summary>
    public void SetRank(Arena.Social.SocialRank? rank, Arena.Social.SocialRank? rank2v2 = null)
    {
        // With a rank the info card moves to column 2 and spans one column, and without one it
        // takes column 0 and spans all three.
        LeagueCard.IsVisible = rank is not null;
        InfoCard.SetValue(Grid.ColumnProperty, rank is not null ? 2 : 0);
        InfoCard.SetValue(Grid.ColumnSpanProperty, rank is not null ? 1 : 3);
        // The 2v2 row goes with the card, so no stale line is read back while the card is hidden.
        if (rank is null) { League2Row.IsVisible = false; return; }
        // Unplaced players get the Unplaced badge instead of rank.Badge, and the number is also
        // stored in Tag so LeagueBadgeShown can read it back.
        int levelBadge = rank.Placed ? rank.Badge : Arena.Social.SocialRanks.Unplaced;    // henüz yoksa "Çırak"
        LeagueBadge.Source = Badges.Image(levelBadge);
        LeagueBadge.Tag = levelBadge;
        // Top leagues have no step target, so their line shows points alone and the progress bar
        // is hidden.
        bool top = rank.Placed && rank.League >= Arena.Social.SocialRanks.TopLeague;
        LeagueName.Text = rank.Placed ? rank.Name : "Yerleştirme " + rank.PlacementGames + "/" + rank.PlacementTotal;
        // The protection suffix appears only when Shield is set and Points is exactly 0.
        LeagueLine.Text = !rank.Placed
            ? rank.PlacementTotal + " dereceli maçtan sonra ligin belli olur."
            : top ? rank.Points + " puan"
                : rank.Points + " / " + Arena.Social.SocialRanks.StepPoints + " puan"
                  + (rank.Shield && rank.Points == 0 ? "  ·  koruma" : "");
        LeagueBar.IsVisible = !top;
        // For a player still in placement, 3 of 5 games gives 0.6, and a PlacementTotal of 0 gives
        // 0 instead of dividing by zero.
        LeagueBar.Value = rank.Placed ? rank.Points / (double)Arena.Social.SocialRanks.StepPoints
            : rank.PlacementTotal > 0 ? (double)rank.PlacementGames / rank.PlacementTotal : 0;
        LeagueSeason.Text = (rank.Season.Length > 0 ? rank.Season + "  ·  " : "") + "Sıraya oyundan girilir.";

        // When rank2v2 is null the row's old badge and text stay in place but hidden, and
        // League2LineText then reports an empty string.
        League2Row.IsVisible = rank2v2 is not null;
        if (rank2v2 is not null)
        {
            int badge = rank2v2.Placed ? rank2v2.Badge : Arena.Social.SocialRanks.Unplaced;
            League2Badge.Source = Badges.Image(badge);
            League2Badge.Tag = badge;
            League2Text.Text = "2v2: " + (rank2v2.Placed ? rank2v2.Name + "  ·  " + rank2v2.Points + " puan"
                : "yerleştirme " + rank2v2.PlacementGames + "/" + rank2v2.PlacementTotal);
        }
    }

    public string League2LineText => League2Row.IsVisible ? League2Text.Text ?? "" : "";
    public bool LeagueShown => LeagueCard.IsVisible;
    public string LeagueNameText => LeagueName.Text ?? "";
    public string LeagueLineText => LeagueLine.Text ?? "";
    /// <summary>
    /// The result is 0 until a badge number has been stored in Tag.
    /// </summary>
    public int LeagueBadgeShown => LeagueBadge.Tag is int b ? b : 0;

    /// <summary>
    /// This disables the button and resets the detail colour, but leaves the progress panel and the
    /// update button untouched.
    /// </summary>
    public void SetBusy(string buttonText, string detail)
    {
        PlayButton.Content = buttonText;
        PlayButton.IsEnabled = false;
        Detail.Text = detail;
        Detail.Foreground = Palette.Ivory;
    }

    /// <summary>
    /// Only the detail text changes, and the button keeps whatever state it had.
    /// </summary>
    public void SetProblem(string text)
    {
        Detail.Text = text;
        Detail.Foreground = Palette.Warning;
    }

    private void SetNotes(string? notes, string? version, DateTime? published)
    {
        // The publish date is converted to local time and written day.month.year with the
        // invariant culture, so a date of 3 May reads 3.05 with its year.
        NotesVersion.Text = version is null ? ""
            : "Sürüm " + version + (published is { } date ? "  ·  " + date.ToLocalTime().ToString("d.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) : "");
        NotesTitle.Text = version is not null ? $"Sürüm {version}" : "Yama notları";
        // Clearing first keeps repeated SetStatus calls from stacking up duplicate rows.
        Notes.Children.Clear();

        if (string.IsNullOrWhiteSpace(notes))
        {
            Notes.Children.Add(new TextBlock { Text = "Bu sürüm için yama notu yok.", Classes = { "caption" } });
            return;
        }

        // Parse yields an optional title, an optional lead and a list of (tag, text) items.
        var summary = NoteSummary.Parse(notes);

        // Site bu sürüme kendi başlığını ve girişini yazdıysa onları göster.
        if (summary.Title.Length > 0) NotesTitle.Text = TurkishText.Upper(summary.Title);
        if (summary.Lead.Length > 0)
        {
            Notes.Children.Add(new TextBlock
            {
                Text = summary.Lead,
                Classes = { "body" },
                FontSize = 14,
                Margin = new Avalonia.Thickness(0, 0, 0, 12)
            });
        }

        // Only the first SummaryItems items become rows, each a StackPanel. NoteTags counts only
        // StackPanel children, so the lead and the empty message are left out of it.
        foreach (var (tag, text) in summary.Items.Take(SummaryItems))
        {
            var row = new StackPanel { Margin = new Avalonia.Thickness(0, 0, 0, 11) };
            // Untagged items get no chip, and NoteTags reports an empty string for them.
            if (tag.Length > 0)
            {
                row.Children.Add(new Border
                {
                    Classes = { "chip" },
                    Padding = new Avalonia.Thickness(9, 2),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    Margin = new Avalonia.Thickness(0, 0, 0, 5),
                    BorderBrush = TagBrush(tag),
                    Name = "NoteTag",
                    Child = new TextBlock { Text = TurkishText.Upper(tag), Classes = { "label" }, FontSize = 10.5, Foreground = TagBrush(tag) }
                });
            }
            row.Children.Add(new TextBlock { Text = text, Classes = { "body" }, FontSize = 14, LineHeight = 20 });
            Notes.Children.Add(row);
        }

        // With 9 items, 6 rows are shown followed by a "+3" line.
        if (summary.Items.Count > SummaryItems)
        {
            Notes.Children.Add(new TextBlock
            {
                Text = "+" + (summary.Items.Count - SummaryItems) + " madde daha sitede.",
                Classes = { "caption" },
                FontSize = 12
            });
        }
    }

    /// <summary>Yama notlarında gösterilen etiketler.</summary>
    public IReadOnlyList<string> NoteTags => Notes.Children
        .OfType<StackPanel>()
        .Select(row => (row.Children.OfType<Border>().FirstOrDefault()?.Child as TextBlock)?.Text ?? "")
        .ToArray();

    /// <summary>
    /// The three known tags each get their own brush, and any other tag text falls back to Muted.
    /// </summary>
    private static IBrush TagBrush(string tag) => tag switch
    {
        "Yeni" => Palette.GoldLight,
        "Düzeltme" => Palette.Success,
        "Denge" => Palette.Ember,
        _ => Palette.Muted
    };
}

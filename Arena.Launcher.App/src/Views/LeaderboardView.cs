/*
 * Builds a card with five stacked rows: a header with the season caption and refresh button, a
 * gold rule, column headings, scrolling ranking rows with a status line, and a strip for the
 * player's own place. The shell drives it. SetBusy disables refresh and shows progress, SetProblem
 * re-enables it with a warning, and Render rebuilds the rows, status and own-place strip from a
 * Leaderboard. Row builds every heading and data row on the same five-column grid, and RowAt reads
 * those cells back by column. Clicks leave through RefreshRequested and ProfileRequested.
 */
using System;
using System.Globalization;
using System.Linq;
using Arena.Social;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Arena.Launcher.App.Views;

/// <summary>
/// Season leaderboard: global rank, badge icon, nickname, league and ladder points, with the signed-in
/// player's own place pinned under the table.
/// </summary>
public sealed class LeaderboardView : UserControl
{
    private readonly TextBlock _season;
    private readonly TextBlock _status;
    private readonly StackPanel _rows;
    private readonly Border _mine;
    /// <summary>
    /// Its enabled state is the only busy flag. SetBusy clears it, and SetProblem or Render sets it
    /// again.
    /// </summary>
    private readonly Button _refresh;

    public event Action? RefreshRequested;

    /// <summary>"Sıran: 12  ·  kullanıcı  ·  1480 puan", the placement progress while the player is not placed,
    /// nothing when there is no own entry.</summary>
    public string MineText { get; private set; } = string.Empty;

    public LeaderboardView()
    {
        var card = new Border { Classes = { "panel" } };
        // Only row 3, which holds the scroller, is star-sized, so it takes the leftover height
        // while the header, rule, headings and own-place strip keep their natural size.
        var outer = new Grid { RowDefinitions = new RowDefinitions { new() { Height = GridLength.Auto }, new() { Height = GridLength.Auto }, new() { Height = GridLength.Auto }, new() { Height = new GridLength(1, GridUnitType.Star) }, new() { Height = GridLength.Auto } } };
        card.Child = outer;

        var header = new Grid();
        header.Children.Add(new TextBlock { Text = "SIRALAMA", Classes = { "heading" }, FontSize = 20 });
        // The caption shares the header grid's single cell with the right-aligned refresh button,
        // so the right margin keeps its text clear of the button.
        _season = new TextBlock { Classes = { "caption" }, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Avalonia.Thickness(0, 0, 110, 0) };
        Avalonia.Automation.AutomationProperties.SetAutomationId(_season, "LeaderboardSeason");
        header.Children.Add(_season);
        var refresh = new Button { Content = "Yenile", HorizontalAlignment = HorizontalAlignment.Right, Name = "LeaderboardRefresh" };
        _refresh = refresh;
        refresh.Click += (_, _) => RefreshRequested?.Invoke();
        header.Children.Add(refresh);
        outer.Children.Add(header);

        var rule = new Avalonia.Controls.Shapes.Rectangle { Height = 1, Fill = Palette.GoldLine, Margin = new Avalonia.Thickness(0, 10, 0, 8) };
        Grid.SetRow(rule, 1);
        outer.Children.Add(rule);

        // A null badge leaves the icon column empty, and header: true gives caption style with the
        // muted brush.
        var headRow = Row("#", null, "Oyuncu", "Lig", "Puan", header: true, mine: false);
        Grid.SetRow(headRow, 2);
        outer.Children.Add(headRow);

        _rows = new StackPanel { Name = "LeaderboardRows" };
        // The status line sits inside the scrolled body under the rows, so a long table pushes it
        // down rather than overlapping it.
        _status = new TextBlock { Classes = { "body" }, Margin = new Avalonia.Thickness(4, 12, 0, 0), Name = "LeaderboardStatus", TextWrapping = TextWrapping.Wrap };
        var body = new StackPanel();
        body.Children.Add(_rows);
        body.Children.Add(_status);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Focusable = false, Content = body };
        Grid.SetRow(scroll, 3);
        outer.Children.Add(scroll);

        _mine = new Border
        {
            BorderBrush = Palette.GoldLine, BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Margin = new Avalonia.Thickness(0, 8, 0, 0), Padding = new Avalonia.Thickness(0, 8, 0, 0), Name = "LeaderboardMine",
        };
        Grid.SetRow(_mine, 4);
        outer.Children.Add(_mine);

        Content = card;
    }

    /// <summary>A player's name asked for their profile; the shell opens it on the site.</summary>
    public event Action<string>? ProfileRequested;

    /// <summary>Rows drawn, for the smoke check.</summary>
    public int RowCount => _rows.Children.Count;

    public string StatusText => _status.Text ?? string.Empty;
    public string SeasonText => _season.Text ?? string.Empty;

    /// <summary>Rank, nickname, league, points and badge id of row <paramref name="index"/>.</summary>
    public (string Rank, string Nickname, string League, string Points, int Badge) RowAt(int index)
    {
        // Every entry in _rows is a Border around a Grid built by Row. An index outside the drawn
        // rows throws from the Children indexer.
        var row = (Grid)((Border)_rows.Children[index]).Child!;
        static string text(Grid grid, int column)
        {
            // The `is` pattern binds before `&&`, so a cell matches on both its column and its
            // type. In column 2 the match may be the profile Button, whose content is the name
            // TextBlock. First throws if a column has no such cell.
            var cell = grid.Children.First(child => Grid.GetColumn(child) == column && child is TextBlock or Button);
            var block = cell is Button { Content: TextBlock inner } ? inner : (TextBlock)cell;
            return block.Text ?? string.Empty;
        }
        // Column 1 holds the icon rather than text, so the badge id comes from the first Image
        // child's Tag, or 0 when there is none or the Tag is not an int.
        var icon = row.Children.OfType<Avalonia.Controls.Image>().FirstOrDefault();
        return (text(row, 0), text(row, 2), text(row, 3), text(row, 4), icon?.Tag is int id ? id : 0);
    }

    public void SetBusy(string text)
    {
        _refresh.IsEnabled = false;
        _status.Text = text;
        _status.Foreground = Palette.Ivory;
    }

    public void SetProblem(string text)
    {
        _refresh.IsEnabled = true;
        _status.Text = text;
        _status.Foreground = Palette.Warning;
    }

    public void Render(Leaderboard board, string myNickname)
    {
        _refresh.IsEnabled = true;
        // For example, a board with 250 placed players gives "<season>  ·  250 yerleşmiş oyuncu",
        // with invariant-culture digits.
        _season.Text = $"{board.Season}  ·  {board.Placed.ToString(CultureInfo.InvariantCulture)} yerleşmiş oyuncu";
        // Clearing first makes each Render replace the table instead of appending to it.
        _rows.Children.Clear();

        foreach (var entry in board.Top)
        {
            // The comparison is ordinal, so it is exact and case-sensitive. Every entry whose
            // nickname matches gets the own-row gold text and lighter background.
            var mine = string.Equals(entry.Nickname, myNickname, StringComparison.Ordinal);
            // Hidden entries get a null action, so their name stays plain text. Each closure
            // captures that iteration's own entry.
            _rows.Children.Add(Row(entry.Rank.ToString(CultureInfo.InvariantCulture), entry.Badge, entry.Nickname,
                SocialRanks.BadgeName(entry.Badge), entry.Ladder.ToString(CultureInfo.InvariantCulture), header: false, mine,
                entry.Hidden ? null : () => ProfileRequested?.Invoke(entry.Nickname)));
        }

        _status.Foreground = Palette.Muted;
        // This overwrites any busy or problem text from SetBusy or SetProblem and resets its
        // colour to muted.
        _status.Text = board.Top.Count == 0
            ? "Henüz yerleşmiş oyuncu yok. Beş dereceli Kurultay oynayan oyuncular burada yer alır."
            : "Puan: lig merdivenindeki toplam puan (her kademe 100 puan; Kağan 1200 ve üstü). Sıraya girme oyundan yapılır.";

        var me = board.Me;
        // With no own entry, the table still shows, but MineText and the strip are emptied so
        // nothing from an earlier Render remains.
        if (me is null)
        {
            MineText = string.Empty;
            _mine.Child = null;
            return;
        }

        // For example, a placed player with MyRank 12 and 1480 points reads "Sıran: 12  ·  name  ·
        // 1480 puan", with a dash when MyRank is null. An unplaced player with 3 of 5 games reads
        // "Yerleştirme 3/5: …".
        MineText = me.Placed
            ? $"Sıran: {(board.MyRank is { } rank ? rank.ToString(CultureInfo.InvariantCulture) : "—")}  ·  {me.Name}  ·  {me.Points.ToString(CultureInfo.InvariantCulture)} puan"
            : $"Yerleştirme {me.PlacementGames.ToString(CultureInfo.InvariantCulture)}/{me.PlacementTotal.ToString(CultureInfo.InvariantCulture)}: beş dereceli maçtan sonra sıralamaya girersin.";
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        // An unplaced player is shown the Unplaced badge rather than their own badge id.
        line.Children.Add(Badges.Element(me.Placed ? me.Badge : SocialRanks.Unplaced, 30));
        line.Children.Add(new TextBlock
        {
            Text = MineText, Classes = { "body" }, Margin = new Avalonia.Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        _mine.Child = line;
    }

    private Border Row(string rank, int? badge, string nickname, string league, string points, bool header, bool mine, Action? profile = null)
    {
        // The widths are 52 for rank, 38 for badge, star for name (the default width), 120 for
        // league and 80 for points. The headings and data rows share them, so the columns line up.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions { new() { Width = new GridLength(52) }, new() { Width = new GridLength(38) }, new(), new() { Width = new GridLength(120) }, new() { Width = new GridLength(80) } },
        };
        string style = header ? "caption" : "body";
        // Header text is muted, the signed-in player's rows are gold, and all others are ivory.
        var brush = Palette.Named(header ? "Muted" : mine ? "GoldLight" : "Ivory");
        // The local function captures grid, style and brush, adds the block to the grid in the
        // given column and returns it so the caller can still rework it.
        TextBlock Cell(string text, int column, HorizontalAlignment align = HorizontalAlignment.Left)
        {
            var block = new TextBlock
            {
                Text = text, Classes = { style }, Foreground = brush, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = align, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
            };
            Grid.SetColumn(block, column);
            grid.Children.Add(block);
            return block;
        }

        Cell(rank, 0);
        // This skips both a null badge (the header row) and zero or negative ids, leaving column 1
        // empty.
        if (badge is > 0)
        {
            var icon = Badges.Element(badge.Value, 26);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(icon, 1);
            grid.Children.Add(icon);
        }
        var name = Cell(nickname, 2);
        if (profile is not null)
        {
            // The name opens the player's public profile instead of plain text.
            grid.Children.Remove(name);
            name.TextDecorations = null;
            var link = new Button
            {
                Content = name,
                Classes = { "name-link" },
                Padding = new Avalonia.Thickness(0),
                Background = Avalonia.Media.Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                MinHeight = 0,
                Name = SocialView.Identifier("SiraProfil_" + nickname),
            };
            Avalonia.Automation.AutomationProperties.SetAutomationId(link, link.Name);
            Avalonia.Controls.ToolTip.SetTip(link, "Profilini sitede aç");
            link.Click += (_, _) => profile();
            Grid.SetColumn(link, 2);
            grid.Children.Add(link);
        }
        Cell(league, 3);
        Cell(points, 4, HorizontalAlignment.Right);

        // Header rows get no top padding and 4 bottom, data rows get 3 on both sides, and the own
        // row also gets the lighter panel background.
        return new Border
        {
            Child = grid,
            Padding = new Avalonia.Thickness(6, header ? 0 : 3, 10, header ? 4 : 3),
            Background = mine ? Palette.PanelLight : Avalonia.Media.Brushes.Transparent,
            CornerRadius = new Avalonia.CornerRadius(8),
        };
    }
}

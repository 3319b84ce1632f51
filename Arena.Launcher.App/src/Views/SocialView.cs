/*
 * Builds the friends panel and rebuilds it from the stored state on every change. Render,
 * SetPartyUnread and ShowBlocked each update a field and call Rebuild, which clears the scrolling
 * body and recreates every section and button. The connection snapshot, the link flag, the
 * blocked-list toggle and the party unread count are kept in fields, so each redraw shows all of
 * them. Every button, menu item and linked nickname raises an event: ids for hub actions, the
 * nickname for profiles. Rows and buttons get Name and automation ids built with Identifier from
 * the nickname, so a harness can find them after any rebuild.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Arena.Social;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Arena.Launcher.App.Views;

/// <summary>
/// The friends panel beside the page: the add box, the party with its leader, pending invitees and
/// lobby, incoming and outgoing requests, friends grouped by presence with their unread counts, and
/// the blocked list. Every action is raised as an event; the controller talks to the hub.
/// </summary>
public sealed class SocialView : UserControl
{
    /// <summary>
    /// Used only to sort nicknames inside a presence group; all counts shown are formatted with the
    /// invariant culture instead.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    private readonly TextBlock _summary;
    private readonly TextBox _nickname;
    private readonly Button _add;
    private readonly TextBlock _message;
    private readonly StackPanel _body;
    /// <summary>
    /// The last snapshot passed to Render. Rebuild reads it again when only a local toggle or the
    /// unread count changes, so those redraw without the hub.
    /// </summary>
    private SocialSnapshot? _snapshot;
    /// <summary>
    /// Act reads this when each button is created, so it must be set before Rebuild runs.
    /// </summary>
    private bool _interactive;
    private bool _blockedShown;
    /// <summary>
    /// Kept apart from the snapshot so the party chat badge survives a new Render.
    /// </summary>
    private int _partyUnread;

    public event Action<string>? AddRequested;
    public event Action<string>? AcceptRequested;
    public event Action<string>? DeclineRequested;
    public event Action<string>? CancelRequested;
    public event Action<string>? RemoveRequested;
    public event Action<string>? BlockRequested;
    public event Action<string>? UnblockRequested;
    public event Action<string>? InviteRequested;
    public event Action? PartyLeaveRequested;
    public event Action<string>? PartyKickRequested;
    public event Action<string>? PartyPromoteRequested;
    /// <summary>The friend's id whose conversation is to be opened.</summary>
    public event Action<string>? MessageRequested;
    public event Action? PartyChatRequested;
    /// <summary>A nickname whose public profile is to be opened on the site.</summary>
    public event Action<string>? ProfileRequested;

    public SocialView()
    {
        // Fixed width; nicknames are capped at 150 pixels in Person so rows fit beside their
        // buttons.
        Width = 330;
        var card = new Border { Classes = { "panel" } };
        // Title, rule, add box, result line and the scrolling body; only the body stretches.
        var outer = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*") };
        card.Child = outer;

        var header = new Grid();
        header.Children.Add(new TextBlock { Text = "ARKADAŞLAR", Classes = { "heading" }, FontSize = 20 });
        _summary = new TextBlock
        {
            Classes = { "caption" }, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom, Name = "SocialSummary",
        };
        header.Children.Add(_summary);
        outer.Children.Add(header);

        var rule = new Rectangle { Height = 1, Fill = Palette.GoldLine, Margin = new Thickness(0, 10, 0, 10) };
        Grid.SetRow(rule, 1);
        outer.Children.Add(rule);

        var add = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        _nickname = new TextBox
        {
            Classes = { "field" }, Watermark = "Takma adla arkadaş ekle", MaxLength = 32, FontSize = 13.5,
            Name = "SocialNickname", VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Enter takes the same path as the Ekle button; marking it handled stops the text box from
        // handling the key further.
        _nickname.KeyDown += (_, key) =>
        {
            if (key.Key != Key.Enter) return;
            key.Handled = true;
            Add();
        };
        add.Children.Add(_nickname);
        // Created while _interactive is still false, so it starts disabled; Rebuild sets its
        // IsEnabled afterwards because this button is never recreated.
        _add = Act("Ekle", "SocialAdd", Add, "primary");
        _add.Margin = new Thickness(8, 0, 0, 0);
        _add.Padding = new Thickness(16, 6, 16, 6);
        Grid.SetColumn(_add, 1);
        add.Children.Add(_add);
        Grid.SetRow(add, 2);
        outer.Children.Add(add);

        _message = new TextBlock
        {
            Classes = { "caption" }, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0),
            IsVisible = false, Name = "SocialMessage",
        };
        Grid.SetRow(_message, 3);
        outer.Children.Add(_message);

        _body = new StackPanel { Name = "SocialBody", Margin = new Thickness(0, 4, 10, 0) };
        var scroll = new ScrollViewer
        {
            Content = _body, Focusable = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(scroll, 4);
        outer.Children.Add(scroll);

        Content = card;
        // Must come after _add and _nickname are assigned, since Rebuild sets their IsEnabled;
        // with null it shows the connecting note.
        Render(null);
    }

    /// <summary>The line under the add box, for the harness.</summary>
    public string MessageText => _message.Text ?? string.Empty;

    /// <summary>
    /// A control name made from any text: letters, digits and '_' stay, every other character
    /// becomes '_' ("istek-1f" → "istek_1f", "Bilge_Kağan" stays as it is).
    /// </summary>
    public static string Identifier(string text)
    {
        // One output character per input character, so the length never changes; letters such as
        // "ğ" count as letters and stay.
        var name = new StringBuilder(text.Length);
        foreach (var ch in text)
            name.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return name.ToString();
    }

    /// <summary>Draws the panel from a snapshot; null while not connected. Without
    /// <paramref name="interactive"/> (the link is down) the hub's actions are disabled.</summary>
    public void Render(SocialSnapshot? snapshot, bool interactive = false)
    {
        // Both fields are stored before Rebuild, because Act reads _interactive while the new
        // buttons are made.
        _snapshot = snapshot;
        _interactive = interactive;
        Rebuild();
    }

    public void SetMessage(string text, bool problem = false)
    {
        _message.Text = text;
        _message.Foreground = problem ? Palette.Warning : Palette.Muted;
        // An empty text hides the line entirely instead of leaving an empty row.
        _message.IsVisible = text.Length > 0;
    }

    /// <summary>Unread party lines, shown on the party chat button; kept across renders.</summary>
    public void SetPartyUnread(int count)
    {
        // A negative count is treated as 0, which hides the badge.
        _partyUnread = Math.Max(0, count);
        Rebuild();
    }

    public void FillNickname(string text) => _nickname.Text = text;

    /// <summary>Opens or folds the blocked list.</summary>
    public void ShowBlocked(bool show)
    {
        _blockedShown = show;
        Rebuild();
    }

    private void Add()
    {
        // The trimmed nickname is raised as entered; the box is not cleared here.
        var nickname = (_nickname.Text ?? string.Empty).Trim();
        if (nickname.Length == 0)
        {
            // Nothing is raised for an empty or all-space entry, only the warning line.
            SetMessage("Eklemek için arkadaşının takma adını yaz.", true);
            return;
        }
        AddRequested?.Invoke(nickname);
    }

    private void Rebuild()
    {
        // Everything in the body is recreated, so each old button and its handler goes away with
        // each redraw.
        _body.Children.Clear();
        _nickname.IsEnabled = _interactive;
        _add.IsEnabled = _interactive;
        var snapshot = _snapshot;
        if (snapshot is null)
        {
            // Not connected: no summary and only the connecting note; no section is drawn.
            _summary.Text = string.Empty;
            _body.Children.Add(Note("Arkadaş sunucusuna bağlanılıyor…", "SocialState"));
            return;
        }

        // Every status except Offline counts, including Away. With 3 of 5 friends not offline and
        // MaxFriends 100 the summary reads "3 çevrimiçi  ·  5/100".
        var online = snapshot.Friends.Count(friend => friend.Status != SocialStatus.Offline);
        _summary.Text = $"{online.ToString(CultureInfo.InvariantCulture)} çevrimiçi  ·  {snapshot.Friends.Count.ToString(CultureInfo.InvariantCulture)}/{snapshot.MaxFriends.ToString(CultureInfo.InvariantCulture)}";
        // A snapshot drawn while the link is down is still shown in full under this warning; its
        // hub buttons come out disabled through Act.
        if (!_interactive)
        {
            var state = Note("Bağlantı yok; yeniden bağlanılıyor…", "SocialState");
            state.Foreground = Palette.Warning;
            _body.Children.Add(state);
        }

        // The party section, when there is one, is drawn first, above requests.
        if (snapshot.Party is { } party)
            RenderParty(snapshot, party);

        if (snapshot.Incoming.Count > 0)
        {
            _body.Children.Add(Section("GELEN İSTEKLER", snapshot.Incoming.Count));
            foreach (var request in snapshot.Incoming)
                _body.Children.Add(Row("Incoming_" + Identifier(request.Nickname), Person(request.Nickname, null, "arkadaşlık isteği gönderdi", true),
                    Act("Kabul et", "Accept_" + Identifier(request.Nickname), () => AcceptRequested?.Invoke(request.Id), "primary"),
                    Act("Reddet", "Decline_" + Identifier(request.Nickname), () => DeclineRequested?.Invoke(request.Id))));
        }
        if (snapshot.Outgoing.Count > 0)
        {
            _body.Children.Add(Section("GÖNDERİLEN İSTEKLER", snapshot.Outgoing.Count));
            foreach (var request in snapshot.Outgoing)
                _body.Children.Add(Row("Outgoing_" + Identifier(request.Nickname), Person(request.Nickname, null, "yanıt bekleniyor", true),
                    Act("Geri al", "Cancel_" + Identifier(request.Nickname), () => CancelRequested?.Invoke(request.Id))));
        }

        // The blocked list sits above the friends, so opening it shows it without scrolling.
        if (snapshot.Blocked.Count > 0)
        {
            // The arrow shows the state: "▾" when open, "▸" when folded, followed by the count,
            // e.g. "▸ Engellenenler (2)".
            var toggle = Act((_blockedShown ? "▾ " : "▸ ") + "Engellenenler (" + snapshot.Blocked.Count.ToString(CultureInfo.InvariantCulture) + ")",
                "BlockedToggle", () => ShowBlocked(!_blockedShown), "link");
            // Folding the list needs no connection.
            toggle.IsEnabled = true;
            // The negative left margin offsets the link button's own padding.
            toggle.Margin = new Thickness(-4, 14, 0, 2);
            _body.Children.Add(toggle);
            if (_blockedShown)
                foreach (var person in snapshot.Blocked)
                    _body.Children.Add(Row("Blocked_" + Identifier(person.Nickname), Person(person.Nickname, null, "engelli", false),
                        Act("Engeli kaldır", "Unblock_" + Identifier(person.Nickname), () => UnblockRequested?.Invoke(person.Id))));
        }

        // Friends are always drawn last, below the blocked list.
        RenderFriends(snapshot);
    }

    private void RenderParty(SocialSnapshot snapshot, SocialParty party)
    {
        // The count is shown against capacity, e.g. 3 members of 5 gives "PARTİ  ·  3/5".
        _body.Children.Add(Section("PARTİ", party.Members.Count, party.Capacity));
        if (party.Lobby is { } lobby)
        {
            // The team size appears on both sides, so 3 gives "3v3".
            var size = lobby.TeamSize.ToString(CultureInfo.InvariantCulture);
            var line = Note($"Kurultay lobisi açık: {size}v{size}  ·  kod {lobby.Code}", "PartyLobby");
            line.Foreground = Palette.GoldLight;
            _body.Children.Add(line);
        }
        // Promote and kick are offered only when the local player leads, and never on their own
        // row.
        var leading = snapshot.IsLeader;
        foreach (var member in party.Members)
        {
            var self = member.Id == snapshot.Self.Id;
            var leader = member.Id == party.LeaderId;
            // The local player's nickname gets " (sen)" and is not a profile link; the leader's
            // row gets the LİDER chip.
            var who = Person(member.Nickname + (self ? " (sen)" : string.Empty), member.Status, SocialText.Status(member.Status), !self,
                leader ? Chip("LİDER", Palette.Gold, "PartyLeader") : null);
            _body.Children.Add(leading && !self
                ? Row("Member_" + Identifier(member.Nickname), who,
                    Act("Lider yap", "Promote_" + Identifier(member.Nickname), () => PartyPromoteRequested?.Invoke(member.Id)),
                    Act("Çıkar", "Kick_" + Identifier(member.Nickname), () => PartyKickRequested?.Invoke(member.Id), "danger"))
                : Row("Member_" + Identifier(member.Nickname), who));
        }
        // Pending invitees get no presence dot, no link and no actions.
        foreach (var person in party.Pending)
            _body.Children.Add(Row("Pending_" + Identifier(person.Nickname), Person(person.Nickname, null, "davet edildi, yanıt bekleniyor", false)));

        var chat = Act("Parti sohbeti", "PartyChat", () => PartyChatRequested?.Invoke(), "primary");
        // Unlike hub actions, party chat stays usable while the link is down.
        chat.IsEnabled = true;
        if (_partyUnread > 0)
            chat.Content = Labelled("Parti sohbeti", Chip(_partyUnread.ToString(CultureInfo.InvariantCulture), Palette.Ember, "PartyUnread"));
        var leave = Act("Partiden ayrıl", "PartyLeave", () => PartyLeaveRequested?.Invoke(), "ghost");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        actions.Children.Add(chat);
        // Set here rather than in Row, since these two buttons sit in their own horizontal panel.
        leave.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(leave);
        _body.Children.Add(actions);
    }

    private void RenderFriends(SocialSnapshot snapshot)
    {
        _body.Children.Add(Section("ARKADAŞ LİSTESİ", snapshot.Friends.Count));
        // An empty list still shows its section header, followed by a hint.
        if (snapshot.Friends.Count == 0)
        {
            _body.Children.Add(Note("Henüz arkadaşın yok. Yukarıya takma adını yazıp istek gönder.", "FriendsEmpty"));
            return;
        }
        var party = snapshot.Party;
        // Presence groups, the busiest first; inside a group by nickname as a Turkish reader sorts.
        foreach (var (title, group) in new[] { ("OYUNDA", 0), ("ÇEVRİMİÇİ", 1), ("ÇEVRİMDIŞI", 2) })
        {
            // Each group filters the whole list again; the comparer ignores case under Turkish
            // rules.
            var friends = snapshot.Friends.Where(friend => Group(friend.Status) == group)
                .OrderBy(friend => friend.Nickname, StringComparer.Create(Turkish, true)).ToList();
            if (friends.Count == 0) continue;
            var head = Note(title + " · " + friends.Count.ToString(CultureInfo.InvariantCulture), "Group_" + group.ToString(CultureInfo.InvariantCulture));
            head.FontSize = 11.5;
            head.Margin = new Thickness(0, 8, 0, 2);
            _body.Children.Add(head);
            foreach (var friend in friends)
            {
                var key = Identifier(friend.Nickname);
                // The badge appears only when the chat reports at least one unread line from this
                // friend.
                var unread = snapshot.Chat.UnreadFrom(friend.Id);
                var who = Person(friend.Nickname, friend.Status, SocialText.Status(friend.Status), true,
                    unread > 0 ? Chip(unread.ToString(CultureInfo.InvariantCulture), Palette.Ember, "Unread_" + key) : null);
                var message = Act("Mesaj", "Message_" + key, () => MessageRequested?.Invoke(friend.Id));
                // Opening a conversation stays possible while the link is down.
                message.IsEnabled = true;
                // A friend already in the party or already invited is not offered another invite;
                // with no party every friend counts as outside it.
                var inParty = party is not null && (party.IsMember(friend.Id) || party.Pending.Any(person => person.Id == friend.Id));
                // The button's own action does nothing; clicking it opens the flyout. Being made
                // by Act, it is disabled while the link is down, and so is its menu.
                var more = Act("⋯", "More_" + key, () => { });
                more.Flyout = new MenuFlyout
                {
                    ItemsSource = new[]
                    {
                        Item("Profilini aç", "Profile_" + key, () => ProfileRequested?.Invoke(friend.Nickname)),
                        Item("Arkadaşlıktan çıkar", "Remove_" + key, () => RemoveRequested?.Invoke(friend.Id)),
                        Item("Engelle", "Block_" + key, () => BlockRequested?.Invoke(friend.Id)),
                    },
                };
                // Invite appears only for friends who are not offline and not already in or
                // invited to the party.
                _body.Children.Add(friend.Status != SocialStatus.Offline && !inParty
                    ? Row("Friend_" + key, who, message, Act("Davet", "Invite_" + key, () => InviteRequested?.Invoke(friend.Id)), more)
                    : Row("Friend_" + key, who, message, more));
            }
        }
    }

    /// <summary>0: in the game, 1: about, 2: away from everything.</summary>
    private static int Group(SocialStatus status) => status switch
    {
        SocialStatus.InGame or SocialStatus.InQueue or SocialStatus.InLobby or SocialStatus.InMatch => 0,
        SocialStatus.Offline => 2,
        _ => 1,
    };

    /// <summary>
    /// Statuses without their own case, such as in game, in queue, in lobby or in match, fall
    /// through to the ember colour.
    /// </summary>
    private static IBrush Dot(SocialStatus status) => status switch
    {
        SocialStatus.Online => Palette.Success,
        SocialStatus.Away => Palette.Muted,
        SocialStatus.InParty => Palette.Gold,
        SocialStatus.Offline => Palette.Disabled,
        _ => Palette.Ember,
    };

    private static TextBlock Section(string title, int count, int? capacity = null)
    {
        // Without a capacity only the count appears, e.g. "GELEN İSTEKLER  ·  2".
        var text = title + "  ·  " + count.ToString(CultureInfo.InvariantCulture)
                   + (capacity is { } most ? "/" + most.ToString(CultureInfo.InvariantCulture) : string.Empty);
        return new TextBlock
        {
            Text = text, Classes = { "label" }, FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Foreground = Palette.GoldLight, Margin = new Thickness(0, 14, 0, 4),
        };
    }

    /// <summary>
    /// Notes are named so the harness can find state lines and group headers.
    /// </summary>
    private static TextBlock Note(string text, string name) => new()
    {
        Text = text, Classes = { "caption" }, FontSize = 12.5, Foreground = Palette.Muted,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2), Name = name,
    };

    /// <summary>
    /// A small rounded badge used for the leader mark and unread counts.
    /// </summary>
    private static Border Chip(string text, IBrush fill, string name) => new()
    {
        Background = fill, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 1),
        Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Name = name,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Palette.OnGold },
    };

    /// <summary>
    /// Lets a button's content hold both its text and a chip.
    /// </summary>
    private static StackPanel Labelled(string text, Control chip)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(chip);
        return panel;
    }

    /// <summary>A dot for the presence (none for requests and the blocked), the nickname, a chip
    /// beside it and a caption under it. A linked nickname opens the profile.</summary>
    private Control Person(string nickname, SocialStatus? status, string caption, bool link, Control? chip = null)
    {
        // The dot sits in the first column only when a presence is given; requests and blocked
        // entries leave it empty.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        if (status is { } presence)
            grid.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = Dot(presence), Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center });
        var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(lines, 1);
        grid.Children.Add(lines);

        var top = new StackPanel { Orientation = Orientation.Horizontal };
        // Offline friends are greyed; long nicknames are trimmed with an ellipsis at 150 pixels.
        var name = new TextBlock
        {
            Text = nickname, Classes = { "body" }, FontSize = 14, FontWeight = FontWeight.SemiBold,
            Foreground = status == SocialStatus.Offline ? Palette.Muted : Palette.Ivory,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, MaxWidth = 150,
        };
        if (link)
        {
            // The linked nickname is a borderless button so it looks like text but can be clicked.
            var button = new Button
            {
                Content = name, Classes = { "name-link" }, Padding = new Thickness(0), MinHeight = 0,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand), Name = "Profil_" + Identifier(nickname),
            };
            AutomationProperties.SetAutomationId(button, button.Name);
            ToolTip.SetTip(button, "Profilini sitede aç");
            // The event carries the nickname, not an id.
            button.Click += (_, _) => ProfileRequested?.Invoke(nickname);
            top.Children.Add(button);
        }
        else
        {
            top.Children.Add(name);
        }
        if (chip is not null) top.Children.Add(chip);
        lines.Children.Add(top);
        lines.Children.Add(new TextBlock
        {
            Text = caption, Classes = { "caption" }, FontSize = 11.5, Foreground = Palette.Muted,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        });
        return grid;
    }

    private static Border Row(string name, Control main, params Control[] actions)
    {
        // One star column for the main content, then one Auto column per action; two actions give
        // "*,Auto,Auto".
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*") };
        grid.Children.Add(main);
        for (var i = 0; i < actions.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // Any left margin set earlier on an action is replaced here with 6.
            actions[i].Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(actions[i], i + 1);
            grid.Children.Add(actions[i]);
        }
        return new Border { Child = grid, Padding = new Thickness(6, 4, 4, 4), CornerRadius = new CornerRadius(8), Name = name };
    }

    /// <summary>A button for a hub action: disabled while the link is down.</summary>
    private Button Act(string text, string name, Action action, string? style = null)
    {
        // Enabled state is fixed at creation from _interactive; a change of link state needs a
        // Rebuild to reach existing buttons.
        var button = new Button
        {
            Content = text, Name = name, FontSize = 12.5, Padding = new Thickness(10, 4, 10, 4), MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center, IsEnabled = _interactive,
        };
        // Style names such as "primary", "danger", "ghost" or "link" become classes on the button.
        if (style is not null) button.Classes.Add(style);
        AutomationProperties.SetAutomationId(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    private static MenuItem Item(string text, string name, Action action)
    {
        // Menu items are not tied to _interactive; they are reachable only through their button.
        var item = new MenuItem { Header = text, Name = name };
        AutomationProperties.SetAutomationId(item, name);
        item.Click += (_, _) => action();
        return item;
    }
}

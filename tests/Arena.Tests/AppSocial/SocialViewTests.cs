/*
 * Tests SocialView on its own, with no controller or hub, by rendering fixed snapshots from
 * SocialSamples and clicking its controls. The internal static helpers Find, Has, Click and Menu
 * look up controls by Name in the logical tree and are shared with ControllerSocialTests through a
 * using static directive. Every row and button name is a fixed prefix plus SocialView.Identifier
 * of a nickname or key, so tests address the same control a player would pick. Events the view
 * raises are collected in lists or locals and compared with the sample snapshot's ids.
 */
using Arena.Launcher.App;
using Arena.Launcher.App.Views;
using Arena.Social;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;

namespace Arena.Tests.AppSocial;

public class SocialViewTests
{
    /// <summary>
    /// Returns the first logical descendant of type T with this exact name, and fails the test with
    /// the name when there is none.
    /// </summary>
    internal static T Find<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().FirstOrDefault(control => control.Name == name)
        ?? throw new Xunit.Sdk.XunitException("yok: " + name);

    /// <summary>
    /// Like Find but matches any control type and only reports whether one exists.
    /// </summary>
    internal static bool Has(Control root, string name) =>
        root.GetLogicalDescendants().OfType<Control>().Any(control => control.Name == name);

    /// <summary>Clicks as a player could: only an enabled, visible button.</summary>
    internal static void Click(Control root, string name)
    {
        var button = Find<Button>(root, name);
        // IsEffectivelyEnabled also reflects disabled ancestors, so a button inside a disabled
        // panel counts as not clickable.
        Assert.True(button.IsEffectivelyEnabled && button.IsVisible, name + " tıklanamaz");
        // Raises the Click routed event directly, without any pointer input.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Picks an entry of a friend's "⋯" menu.</summary>
    internal static void Menu(Control root, string nickname, string entry)
    {
        var more = Find<Button>(root, "More_" + SocialView.Identifier(nickname));
        Assert.True(more.IsEffectivelyEnabled);
        // The entries are taken from the button's MenuFlyout; Single fails when none or more than
        // one entry has the name.
        var item = ((MenuFlyout)more.Flyout!).Items.OfType<MenuItem>().Single(item => item.Name == entry + "_" + SocialView.Identifier(nickname));
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>
    /// Names of Border rows starting with the prefix, in tree order, with the prefix cut off:
    /// "Friend_Çolpan" gives "Çolpan".
    /// </summary>
    private static string[] Rows(SocialView view, string prefix) => view.GetLogicalDescendants().OfType<Border>()
        .Where(row => row.Name?.StartsWith(prefix, StringComparison.Ordinal) == true).Select(row => row.Name![prefix.Length..]).ToArray();

    [Fact]
    public void Identifier_keeps_letters_and_digits_and_replaces_the_rest()
    {
        // Hyphens become underscores.
        Assert.Equal("istek_00000000_0000_4000", SocialView.Identifier("istek-00000000-0000-4000"));
        // Letters outside ASCII, digits and underscores are kept.
        Assert.Equal("Bilge_Kağan", SocialView.Identifier("Bilge_Kağan"));
    }

    [AvaloniaFact]
    public void Friends_are_grouped_by_presence_and_sorted_the_Turkish_way()
    {
        var view = new SocialView();
        var snapshot = SocialSamples.Mixed();
        // Friends[4] is the friend whose badge is checked as Unread_Ay_Tekin below.
        snapshot.Chat.Unread[snapshot.Friends[4].Id] = 3;
        view.Render(snapshot, interactive: true);

        // In game first, then about, then offline; "Ç" after "C", "İ" before "K".
        Assert.Equal(new[] { "Demirkazık", "Asena_Kurt", "Ay_Tekin", "Börü_Han", "Çolpan", "İlteriş", "Kayra", "Umay_16karakter_" },
            Rows(view, "Friend_"));
        Assert.Equal(new[] { "OYUNDA · 1", "ÇEVRİMİÇİ · 4", "ÇEVRİMDIŞI · 3" },
            new[] { "Group_0", "Group_1", "Group_2" }.Select(name => Find<TextBlock>(view, name).Text));
        // 5 online is the one friend in game plus the four online ones.
        Assert.StartsWith("5 çevrimiçi", Find<TextBlock>(view, "SocialSummary").Text);
        // Unread lines show beside the friend who sent them, nowhere else.
        Assert.Equal("3", ((TextBlock)Find<Border>(view, "Unread_Ay_Tekin").Child!).Text);
        Assert.False(Has(view, "Unread_Börü_Han"));
        // Offline friends can't be invited; a message still reaches them later.
        Assert.True(Has(view, "Invite_Börü_Han"));
        Assert.False(Has(view, "Invite_Kayra"));
        Assert.True(Find<Button>(view, "Message_Kayra").IsEnabled);
    }

    [AvaloniaFact]
    public void A_dropped_link_disables_the_hub_actions_but_not_the_conversations()
    {
        var view = new SocialView();
        // The state line exists before any snapshot is rendered.
        Assert.True(Has(view, "SocialState"));
        // interactive: false renders the snapshot as with a dropped hub link.
        view.Render(SocialSamples.Party(leader: true), interactive: false);

        Assert.False(Find<Button>(view, "SocialAdd").IsEnabled);
        Assert.False(Find<Button>(view, "Invite_Demirkazık").IsEnabled);
        Assert.False(Find<Button>(view, "More_Kayra").IsEnabled);
        Assert.False(Find<Button>(view, "PartyLeave").IsEnabled);
        Assert.True(Find<Button>(view, "Message_Kayra").IsEnabled);
        Assert.True(Find<Button>(view, "PartyChat").IsEnabled);
        Assert.Equal("Bağlantı yok; yeniden bağlanılıyor…", Find<TextBlock>(view, "SocialState").Text);
    }

    [AvaloniaFact]
    public void The_party_shows_leader_pending_and_lobby_and_only_the_leader_manages_it()
    {
        var view = new SocialView();
        string? kicked = null, promoted = null;
        view.PartyKickRequested += id => kicked = id;
        view.PartyPromoteRequested += id => promoted = id;
        var led = SocialSamples.Party(leader: true);
        view.Render(led, interactive: true);

        // The first member has no Kick button: the leader cannot kick itself.
        Assert.Equal(new[] { "Boz_Kurt", "Çolpan", "Börü_Han" }, Rows(view, "Member_"));
        Assert.Equal(new[] { "Ay_Tekin" }, Rows(view, "Pending_"));
        Assert.False(Has(view, "Kick_Boz_Kurt"));
        Click(view, "Kick_Börü_Han");
        Click(view, "Promote_Çolpan");
        // The kick and promote events carry account ids, not nicknames.
        Assert.Equal((led.Friends[3].Id, led.Friends[1].Id), (kicked, promoted));
        // Party members and invitees aren't offered another invite.
        Assert.False(Has(view, "Invite_Çolpan") || Has(view, "Invite_Ay_Tekin"));

        // The unread badge survives a new snapshot; a member sees no kick or promote.
        view.SetPartyUnread(4);
        view.Render(SocialSamples.Party(leader: false, lobby: true), interactive: true);
        Assert.Equal("4", ((TextBlock)Find<Border>(view, "PartyUnread").Child!).Text);
        Assert.False(Has(view, "Kick_Börü_Han") || Has(view, "Promote_Börü_Han"));
        Assert.Contains("2v2", Find<TextBlock>(view, "PartyLobby").Text);
        Assert.Contains("KRLT42", Find<TextBlock>(view, "PartyLobby").Text);
        // A count of zero removes the badge.
        view.SetPartyUnread(0);
        Assert.False(Has(view, "PartyUnread"));
    }

    [AvaloniaFact]
    public void Requests_and_the_folded_blocked_list_raise_the_ids()
    {
        var view = new SocialView();
        var raised = new List<string>();
        view.AcceptRequested += id => raised.Add("accept " + id);
        view.DeclineRequested += id => raised.Add("decline " + id);
        view.CancelRequested += id => raised.Add("cancel " + id);
        view.UnblockRequested += id => raised.Add("unblock " + id);
        view.RemoveRequested += id => raised.Add("remove " + id);
        view.ProfileRequested += nick => raised.Add("profile " + nick);
        var snapshot = SocialSamples.Requests();
        view.Render(snapshot, interactive: true);

        Click(view, "Accept_Tonyukuk");
        Click(view, "Decline_Gök_Börü");
        Click(view, "Cancel_Bilge_Kağan");
        // The blocked list starts folded, so its Unblock button is absent until the toggle is
        // clicked.
        Assert.False(Has(view, "Unblock_Yaramaz_42"));
        Click(view, "BlockedToggle");
        Click(view, "Unblock_Yaramaz_42");
        Menu(view, "Kayra", "Remove");
        // The profile event carries the nickname rather than an id.
        Click(view, "Profil_Kayra");
        // The events are expected in the order the controls were clicked.
        Assert.Equal(new[]
        {
            "accept " + snapshot.Incoming[0].Id, "decline " + snapshot.Incoming[1].Id, "cancel " + snapshot.Outgoing[0].Id,
            "unblock " + snapshot.Blocked[0].Id, "remove " + snapshot.Friends[6].Id, "profile Kayra",
        }, raised);
    }

    [AvaloniaFact]
    public void The_add_box_sends_the_trimmed_nickname_and_refuses_an_empty_one()
    {
        // The view is hosted in a shown window because key presses are sent through the window.
        var window = new Window { Content = new SocialView() };
        window.Show();
        var view = (SocialView)window.Content!;
        var asked = new List<string>();
        view.AddRequested += asked.Add;
        view.Render(SocialSamples.Mixed(), interactive: true);

        Click(view, "SocialAdd");
        // An empty box raises no event and only sets the hint message.
        Assert.Empty(asked);
        Assert.Equal("Eklemek için arkadaşının takma adını yaz.", view.MessageText);

        view.FillNickname("  Bilge_Kağan ");
        var box = Find<TextBox>(view, "SocialNickname");
        box.Focus();
        // Enter in the focused box submits the way the add button does, and the surrounding spaces
        // are trimmed.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(new[] { "Bilge_Kağan" }, asked);
    }
}

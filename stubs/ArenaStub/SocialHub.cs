// Stand-in for the game's social hub (a game's server, plain, in memory) on ASP.NET Core's own
// SignalR server, JSON protocol, at /hubs/social, taking the account's access token (access_token
// query or Bearer header). Friends and presence, requests, blocks, a party with pending invitees
// and lobby, expiring invites, DMs and party chat with unread counts and history pages. Method
// names and arguments are those SocialClient invokes; each answers {ok, code, message, data}.
// The game's calls: a queue that never finds a match (matchmaking is a game server's), reports
// kept in memory, one game settings document per account with a revision.
// After a change "snapshot" (the shape SocialLoopback.ToJson writes) goes to every account
// concerned, "chat" for each new line, "presence" when an account's status changes, "settings"
// to an account's connections when its game settings change.
using System.Globalization;
using System.Text.Json;
using Arena.Social;
using Microsoft.AspNetCore.SignalR;

namespace ArenaStub;

public sealed class Party
{
    public string LeaderId = string.Empty;
    public readonly List<string> Members = [];
    public SocialPartyLobby? Lobby;
}

public sealed class Invite
{
    public string Id = string.Empty;
    public string FromId = string.Empty;
    public string ToId = string.Empty;
    public Party Party = new();
    public DateTimeOffset Expires;
}

public sealed record Reply(bool Ok, string Code, string Message, object? Data = null);

/// <summary>A report of a player (Subject: nickname) or a chat line (Subject: message id).</summary>
public sealed record Report(string By, string Kind, string Subject, string Reason, DateTimeOffset At);

public sealed partial class StubState
{
    public const int MaxFriends = 200;
    public const int PartyCapacity = 6;

    sealed class Link(string accountId, bool game, HubCallerContext context)
    {
        public readonly string AccountId = accountId;
        public readonly bool Game = game;
        public readonly HubCallerContext Context = context;
        public string Activity = string.Empty;
    }

    readonly Dictionary<string, Link> _links = new(StringComparer.Ordinal);
    readonly List<Invite> _invites = [];
    readonly Dictionary<string, List<SocialChatMessage>> _dms = new(StringComparer.Ordinal);
    readonly Dictionary<string, SocialQueue> _queues = new(StringComparer.Ordinal);
    readonly Dictionary<string, SocialGameSettings> _settings = new(StringComparer.Ordinal);
    public readonly List<Report> Reports = [];
    long _serial;

    static Reply Ok(string message = "", object? data = null) => new(true, string.Empty, message, data);
    public static Reply Fail(string code, string message) => new(false, code, message);
    public static Reply NoMatch() => Fail("no_match", "Bulunmuş bir maç yok.");

    Account? AccountOf(string? id) => id is null ? null : Accounts.GetValueOrDefault(id);
    static SocialPerson Person(Account a) => new() { Id = a.Id, Nickname = a.Nickname };
    static string Key(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
    IEnumerable<Invite> PendingOf(Party party) => _invites.Where(i => i.Party == party);

    /// <summary>A game session on the hub, or the activity a link set, decides the status.</summary>
    SocialStatus StatusOf(string id)
    {
        var activities = _links.Values.Where(l => l.AccountId == id)
            .Select(l => l.Activity.Length > 0 ? l.Activity : l.Game ? SocialNames.Game : string.Empty).ToList();
        if (activities.Count == 0) return SocialStatus.Offline;
        return activities.Contains(SocialNames.Match) ? SocialStatus.InMatch
            : _queues.GetValueOrDefault(id)?.InQueue == true ? SocialStatus.InQueue
            : activities.Contains(SocialNames.Lobby) ? SocialStatus.InLobby
            : activities.Contains(SocialNames.Game) ? SocialStatus.InGame : SocialStatus.Online;
    }

    SocialFriend Friend(Account a) => new()
    {
        Id = a.Id, Nickname = a.Nickname, Status = StatusOf(a.Id), Badge = a.Trio.Badge, Badge2v2 = a.Duo.Badge,
    };

    SocialRequest Request(Account a, DateTimeOffset at) => new() { Id = a.Id, Nickname = a.Nickname, At = SocialHub.Iso(at) };

    public SocialSnapshot Snapshot(Account a)
    {
        var snapshot = new SocialSnapshot
        {
            Self = Person(a), Status = StatusOf(a.Id), MaxFriends = MaxFriends,
            GameConnected = _links.Values.Any(l => l.AccountId == a.Id && l.Game),
            Rank = a.Trio.ToRank(), Rank2v2 = a.Duo.ToRank(), Queue = _queues.GetValueOrDefault(a.Id) ?? new(),
        };
        snapshot.Friends.AddRange(a.Friends.Select(AccountOf).OfType<Account>().OrderBy(f => f.Nickname, StringComparer.Ordinal).Select(Friend));
        snapshot.Incoming.AddRange(Accounts.Values.Where(o => o.Outgoing.ContainsKey(a.Id)).Select(o => Request(o, o.Outgoing[a.Id])));
        snapshot.Outgoing.AddRange(a.Outgoing.Where(e => Accounts.ContainsKey(e.Key)).Select(e => Request(Accounts[e.Key], e.Value)));
        snapshot.Blocked.AddRange(a.Blocked.Select(AccountOf).OfType<Account>().Select(Person));
        if (a.Party is { } party)
        {
            snapshot.Party = new SocialParty { LeaderId = party.LeaderId, Lobby = party.Lobby, Capacity = PartyCapacity };
            snapshot.Party.Members.AddRange(party.Members.Select(AccountOf).OfType<Account>().Select(Friend));
            snapshot.Party.Pending.AddRange(PendingOf(party).Select(i => AccountOf(i.ToId)).OfType<Account>().Select(Person));
        }
        foreach (var invite in _invites.Where(i => i.ToId == a.Id && Accounts.ContainsKey(i.FromId)))
            snapshot.Invites.Add(new SocialInvite
            {
                InviteId = invite.Id, From = Person(Accounts[invite.FromId]), PartySize = invite.Party.Members.Count,
                ExpiresIn = Math.Max(0, (int)Math.Ceiling((invite.Expires - Now).TotalSeconds)),
            });
        foreach (var entry in a.Unread) snapshot.Chat.Unread[entry.Key] = entry.Value;
        snapshot.Chat.Filter = a.Filter;
        snapshot.Chat.Muted.AddRange(a.Muted);
        return snapshot;
    }

    /// <summary>The accounts and everyone in their parties, invitees included.</summary>
    HashSet<string> Around(params string[] ids)
    {
        var set = new HashSet<string>(ids, StringComparer.Ordinal);
        foreach (var id in ids)
            if (AccountOf(id)?.Party is { } party)
            {
                set.UnionWith(party.Members);
                set.UnionWith(PendingOf(party).Select(i => i.ToId));
            }
        return set;
    }

    public async Task PushAsync(IEnumerable<string> ids)
    {
        foreach (var id in ids.Distinct().ToList())
            if (Accounts.TryGetValue(id, out var account))
                await hub.Clients.Group(id).SendAsync("snapshot",
                    JsonDocument.Parse(SocialLoopback.ToJson(Snapshot(account))).RootElement);
    }

    async Task PresenceAsync(Account a)
    {
        var watchers = a.Friends.Concat(a.Party?.Members ?? []).Where(id => id != a.Id).Distinct().ToList();
        await hub.Clients.Groups(watchers).SendAsync("presence",
            new { id = a.Id, status = SocialLoopback.StatusName(StatusOf(a.Id)) });
    }

    public async Task ConnectAsync(HubCallerContext context, Session session)
    {
        var account = Accounts[session.AccountId];
        var before = StatusOf(account.Id);
        _links[context.ConnectionId] = new Link(account.Id, session.Game, context);
        if (StatusOf(account.Id) != before) await PresenceAsync(account);
        await PushAsync([account.Id]);
    }

    public async Task DisconnectAsync(string connectionId)
    {
        if (!_links.TryGetValue(connectionId, out var link)) return;
        var before = StatusOf(link.AccountId);
        _links.Remove(connectionId);
        if (AccountOf(link.AccountId) is not { } account) return;
        // Nobody searches offline: the last connection going takes the account out of the queue.
        if (StatusOf(account.Id) == SocialStatus.Offline && _queues.GetValueOrDefault(account.Id) is { } queue) queue.State = "idle";
        if (StatusOf(account.Id) != before) await PresenceAsync(account);
        await PushAsync([account.Id]);
    }

    public async Task<Reply> SetActivityAsync(Account me, string connectionId, string activity)
    {
        var before = StatusOf(me.Id);
        if (_links.TryGetValue(connectionId, out var link)) link.Activity = activity ?? string.Empty;
        if (StatusOf(me.Id) == before) return Ok();
        await PresenceAsync(me);
        await PushAsync([me.Id]);
        return Ok();
    }

    public async Task RemoveAccountAsync(Account account)
    {
        var concerned = Around(account.Id);
        concerned.UnionWith(account.Friends);
        concerned.UnionWith(account.Outgoing.Keys);
        concerned.UnionWith(Accounts.Values.Where(o => o.Outgoing.ContainsKey(account.Id)).Select(o => o.Id));
        concerned.UnionWith(_invites.Where(i => i.FromId == account.Id).Select(i => i.ToId));
        Leave(account);
        _invites.RemoveAll(i => i.ToId == account.Id || i.FromId == account.Id);
        foreach (var other in Accounts.Values)
        {
            other.Friends.Remove(account.Id);
            other.Blocked.Remove(account.Id);
            other.Muted.Remove(account.Id);
            other.Outgoing.Remove(account.Id);
            other.Unread.Remove(account.Id);
        }
        foreach (var key in _dms.Keys.Where(k => k.Split('|').Contains(account.Id)).ToList()) _dms.Remove(key);
        _queues.Remove(account.Id);
        _settings.Remove(account.Id);
        Accounts.Remove(account.Id);
        foreach (var link in _links.Values.Where(l => l.AccountId == account.Id).ToList()) link.Context.Abort();
        concerned.Remove(account.Id);
        await PushAsync(concerned);
    }

    public async Task SweepInvitesAsync()
    {
        using (await LockAsync())
        {
            var gone = _invites.Where(i => i.Expires <= Now).ToList();
            if (gone.Count == 0) return;
            var concerned = new HashSet<string>(StringComparer.Ordinal);
            foreach (var invite in gone) concerned.UnionWith(Around(invite.FromId, invite.ToId).Concat(invite.Party.Members));
            _invites.RemoveAll(gone.Contains);
            foreach (var party in gone.Select(i => i.Party).Distinct()) Tidy(party);
            await PushAsync(concerned);
        }
    }

    // ---- friends

    void MakeFriends(Account a, Account b)
    {
        a.Friends.Add(b.Id);
        b.Friends.Add(a.Id);
        a.Outgoing.Remove(b.Id);
        b.Outgoing.Remove(a.Id);
    }

    void Unfriend(Account a, Account b)
    {
        a.Friends.Remove(b.Id);
        b.Friends.Remove(a.Id);
        a.Unread.Remove(b.Id);
        b.Unread.Remove(a.Id);
    }

    static bool Full(Account a, Account b) => a.Friends.Count >= MaxFriends || b.Friends.Count >= MaxFriends;

    public async Task<Reply> AddFriendAsync(Account me, string nickname)
    {
        var other = ByNickname(nickname ?? string.Empty);
        if (other is null || other.Blocked.Contains(me.Id)) return Fail("not_found", "Bu takma adla oyuncu yok.");
        if (other == me) return Fail("self", "Kendini arkadaş olarak ekleyemezsin.");
        if (me.Friends.Contains(other.Id)) return Fail("already_friends", other.Nickname + " zaten arkadaşın.");
        if (me.Blocked.Contains(other.Id)) return Fail("blocked", "Engellediğin oyuncuya istek gönderemezsin.");
        if (me.Outgoing.ContainsKey(other.Id)) return Fail("already_requested", other.Nickname + " adlı oyuncuya istek zaten gönderildi.");
        if (Full(me, other)) return Fail("friends_full", "Arkadaş listesi dolu.");
        var mutual = other.Outgoing.ContainsKey(me.Id);
        if (mutual) MakeFriends(me, other);
        else me.Outgoing[other.Id] = Now;
        await PushAsync([me.Id, other.Id]);
        return Ok(mutual ? other.Nickname + " ile artık arkadaşsınız." : "İstek gönderildi: " + other.Nickname);
    }

    public async Task<Reply> AcceptFriendAsync(Account me, string id)
    {
        if (AccountOf(id) is not { } other || !other.Outgoing.ContainsKey(me.Id))
            return Fail("no_request", "Bu oyuncudan bekleyen istek yok.");
        if (Full(me, other)) return Fail("friends_full", "Arkadaş listesi dolu.");
        MakeFriends(me, other);
        await PushAsync([me.Id, other.Id]);
        return Ok();
    }

    public async Task<Reply> DeclineFriendAsync(Account me, string id)
    {
        if (AccountOf(id) is not { } other || !other.Outgoing.Remove(me.Id)) return Fail("no_request", "Bu oyuncudan bekleyen istek yok.");
        await PushAsync([me.Id, other.Id]);
        return Ok();
    }

    public async Task<Reply> CancelRequestAsync(Account me, string id)
    {
        if (!me.Outgoing.Remove(id)) return Fail("no_request", "Bu oyuncuya gönderilmiş istek yok.");
        await PushAsync([me.Id, id]);
        return Ok();
    }

    public async Task<Reply> RemoveFriendAsync(Account me, string id)
    {
        if (AccountOf(id) is not { } other || !me.Friends.Contains(id)) return Fail("not_friend", "Bu oyuncu arkadaş listende değil.");
        Unfriend(me, other);
        await PushAsync([me.Id, other.Id]);
        return Ok();
    }

    public async Task<Reply> BlockAsync(Account me, Account? other)
    {
        if (other is null) return Fail("not_found", "Bu takma adla oyuncu yok.");
        if (other == me) return Fail("self", "Kendini engelleyemezsin.");
        var concerned = Around(me.Id, other.Id);
        me.Blocked.Add(other.Id);
        Unfriend(me, other);
        me.Outgoing.Remove(other.Id);
        other.Outgoing.Remove(me.Id);
        var invites = _invites.Where(i => (i.FromId == me.Id && i.ToId == other.Id) || (i.FromId == other.Id && i.ToId == me.Id)).ToList();
        _invites.RemoveAll(invites.Contains);
        foreach (var party in invites.Select(i => i.Party)) Tidy(party);
        await PushAsync(concerned);
        return Ok(other.Nickname + " engellendi.");
    }

    public Task<Reply> BlockAsync(Account me, string id) => BlockAsync(me, AccountOf(id));

    public Task<Reply> BlockNicknameAsync(Account me, string nickname) => BlockAsync(me, ByNickname(nickname ?? string.Empty));

    public async Task<Reply> UnblockAsync(Account me, string id)
    {
        if (!me.Blocked.Remove(id)) return Fail("not_blocked", "Bu oyuncu engelli değil.");
        await PushAsync([me.Id]);
        return Ok();
    }

    // ---- party

    /// <summary>Leaves the party; a leaving leader hands over to the next member and closes the lobby.</summary>
    void Leave(Account a)
    {
        if (a.Party is not { } party) return;
        party.Members.Remove(a.Id);
        a.Party = null;
        if (party.LeaderId == a.Id)
        {
            party.LeaderId = party.Members.FirstOrDefault() ?? string.Empty;
            party.Lobby = null;
        }
        Tidy(party);
    }

    /// <summary>A party ends when nobody is left to play with: one member and no pending invite.</summary>
    void Tidy(Party party)
    {
        if (party.Members.Count > 1 || (party.Members.Count == 1 && PendingOf(party).Any())) return;
        foreach (var id in party.Members) if (AccountOf(id) is { } member) member.Party = null;
        party.Members.Clear();
        _invites.RemoveAll(i => i.Party == party);
    }

    Reply? LeaderProblem(Account me)
        => me.Party is null ? Fail("no_party", "Partide değilsin.")
            : me.Party.LeaderId != me.Id ? Fail("not_leader", "Bunu yalnız parti lideri yapabilir.") : null;

    public async Task<Reply> PartyInviteAsync(Account me, string id)
    {
        if (AccountOf(id) is not { } other || !me.Friends.Contains(id)) return Fail("not_friend", "Yalnız arkadaşlarını davet edebilirsin.");
        if (StatusOf(id) == SocialStatus.Offline) return Fail("offline", other.Nickname + " çevrimdışı.");
        var party = me.Party;
        if (party is not null)
        {
            if (LeaderProblem(me) is { } problem) return problem;
            if (party.Members.Contains(id)) return Fail("already_member", other.Nickname + " zaten partide.");
            if (PendingOf(party).Any(i => i.ToId == id)) return Fail("already_invited", other.Nickname + " zaten davet edildi.");
            if (party.Members.Count + PendingOf(party).Count() >= PartyCapacity) return Fail("party_full", "Parti dolu.");
        }
        else
        {
            party = new Party { LeaderId = me.Id };
            party.Members.Add(me.Id);
            me.Party = party;
        }
        _invites.Add(new Invite
        {
            Id = "i_" + (++_serial).ToString(CultureInfo.InvariantCulture), FromId = me.Id, ToId = id, Party = party,
            Expires = Now.AddSeconds(Options.InviteSeconds),
        });
        await PushAsync(Around(me.Id, id));
        return Ok(other.Nickname + " partiye davet edildi.");
    }

    public async Task<Reply> PartyAcceptAsync(Account me, string inviteId)
    {
        var invite = _invites.FirstOrDefault(i => i.Id == inviteId && i.ToId == me.Id);
        if (invite is null || invite.Expires <= Now) return Fail("invite_expired", "Davet artık geçerli değil.");
        var party = invite.Party;
        var concerned = Around(me.Id, invite.FromId);
        concerned.UnionWith(party.Members);
        _invites.Remove(invite);
        if (party.Members.Count == 0 || party.Members.Count >= PartyCapacity)
        {
            Tidy(party);
            await PushAsync(concerned);
            return Fail("party_full", "Bu partiye katılınamıyor.");
        }
        if (me.Party != party)
        {
            Leave(me);
            party.Members.Add(me.Id);
            me.Party = party;
        }
        concerned.UnionWith(Around(me.Id));
        await PushAsync(concerned);
        return Ok();
    }

    public async Task<Reply> PartyDeclineAsync(Account me, string inviteId)
    {
        var invite = _invites.FirstOrDefault(i => i.Id == inviteId && i.ToId == me.Id);
        if (invite is null) return Fail("invite_expired", "Davet artık geçerli değil.");
        var concerned = Around(me.Id, invite.FromId);
        concerned.UnionWith(invite.Party.Members);
        _invites.Remove(invite);
        Tidy(invite.Party);
        await PushAsync(concerned);
        return Ok();
    }

    public async Task<Reply> PartyLeaveAsync(Account me)
    {
        if (me.Party is null) return Fail("no_party", "Partide değilsin.");
        var concerned = Around(me.Id);
        Leave(me);
        await PushAsync(concerned);
        return Ok();
    }

    public async Task<Reply> PartyKickAsync(Account me, string id)
    {
        if (LeaderProblem(me) is { } problem) return problem;
        if (id == me.Id || !me.Party!.Members.Contains(id) || AccountOf(id) is not { } other)
            return Fail("not_member", "Bu oyuncu partide değil.");
        var concerned = Around(me.Id);
        Leave(other);
        await PushAsync(concerned);
        return Ok();
    }

    public async Task<Reply> PartyPromoteAsync(Account me, string id)
    {
        if (LeaderProblem(me) is { } problem) return problem;
        if (!me.Party!.Members.Contains(id)) return Fail("not_member", "Bu oyuncu partide değil.");
        me.Party.LeaderId = id;
        await PushAsync(Around(me.Id));
        return Ok();
    }

    public async Task<Reply> PartyLobbyAsync(Account me, string code, int teamSize)
    {
        if (LeaderProblem(me) is { } problem) return problem;
        if (string.IsNullOrWhiteSpace(code) || teamSize is < 1 or > 3) return Fail("invalid", "Lobi bilgisi geçersiz.");
        me.Party!.Lobby = new SocialPartyLobby { Code = code.Trim(), TeamSize = teamSize };
        await PushAsync(Around(me.Id));
        return Ok();
    }

    public async Task<Reply> PartyLobbyClosedAsync(Account me)
    {
        if (LeaderProblem(me) is { } problem) return problem;
        me.Party!.Lobby = null;
        await PushAsync(Around(me.Id));
        return Ok();
    }

    // ---- chat

    static long Order(string id)
        => long.TryParse(id.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : long.MaxValue;

    public async Task<Reply> ChatSendAsync(Account me, string channel, string target, string text)
    {
        text = SocialChatRules.Clean(text);
        if (text.Length == 0) return Fail("empty", "Boş mesaj gönderilemez.");
        if (text.Length > SocialChatRules.MaxLength)
            return Fail("too_long", "Mesaj en çok " + SocialChatRules.MaxLength + " karakter olabilir.");
        while (me.Sent.Count > 0 && me.Sent.Peek() <= Now.AddSeconds(-SocialChatRules.RateSeconds)) me.Sent.Dequeue();
        if (me.Sent.Count >= SocialChatRules.RateCount) return Fail("rate_limited", "Çok hızlı yazıyorsun; biraz bekle.");
        var message = new SocialChatMessage { Channel = channel, From = Person(me), Text = text, At = SocialHub.Iso(Now) };
        if (channel == SocialChannels.Dm)
        {
            if (AccountOf(target) is not { } other || !me.Friends.Contains(other.Id))
                return Fail("not_friend", "Yalnız arkadaşlarınla yazışabilirsin.");
            message.Id = "d_" + (++_serial).ToString(CultureInfo.InvariantCulture);
            message.To = other.Id;
            var key = Key(me.Id, other.Id);
            if (!_dms.TryGetValue(key, out var conversation)) _dms[key] = conversation = [];
            conversation.Add(message);
            me.Sent.Enqueue(Now);
            var data = SocialLoopback.ToData(message);
            await hub.Clients.Group(me.Id).SendAsync("chat", data);
            if (!other.Muted.Contains(me.Id))
            {
                other.Unread[me.Id] = other.Unread.GetValueOrDefault(me.Id) + 1;
                await hub.Clients.Group(other.Id).SendAsync("chat", data);
                await PushAsync([other.Id]);
            }
            return Ok(data: data);
        }
        if (channel == SocialChannels.Party)
        {
            if (me.Party is not { } party) return Fail("no_party", "Partide değilsin.");
            message.Id = "p_" + (++_serial).ToString(CultureInfo.InvariantCulture);
            me.Sent.Enqueue(Now);
            var data = SocialLoopback.ToData(message);
            var readers = party.Members.Where(id => id == me.Id || AccountOf(id)?.Muted.Contains(me.Id) == false).ToList();
            await hub.Clients.Groups(readers).SendAsync("chat", data);
            return Ok(data: data);
        }
        return Fail("unknown_channel", "Bu sohbet kanalı burada yok.");
    }

    /// <summary>A page of up to HistoryPage lines before the given id ("" for the newest), oldest first.</summary>
    public Reply ChatHistory(Account me, string friendId, string before)
    {
        if (!me.Friends.Contains(friendId)) return Fail("not_friend", "Bu oyuncu arkadaş listende değil.");
        var limit = before.StartsWith("d_", StringComparison.Ordinal) ? Order(before) : long.MaxValue;
        var page = (_dms.GetValueOrDefault(Key(me.Id, friendId)) ?? []).Where(m => Order(m.Id) < limit)
            .TakeLast(SocialChatRules.HistoryPage).Select(m => (object)SocialLoopback.ToData(m)).ToList();
        return Ok(data: new Dictionary<string, object> { ["messages"] = page });
    }

    public async Task<Reply> ChatReadAsync(Account me, string friendId)
    {
        if (me.Unread.Remove(friendId)) await PushAsync([me.Id]);
        return Ok();
    }

    public async Task<Reply> ChatMuteAsync(Account me, string id, bool muted)
    {
        if (AccountOf(id) is null) return Fail("not_found", "Bu oyuncu yok.");
        if (muted && !me.Muted.Contains(id)) me.Muted.Add(id);
        if (!muted) me.Muted.Remove(id);
        await PushAsync([me.Id]);
        return Ok();
    }

    public async Task<Reply> ChatFilterAsync(Account me, bool enabled)
    {
        me.Filter = enabled;
        await PushAsync([me.Id]);
        return Ok();
    }

    // ---- the game's calls: queue, reports, game settings

    async Task<Reply> QueueAsync(Account me, Action<SocialQueue> change)
    {
        var before = StatusOf(me.Id);
        if (!_queues.TryGetValue(me.Id, out var queue)) _queues[me.Id] = queue = new SocialQueue();
        change(queue);
        if (StatusOf(me.Id) != before) await PresenceAsync(me);
        await PushAsync([me.Id]);
        return Ok();
    }

    /// <summary>Searching in the given mode (null: the last one) until left; no match is ever found.</summary>
    public Task<Reply> QueueJoinAsync(Account me, string? mode)
        => mode is not null && !SocialModes.All.Contains(mode) ? Task.FromResult(Fail("invalid", "Bu oyun modu yok."))
            : QueueAsync(me, q => { q.State = "searching"; q.Mode = mode ?? q.Mode; });

    public Task<Reply> QueueLeaveAsync(Account me) => QueueAsync(me, q => q.State = "idle");

    public Task<Reply> QueuePrepickAsync(Account me, string heroId) => QueueAsync(me, q => q.Prepick = (heroId ?? string.Empty).Trim());

    public Reply AddReport(Account me, string kind, string subject, string reason)
    {
        Reports.Add(new Report(me.Id, kind, subject ?? string.Empty, reason ?? string.Empty, Now));
        return Ok("Şikâyetin alındı.");
    }

    /// <summary>What SocialGameSettings.Read reads; an account that never saved has no document at revision 0.</summary>
    static object SettingsData(SocialGameSettings s) => new
    {
        settings = s.Json.Length > 0 ? JsonDocument.Parse(s.Json).RootElement : (JsonElement?)null,
        revision = s.Revision, updatedAt = s.UpdatedAt,
    };

    public Reply GameSettings(Account me) => Ok(data: SettingsData(_settings.GetValueOrDefault(me.Id) ?? new()));

    public async Task<Reply> SetGameSettingsAsync(Account me, string json, int baseRevision)
    {
        if (SocialGameSettings.Validate(json) is { Length: > 0 } problem) return Fail("invalid", "Ayarlar geçersiz: " + problem + ".");
        var stored = _settings.GetValueOrDefault(me.Id) ?? new();
        if (baseRevision != stored.Revision)
            return Fail("stale_revision", "Ayarlar başka yerde değişti (sürüm " + stored.Revision + "); yeniden yükleyip dene.");
        _settings[me.Id] = stored = new SocialGameSettings { Json = json, Revision = stored.Revision + 1, UpdatedAt = SocialHub.Iso(Now) };
        await hub.Clients.Group(me.Id).SendAsync("settings", new { revision = stored.Revision, updatedAt = stored.UpdatedAt });
        return Ok(data: SettingsData(stored));
    }
}

public sealed class SocialHub(StubState state) : Hub
{
    public static string Iso(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    static string? TokenOf(HttpRequest request)
        => request.Query["access_token"].ToString() is { Length: > 0 } token ? token : StubState.Bearer(request);

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<StubState>();
        // The token is checked before the upgrade, so a client without a valid one gets a 401.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/hubs/social"))
            {
                Session? session;
                using (await state.LockAsync()) session = state.Authenticate(TokenOf(context.Request));
                if (session is null)
                {
                    await AccountServer.Error(401, "unauthorized").ExecuteAsync(context);
                    return;
                }
                context.Items["session"] = session;
            }
            await next(context);
        });
        app.MapHub<SocialHub>("/hubs/social");
    }

    public override async Task OnConnectedAsync()
    {
        using (await state.LockAsync())
        {
            var http = Context.GetHttpContext();
            var session = http?.Items["session"] as Session ?? (http is null ? null : state.Authenticate(TokenOf(http.Request)));
            if (session is null || session.Closed || !state.Accounts.ContainsKey(session.AccountId))
            {
                Context.Abort();
                return;
            }
            Context.Items["account"] = session.AccountId;
            await Groups.AddToGroupAsync(Context.ConnectionId, session.AccountId);
            await state.ConnectAsync(Context, session);
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        using (await state.LockAsync()) await state.DisconnectAsync(Context.ConnectionId);
    }

    async Task<Reply> AsSignedIn(Func<Account, Task<Reply>> action)
    {
        using (await state.LockAsync())
            return Context.Items.TryGetValue("account", out var id) && state.Accounts.TryGetValue((string)id!, out var me)
                ? await action(me)
                : StubState.Fail("signed_out", "Oturum kapalı.");
    }

    public Task<Reply> AddFriend(string nickname) => AsSignedIn(me => state.AddFriendAsync(me, nickname));
    public Task<Reply> AcceptFriend(string id) => AsSignedIn(me => state.AcceptFriendAsync(me, id));
    public Task<Reply> DeclineFriend(string id) => AsSignedIn(me => state.DeclineFriendAsync(me, id));
    public Task<Reply> CancelRequest(string id) => AsSignedIn(me => state.CancelRequestAsync(me, id));
    public Task<Reply> RemoveFriend(string id) => AsSignedIn(me => state.RemoveFriendAsync(me, id));
    public Task<Reply> Block(string id) => AsSignedIn(me => state.BlockAsync(me, id));
    public Task<Reply> BlockNickname(string nickname) => AsSignedIn(me => state.BlockNicknameAsync(me, nickname));
    public Task<Reply> Unblock(string id) => AsSignedIn(me => state.UnblockAsync(me, id));
    public Task<Reply> PartyInvite(string id) => AsSignedIn(me => state.PartyInviteAsync(me, id));
    public Task<Reply> PartyAccept(string inviteId) => AsSignedIn(me => state.PartyAcceptAsync(me, inviteId));
    public Task<Reply> PartyDecline(string inviteId) => AsSignedIn(me => state.PartyDeclineAsync(me, inviteId));
    public Task<Reply> PartyLeave() => AsSignedIn(state.PartyLeaveAsync);
    public Task<Reply> PartyKick(string id) => AsSignedIn(me => state.PartyKickAsync(me, id));
    public Task<Reply> PartyPromote(string id) => AsSignedIn(me => state.PartyPromoteAsync(me, id));
    public Task<Reply> PartyLobby(string code, int teamSize) => AsSignedIn(me => state.PartyLobbyAsync(me, code, teamSize));
    public Task<Reply> PartyLobbyClosed() => AsSignedIn(state.PartyLobbyClosedAsync);
    public Task<Reply> SetActivity(string activity) => AsSignedIn(me => state.SetActivityAsync(me, Context.ConnectionId, activity));
    public Task<Reply> ChatSend(string channel, string target, string text) => AsSignedIn(me => state.ChatSendAsync(me, channel, target, text));
    public Task<Reply> ChatHistory(string friendId, string before) => AsSignedIn(me => Task.FromResult(state.ChatHistory(me, friendId, before ?? string.Empty)));
    public Task<Reply> ChatRead(string friendId) => AsSignedIn(me => state.ChatReadAsync(me, friendId));
    public Task<Reply> ChatMute(string id, bool muted) => AsSignedIn(me => state.ChatMuteAsync(me, id, muted));
    public Task<Reply> ChatFilter(bool enabled) => AsSignedIn(me => state.ChatFilterAsync(me, enabled));

    // The game's calls: the queue never finds a match, so accept, decline and match-left are refused.
    public Task<Reply> QueueJoin() => AsSignedIn(me => state.QueueJoinAsync(me, null));
    public Task<Reply> QueueJoinMode(string mode) => AsSignedIn(me => state.QueueJoinAsync(me, mode));
    public Task<Reply> QueueLeave() => AsSignedIn(state.QueueLeaveAsync);
    public Task<Reply> QueuePrepick(string heroId) => AsSignedIn(me => state.QueuePrepickAsync(me, heroId));
    public Reply QueueAccept() => StubState.NoMatch();
    public Reply QueueDecline() => StubState.NoMatch();
    public Reply QueueMatchLeft() => StubState.NoMatch();
    public Task<Reply> ReportPlayer(string nickname, string reason) => AsSignedIn(me => Task.FromResult(state.AddReport(me, "player", nickname, reason)));
    public Task<Reply> ChatReport(string messageId, string reason) => AsSignedIn(me => Task.FromResult(state.AddReport(me, "chat", messageId, reason)));
    public Task<Reply> GetGameSettings() => AsSignedIn(me => Task.FromResult(state.GameSettings(me)));
    public Task<Reply> SetGameSettings(string json, int baseRevision) => AsSignedIn(me => state.SetGameSettingsAsync(me, json, baseRevision));
}

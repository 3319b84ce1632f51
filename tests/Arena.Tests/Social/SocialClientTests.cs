using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Arena.Social;
using Xunit;

namespace Arena.Tests.Social;

/// <summary>The launcher's way: SocialLoopback.CreateClient, Start, then Pump on "its" thread.</summary>
public sealed class SocialClientTests
{
    private const double Clock = 100;

    private static void PumpUntil(SocialClient client, Func<bool> done, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            client.Pump();
            if (done()) return;
            Thread.Sleep(5);
        }
        client.Pump();
        Assert.True(done(), "timed out");
    }

    private static (SocialLoopback Hub, SocialClient Client) Online(SocialSnapshot? first = null)
    {
        var hub = new SocialLoopback();
        hub.Push(first ?? new SocialSnapshot { Self = new SocialPerson { Id = "me", Nickname = "Boz_Kurt" } });
        var client = hub.CreateClient(() => Clock);
        client.Start();
        PumpUntil(client, () => client.Online);
        return (hub, client);
    }

    internal static SocialSnapshot Full()
    {
        var s = new SocialSnapshot
        {
            Self = new SocialPerson { Id = "me", Nickname = "Boz_Kurt" },
            Status = SocialStatus.InLobby, MaxFriends = 200, GameConnected = true,
        };
        s.Friends.Add(new SocialFriend { Id = "f1", Nickname = "Çolpan", Status = SocialStatus.Online });
        s.Friends.Add(new SocialFriend { Id = "f2", Nickname = "Kayra", Status = SocialStatus.InMatch });
        s.Incoming.Add(new SocialRequest { Id = "r1", Nickname = "Gök_Börü", At = "2026-11-14T15:05:00Z" });
        s.Outgoing.Add(new SocialRequest { Id = "r2", Nickname = "Bilge_Kağan", At = "2026-11-14T15:10:00Z" });
        s.Blocked.Add(new SocialPerson { Id = "b1", Nickname = "Yaramaz_42" });
        s.Party = new SocialParty { LeaderId = "f1", Capacity = 4, Lobby = new SocialPartyLobby { Code = "KRLT42", TeamSize = 2 } };
        s.Party.Members.Add(new SocialFriend { Id = "f1", Nickname = "Çolpan", Status = SocialStatus.InGame, Badge = 5, Badge2v2 = 14, Accepted = true });
        s.Party.Members.Add(new SocialFriend { Id = "me", Nickname = "Boz_Kurt", Status = SocialStatus.InQueue, Badge = 3 });
        s.Party.Pending.Add(new SocialPerson { Id = "f2", Nickname = "Kayra" });
        s.Invites.Add(new SocialInvite { InviteId = "inv1", From = new SocialPerson { Id = "f1", Nickname = "Çolpan" }, ExpiresIn = 42, PartySize = 2 });
        s.Queue = new SocialQueue
        {
            State = "found", Waited = 31, AcceptLeft = 9, AcceptedCount = 2, Total = 6, Penalty = 60, MatchId = "m1",
            MaxWait = 300, PartyLimit = 3, Problem = "sorun", Mode = "2v2", Prepick = "tepegoz",
        };
        s.Queue.PartyPrepicks.Add(new SocialPrepick { Id = "f1", Hero = "akana" });
        s.Rank = new SocialRank
        {
            Season = "Sezon 0", Placed = true, PlacementGames = 5, PlacementTotal = 5, Ladder = 464, League = 1, Division = 2,
            Points = 64, Name = "Alp II", Badge = 5, Shield = true, Games = 18,
            Last = new SocialRankChange
            {
                At = "t1", Placement = 2, TeamPlacement = 1, Penalized = true, Delta = 18, PointsBefore = 446, PointsAfter = 464,
                PlacedBefore = true, PlacementFinished = true, Promoted = true, Demoted = true, ShieldUsed = true, Humans = 6,
            },
        };
        s.Rank.Recent.Add(new SocialRecentMatch { At = "t1", TeamPlacement = 1, Teams = 3, Penalized = true, Hero = "tepegoz", Delta = 18, PlacementGame = true, Mode = "3v3" });
        s.Rank2v2 = new SocialRank { Mode = "2v2", PlacementGames = 3, PlacementTotal = 4, Badge = 14 };
        s.Chat.Unread["f1"] = 2;
        s.Chat.Filter = false;
        s.Chat.Muted.Add("f2");
        s.Chat.BannedUntil = "2026-12-01T00:00:00Z";
        return s;
    }

    [Fact]
    public void PushedSnapshotReadsBackFieldForField()
    {
        var (_, client) = Online(Full());
        using var _ = client;
        var got = client.Snapshot!;
        // ToJson writes every field the hub sends, so equal texts mean every field read back.
        Assert.Equal(SocialLoopback.ToJson(Full()), SocialLoopback.ToJson(got));
        Assert.Equal(SocialStatus.InMatch, got.Friends[1].Status);
        Assert.Equal("KRLT42", got.Party.Lobby.Code);
        Assert.Equal(Clock, got.Invites[0].ReceivedAt);
        Assert.False(got.IsLeader);
        Assert.Same(got.Rank2v2, got.RankOf("2v2"));
        Assert.Same(got.Rank, got.RankOf("3v3"));
        Assert.True(got.Queue.InQueue);
        Assert.Equal(2, got.Chat.UnreadFrom("f1"));
    }

    [Fact]
    public void EachCallReachesTheHubAndItsReplyComesBack()
    {
        var (hub, client) = Online();
        using var _ = client;
        hub.Handler = (method, arguments) => method switch
        {
            "AddFriend" => new SocialReply { Ok = false, Code = "not_found", Message = "Böyle bir oyuncu yok." },
            "ChatHistory" => new SocialReply
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["messages"] = new List<object> { SocialLoopback.ToData(new SocialChatMessage { Id = "d_1", Channel = "dm", Text = "selam" }) },
                },
            },
            _ => null!,
        };
        var calls = new (Action<SocialClient, Action<SocialReply>> Call, string Method, string Arguments)[]
        {
            ((c, r) => c.AddFriend(" Gök_Börü ", r), "AddFriend", "[\"Gök_Börü\"]"),
            ((c, r) => c.AcceptFriend("r1", r), "AcceptFriend", "[\"r1\"]"),
            ((c, r) => c.DeclineFriend("r1", r), "DeclineFriend", "[\"r1\"]"),
            ((c, r) => c.CancelRequest("r2", r), "CancelRequest", "[\"r2\"]"),
            ((c, r) => c.RemoveFriend("f1", r), "RemoveFriend", "[\"f1\"]"),
            ((c, r) => c.Block("f1", r), "Block", "[\"f1\"]"),
            ((c, r) => c.BlockNickname(" Yaramaz_42 ", r), "BlockNickname", "[\"Yaramaz_42\"]"),
            ((c, r) => c.Unblock("b1", r), "Unblock", "[\"b1\"]"),
            ((c, r) => c.PartyInvite("f1", r), "PartyInvite", "[\"f1\"]"),
            ((c, r) => c.PartyAccept("inv1", r), "PartyAccept", "[\"inv1\"]"),
            ((c, r) => c.PartyDecline("inv1", r), "PartyDecline", "[\"inv1\"]"),
            ((c, r) => c.PartyLeave(r), "PartyLeave", "[]"),
            ((c, r) => c.PartyKick("f2", r), "PartyKick", "[\"f2\"]"),
            ((c, r) => c.PartyPromote("f2", r), "PartyPromote", "[\"f2\"]"),
            ((c, r) => c.PartyLobby("KRLT42", 2, r), "PartyLobby", "[\"KRLT42\",2]"),
            ((c, r) => c.PartyLobbyClosed(r), "PartyLobbyClosed", "[]"),
            ((c, r) => c.QueueJoin(r), "QueueJoin", "[]"),
            ((c, r) => c.QueueJoinMode(null!, r), "QueueJoinMode", "[\"3v3\"]"),
            ((c, r) => c.QueueLeave(r), "QueueLeave", "[]"),
            ((c, r) => c.QueuePrepick("tepegoz", r), "QueuePrepick", "[\"tepegoz\"]"),
            ((c, r) => c.QueueAccept(r), "QueueAccept", "[]"),
            ((c, r) => c.QueueDecline(r), "QueueDecline", "[]"),
            ((c, r) => c.QueueMatchLeft(r), "QueueMatchLeft", "[]"),
            ((c, r) => c.ReportPlayer(" Kayra ", "küfür\n etti", r), "ReportPlayer", "[\"Kayra\",\"küfür etti\"]"),
            ((c, r) => c.ChatSend("dm", null!, " selam\t", r), "ChatSend", "[\"dm\",\"\",\"selam\"]"),
            ((c, r) => c.ChatHistory("f1", null!, r), "ChatHistory", "[\"f1\",\"\"]"),
            ((c, r) => c.ChatRead("f1", r), "ChatRead", "[\"f1\"]"),
            ((c, r) => c.ChatMute("f1", true, r), "ChatMute", "[\"f1\",true]"),
            ((c, r) => c.ChatReport("d_1", "spam", r), "ChatReport", "[\"d_1\",\"spam\"]"),
            ((c, r) => c.ChatFilter(false, r), "ChatFilter", "[false]"),
            ((c, r) => c.GetGameSettings(r), "GetGameSettings", "[]"),
            ((c, r) => c.SetGameSettings("{}", 3, r), "SetGameSettings", "[\"{}\",3]"),
        };
        var replies = new Dictionary<string, SocialReply>();
        var thread = Environment.CurrentManagedThreadId;
        foreach (var (call, method, _) in calls)
            call(client, reply =>
            {
                Assert.Equal(thread, Environment.CurrentManagedThreadId);
                replies.Add(method, reply);
            });
        Assert.Empty(replies); // only Pump raises them
        PumpUntil(client, () => replies.Count == calls.Length);

        lock (hub.Calls)
            Assert.Equal(calls.Select(c => c.Method + c.Arguments), hub.Calls.Select(c => c.Key + SocialJson.Write(c.Value)));
        Assert.False(replies["AddFriend"].Ok);
        Assert.Equal("not_found", replies["AddFriend"].Code);
        Assert.Equal("Böyle bir oyuncu yok.", replies["AddFriend"].Message);
        Assert.All(replies.Where(r => r.Key != "AddFriend"), r => Assert.True(r.Value.Ok));
        var history = SocialChatHistory.Read((Dictionary<string, object>)replies["ChatHistory"].Data);
        Assert.Equal("selam", Assert.Single(history.Messages).Text);
    }

    [Fact]
    public void ChangesRaiseNoticesWithTexts()
    {
        var before = new SocialSnapshot { Self = new SocialPerson { Id = "me", Nickname = "Boz_Kurt" } };
        before.Outgoing.Add(new SocialRequest { Id = "f9", Nickname = "Bilge_Kağan" });
        before.Rank = new SocialRank { Placed = true, Name = "Alp II", Last = new SocialRankChange { At = "t0" } };
        var (hub, client) = Online(before);
        using var _ = client;
        var notices = new List<SocialNotice>();
        client.Notice += notices.Add;

        var after = new SocialSnapshot { Self = before.Self, Rank = new SocialRank { Placed = true, Name = "Alp III", Last = new SocialRankChange { At = "t1", Delta = 21, Promoted = true } } };
        after.Incoming.Add(new SocialRequest { Id = "r1", Nickname = "Gök_Börü" });
        after.Friends.Add(new SocialFriend { Id = "f9", Nickname = "Bilge_Kağan", Status = SocialStatus.Online });
        after.Party = new SocialParty { LeaderId = "f1", Lobby = new SocialPartyLobby { Code = "KRLT42", TeamSize = 2 } };
        after.Party.Members.Add(new SocialFriend { Id = "f1", Nickname = "Çolpan" });
        after.Party.Members.Add(new SocialFriend { Id = "me", Nickname = "Boz_Kurt" });
        after.Invites.Add(new SocialInvite { InviteId = "inv1", From = new SocialPerson { Id = "f1", Nickname = "Çolpan" }, ExpiresIn = 60 });
        after.Queue.State = "found";
        hub.Push(after);
        PumpUntil(client, () => notices.Count >= 7);

        Assert.Equal(new[] { SocialNoticeKind.FriendRequest, SocialNoticeKind.FriendAccepted, SocialNoticeKind.PartyChanged,
                SocialNoticeKind.PartyInvite, SocialNoticeKind.QueueFound, SocialNoticeKind.RankChanged, SocialNoticeKind.PartyLobby },
            notices.Select(n => n.Kind));
        Assert.All(notices, n => Assert.NotEmpty(n.Text));
        Assert.Equal("Gök_Börü arkadaşlık isteği gönderdi.", notices[0].Text);
        Assert.Equal("Bilge_Kağan arkadaşlık isteğini kabul etti.", notices[1].Text);
        Assert.Equal("Çolpan seni partisine davet ediyor.", notices[3].Text);
        Assert.Equal("+21 puan. Yükseldin: Alp III.", notices[5].Text);
        Assert.Equal("Çolpan 2v2 Kurultay lobisi kurdu.", notices[6].Text);
    }

    [Fact]
    public void ChatAndPresencePushesReachTheClient()
    {
        var first = new SocialSnapshot { Self = new SocialPerson { Id = "me", Nickname = "Boz_Kurt" } };
        first.Friends.Add(new SocialFriend { Id = "f1", Nickname = "Çolpan", Status = SocialStatus.Online });
        var (hub, client) = Online(first);
        using var _ = client;
        var lines = new List<SocialChatMessage>();
        var changes = 0;
        client.Chat += lines.Add;
        client.Changed += () => changes++;

        hub.PushPresence("f1", SocialStatus.InGame);
        hub.PushChat(new SocialChatMessage { Id = "d_7", Channel = "dm", From = new SocialPerson { Id = "f1", Nickname = "Çolpan" }, To = "me", Text = "Akşam \"dereceli\"?" });
        PumpUntil(client, () => lines.Count == 1);

        Assert.Equal(SocialStatus.InGame, client.Snapshot!.Friends[0].Status);
        Assert.Equal(1, changes);
        Assert.Equal("Akşam \"dereceli\"?", lines[0].Text);
        Assert.Equal("f1", lines[0].PeerOf("me"));
    }

    [Fact]
    public void DropReconnectsAndResendsTheActivity()
    {
        var (hub, client) = Online();
        using var _ = client;
        int connected = 0, disconnected = 0;
        client.Connection.Connected += () => connected++;
        client.Connection.Disconnected += () => disconnected++;
        client.SetActivity(SocialNames.Lobby);
        PumpUntil(client, () => hub.CallCount("SetActivity") == 1);

        hub.Drop();
        PumpUntil(client, () => connected == 1 && hub.CallCount("SetActivity") == 2);
        Assert.Equal(1, disconnected);
        Assert.Equal(SocialNames.Lobby, hub.LastArgument("SetActivity"));
        Assert.Equal(1, hub.Connections);
        Assert.True(client.Online);

        // A cleared activity is not sent again on the next connect.
        client.SetActivity(null!);
        PumpUntil(client, () => hub.CallCount("SetActivity") == 3);
        hub.Drop();
        PumpUntil(client, () => connected == 2 && client.Online);
        Assert.Equal(3, hub.CallCount("SetActivity"));
        Assert.Equal("", hub.LastArgument("SetActivity"));
    }

    [Fact]
    public void CallsFailWhenTheLinkIsDownOrDropsUnderThem()
    {
        var (hub, client) = Online();
        using var _ = client;
        SocialReply? pending = null;
        hub.Handler = (method, _) => { hub.Drop(); return null!; };
        client.QueueJoin(reply => pending = reply);
        PumpUntil(client, () => pending is not null);
        Assert.False(pending!.Ok);
        Assert.NotEmpty(pending.Message);

        client.Stop();
        Assert.Null(client.Snapshot);
        Assert.Equal(SocialLinkState.Disconnected, client.Connection.State);
        SocialReply? offline = null;
        client.AddFriend("Kayra", reply => offline = reply);
        PumpUntil(client, () => offline is not null);
        Assert.False(offline!.Ok);
        Assert.Equal("offline", offline.Code);
        Thread.Sleep(700); // past the first retry: a stopped client stays down
        client.Pump();
        Assert.Null(client.Snapshot);
        Assert.Equal(0, hub.Connections);

        hub.Refuse = true;
        client.Start();
        Thread.Sleep(200);
        client.Pump();
        Assert.NotEqual(SocialLinkState.Connected, client.Connection.State);
        hub.Refuse = false;
        PumpUntil(client, () => client.Online);
    }

    [Fact]
    public async Task DefaultConnectorTalksToARealWebSocketWithTheToken()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var server = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var token = context.Request.QueryString["access_token"];
            var path = context.Request.Url!.AbsolutePath;
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            Assert.Contains("\"protocol\":\"json\"", await Record(socket));
            await Write(socket, "{}\u001e{\"type\":6}\u001e");
            var call = SocialJson.AsObject(SocialJson.Parse(await Record(socket)));
            var answer = new Dictionary<string, object>
            {
                ["type"] = 3, ["invocationId"] = SocialJson.String(call, "invocationId"),
                ["result"] = new Dictionary<string, object> { ["ok"] = true, ["message"] = token!, ["data"] = new Dictionary<string, object> { ["path"] = path } },
            };
            await Write(socket, SocialJson.Write(answer) + "\u001e");
            await Record(socket); // runs until the client goes away
        });

        var connection = new SocialConnection($"http://127.0.0.1:{port}/hubs/social", _ => Task.FromResult("tok en/1"), SocialConnection.DefaultConnector);
        var client = new SocialClient(connection, () => Clock);
        client.Start();
        PumpUntil(client, () => connection.State == SocialLinkState.Connected);
        SocialReply? reply = null;
        client.GetGameSettings(r => reply = r);
        PumpUntil(client, () => reply is not null);
        client.Dispose();

        Assert.True(reply!.Ok);
        Assert.Equal("tok en/1", reply.Message);
        Assert.Equal("/hubs/social", SocialJson.String((Dictionary<string, object>)reply.Data, "path"));
        await Task.WhenAny(server, Task.Delay(5000));
    }

    private static async Task<string> Record(WebSocket socket)
    {
        var bytes = new List<byte>();
        var buffer = new byte[1];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close || buffer[0] == 0x1E) return Encoding.UTF8.GetString(bytes.ToArray());
            bytes.Add(buffer[0]);
        }
    }

    private static Task Write(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
}

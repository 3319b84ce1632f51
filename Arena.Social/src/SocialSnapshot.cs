/*
 * Turns the server's snapshot push, already parsed into nested dictionaries and lists, into typed
 * social state: the player's own person and status, friends, friend requests both ways, blocked
 * people, the party with its lobby, party invites, the matchmaking queue, one ranked ladder per
 * mode and chat. SocialSnapshot.Read is the entry point. It hands the nested objects to
 * SocialQueue.Read, to SocialRank.Read once per ladder and to SocialChatState.Read. It builds
 * friends and requests through its private Friend and Request helpers on top of SocialPerson.Read.
 * Lists keep the order of the server's arrays, and SocialNotice carries one event kind plus
 * whichever payload that kind uses.
 */
using System;
using System.Collections.Generic;

namespace Arena.Social
{
    /// <summary>
    /// Offline is the zero value, so a Status field that is never assigned reads as offline.
    /// </summary>
    public enum SocialStatus
    {
        Offline,
        Online,
        Away,
        InParty,
        InGame,
        InQueue,
        InLobby,
        InMatch,
    }

    /// <summary>
    /// SocialText.Notice picks its message by this kind: friend requests, accepted requests and
    /// party invites name Person, RankChanged reads Rank, and PartyLobby reads Lobby and Person.
    /// </summary>
    public enum SocialNoticeKind
    {
        FriendRequest,
        FriendAccepted,
        PartyChanged,
        PartyInvite,
        QueueFound,
        QueueMatched,
        QueueDropped,
        RankChanged,
        PartyLobby,
    }

    /// <summary>
    /// Person starts as an empty person, so its nickname can be read at once; Invite, Lobby and
    /// Rank stay null unless set, and SocialText.Notice checks Person, Lobby and Rank for null
    /// before use.
    /// </summary>
    public sealed class SocialNotice
    {
        public SocialNoticeKind Kind;
        public SocialPerson Person = new SocialPerson();
        public string Text = string.Empty;
        public SocialInvite Invite;
        public SocialPartyLobby Lobby;
        public SocialRank Rank;
    }

    // İki sıralama merdiveni.
    public static class SocialModes
    {
        /// <summary>
        /// These literal strings are what the JSON "mode" fields hold, and RankOf and
        /// SocialText.RankChange compare against them with plain ordinal string equality.
        /// </summary>
        public const string Trio = "3v3";
        public const string Duo = "2v2";

        public static readonly string[] All = { Trio, Duo };
    }

    public sealed class SocialPrepick
    {
        public string Id = string.Empty;
        public string Hero = string.Empty;
    }

    /// <summary>
    /// Matchmaking state read from the snapshot's "queue" object; State is a free string rather
    /// than an enum, so whatever string the server sends is kept as it is.
    /// </summary>
    public sealed class SocialQueue
    {
        /// <summary>
        /// "idle" is both the default here and the fallback Read passes to SocialJson.String for
        /// the "state" key.
        /// </summary>
        public string State = "idle";
        public int Waited;
        public int AcceptLeft;
        public int AcceptedCount;
        public int Total;
        public int Penalty;
        public string MatchId = string.Empty;
        public int MaxWait;
        public int PartyLimit;
        public string Problem = string.Empty;
        public string Mode = SocialModes.Trio;
        public string Prepick = string.Empty;
        public List<SocialPrepick> PartyPrepicks = new List<SocialPrepick>();

        /// <summary>
        /// Waiting for a match or deciding on a found one; "idle" and "matched" are not in the
        /// queue.
        /// </summary>
        public bool InQueue
        {
            // An empty State also counts as out of the queue; every other non-empty value, known
            // or not, counts as in.
            get { return State.Length > 0 && State != "idle" && State != "matched"; }
        }

        /// <summary>
        /// Maps each JSON key to its field, mostly under the same name; the "accepted" key lands in
        /// AcceptedCount. Read passes explicit fallbacks only for State ("idle") and Mode (3v3).
        /// </summary>
        public static SocialQueue Read(Dictionary<string, object> source)
        {
            SocialQueue queue = new SocialQueue
            {
                State = SocialJson.String(source, "state", "idle"),
                Waited = SocialJson.Int(source, "waited"),
                AcceptLeft = SocialJson.Int(source, "acceptLeft"),
                AcceptedCount = SocialJson.Int(source, "accepted"),
                Total = SocialJson.Int(source, "total"),
                Penalty = SocialJson.Int(source, "penalty"),
                MatchId = SocialJson.String(source, "matchId"),
                MaxWait = SocialJson.Int(source, "maxWait"),
                PartyLimit = SocialJson.Int(source, "partyLimit"),
                Problem = SocialJson.String(source, "problem"),
                Mode = SocialJson.String(source, "mode", SocialModes.Trio),
                Prepick = SocialJson.String(source, "prepick"),
            };
            // Each entry of "partyPrepicks" becomes one SocialPrepick with its id and hero, in
            // array order.
            foreach (object entry in SocialJson.AsList(SocialJson.Get(source, "partyPrepicks")))
            {
                Dictionary<string, object> row = SocialJson.AsObject(entry);
                queue.PartyPrepicks.Add(new SocialPrepick { Id = SocialJson.String(row, "id"), Hero = SocialJson.String(row, "hero") });
            }
            return queue;
        }
    }

    /// <summary>
    /// One game's effect on a ladder, read from the rank's "last" object; Placement and
    /// TeamPlacement come from separate keys.
    /// </summary>
    public sealed class SocialRankChange
    {
        public string At = string.Empty;
        public int Placement;
        public int TeamPlacement;
        public bool Penalized;
        public int Delta;
        public int PointsBefore;
        public int PointsAfter;
        public bool PlacedBefore;
        public bool PlacementFinished;
        public bool Promoted;
        public bool Demoted;
        public bool ShieldUsed;
        public int Humans;
    }

    public sealed class SocialRecentMatch
    {
        public string At = string.Empty;
        public int TeamPlacement;
        public int Teams;
        public bool Penalized;
        public string Hero = string.Empty;
        public int Delta;
        public bool PlacementGame;
        public string Mode = string.Empty;
    }

    /// <summary>
    /// One ladder's standing as the server sends it: League, Division and Points are taken as sent,
    /// not computed from Ladder here, and Name is the text SocialText.RankChange shows.
    /// </summary>
    public sealed class SocialRank
    {
        public string Season = string.Empty;
        public bool Placed;
        public int PlacementGames;
        /// <summary>
        /// Five placement games unless the server says otherwise; Read uses the same 5 as its
        /// fallback.
        /// </summary>
        public int PlacementTotal = 5;
        public int Ladder;
        public int League;
        public int Division;
        public int Points;
        public string Name = string.Empty;
        public int Badge;
        public bool Shield;
        public int Games;
        public SocialRankChange Last;
        public string Mode = SocialModes.Trio;
        public List<SocialRecentMatch> Recent = new List<SocialRecentMatch>();

        /// <summary>
        /// mode is only the fallback for a missing "mode" key. SocialSnapshot.Read passes 3v3 for
        /// "rank" and 2v2 for "rank2v2", so each ladder keeps its mode even when the server omits
        /// it.
        /// </summary>
        public static SocialRank Read(Dictionary<string, object> source, string mode)
        {
            SocialRank rank = new SocialRank
            {
                Season = SocialJson.String(source, "season"),
                Placed = SocialJson.Bool(source, "placed"),
                PlacementGames = SocialJson.Int(source, "placementGames"),
                PlacementTotal = SocialJson.Int(source, "placementTotal", 5),
                Ladder = SocialJson.Int(source, "ladder"),
                League = SocialJson.Int(source, "league"),
                Division = SocialJson.Int(source, "division"),
                Points = SocialJson.Int(source, "points"),
                Name = SocialJson.String(source, "name"),
                Badge = SocialJson.Int(source, "badge"),
                Shield = SocialJson.Bool(source, "shield"),
                Games = SocialJson.Int(source, "games"),
                Mode = SocialJson.String(source, "mode", mode),
            };
            // Last stays null when there is no "last" object; for a placed rank
            // SocialText.RankChange then reports only the current league.
            Dictionary<string, object> last = SocialJson.AsObject(SocialJson.Get(source, "last"));
            if (last != null)
            {
                rank.Last = new SocialRankChange
                {
                    At = SocialJson.String(last, "at"),
                    Placement = SocialJson.Int(last, "placement"),
                    TeamPlacement = SocialJson.Int(last, "teamPlacement"),
                    Penalized = SocialJson.Bool(last, "penalized"),
                    Delta = SocialJson.Int(last, "delta"),
                    PointsBefore = SocialJson.Int(last, "pointsBefore"),
                    PointsAfter = SocialJson.Int(last, "pointsAfter"),
                    PlacedBefore = SocialJson.Bool(last, "placedBefore"),
                    PlacementFinished = SocialJson.Bool(last, "placementFinished"),
                    Promoted = SocialJson.Bool(last, "promoted"),
                    Demoted = SocialJson.Bool(last, "demoted"),
                    ShieldUsed = SocialJson.Bool(last, "shieldUsed"),
                    Humans = SocialJson.Int(last, "humans"),
                };
            }
            // Recent keeps the server's order; entries are not sorted or trimmed here.
            foreach (object entry in SocialJson.AsList(SocialJson.Get(source, "recent")))
            {
                Dictionary<string, object> item = SocialJson.AsObject(entry);
                rank.Recent.Add(new SocialRecentMatch
                {
                    At = SocialJson.String(item, "at"),
                    TeamPlacement = SocialJson.Int(item, "teamPlacement"),
                    Teams = SocialJson.Int(item, "teams"),
                    Penalized = SocialJson.Bool(item, "penalized"),
                    Hero = SocialJson.String(item, "hero"),
                    Delta = SocialJson.Int(item, "delta"),
                    PlacementGame = SocialJson.Bool(item, "placementGame"),
                    Mode = SocialJson.String(item, "mode"),
                });
            }
            return rank;
        }
    }

    // Sunucunun "snapshot" itmesinin okunmuş hali.
    public sealed class SocialSnapshot
    {
        public SocialPerson Self = new SocialPerson();
        public SocialStatus Status;
        public List<SocialFriend> Friends = new List<SocialFriend>();
        public List<SocialRequest> Incoming = new List<SocialRequest>();
        public List<SocialRequest> Outgoing = new List<SocialRequest>();
        public List<SocialPerson> Blocked = new List<SocialPerson>();
        /// <summary>
        /// Null when the player is not in a party; IsLeader checks for that.
        /// </summary>
        public SocialParty Party;
        public List<SocialInvite> Invites = new List<SocialInvite>();
        public int MaxFriends;
        public bool GameConnected;
        public SocialQueue Queue = new SocialQueue();
        public SocialRank Rank = new SocialRank();
        /// <summary>
        /// Built with the 2v2 mode, so RankOf("2v2") returns a rank labelled 2v2 even before Read
        /// replaces it.
        /// </summary>
        public SocialRank Rank2v2 = new SocialRank { Mode = SocialModes.Duo };
        public SocialChatState Chat = new SocialChatState();

        /// <summary>
        /// False outside a party; otherwise a plain string comparison of the leader id with the
        /// player's own id.
        /// </summary>
        public bool IsLeader
        {
            get { return Party != null && Party.LeaderId == Self.Id; }
        }

        /// <summary>
        /// Only the exact "2v2" string selects the duo ladder; an empty, unknown or differently
        /// cased mode gets the 3v3 rank.
        /// </summary>
        public SocialRank RankOf(string mode)
        {
            return mode == SocialModes.Duo ? Rank2v2 : Rank;
        }

        /// <summary>
        /// Every invite's ReceivedAt is set to now, the clock its RemainingSeconds is read with.
        /// </summary>
        public static SocialSnapshot Read(Dictionary<string, object> body, double now)
        {
            // Scalar fields and nested objects come first, each nested object going to its own
            // reader; both ranks go through SocialRank.Read, each with its own mode fallback.
            SocialSnapshot snapshot = new SocialSnapshot
            {
                Self = SocialPerson.Read<SocialPerson>(SocialJson.AsObject(SocialJson.Get(body, "self"))),
                Status = SocialNames.Status(SocialJson.String(body, "status")),
                MaxFriends = SocialJson.Int(body, "maxFriends"),
                GameConnected = SocialJson.Bool(body, "gameConnected"),
                Queue = SocialQueue.Read(SocialJson.AsObject(SocialJson.Get(body, "queue"))),
                Rank = SocialRank.Read(SocialJson.AsObject(SocialJson.Get(body, "rank")), SocialModes.Trio),
                Rank2v2 = SocialRank.Read(SocialJson.AsObject(SocialJson.Get(body, "rank2v2")), SocialModes.Duo),
                Chat = SocialChatState.Read(SocialJson.AsObject(SocialJson.Get(body, "chat"))),
            };
            // Friends go through Friend, so each one carries status, both badges and the accepted
            // flag; incoming and outgoing requests share Request, and blocked people are plain
            // persons.
            foreach (object entry in SocialJson.AsList(SocialJson.Get(body, "friends")))
                snapshot.Friends.Add(Friend(SocialJson.AsObject(entry)));
            foreach (object entry in SocialJson.AsList(SocialJson.Get(body, "incoming")))
                snapshot.Incoming.Add(Request(SocialJson.AsObject(entry)));
            foreach (object entry in SocialJson.AsList(SocialJson.Get(body, "outgoing")))
                snapshot.Outgoing.Add(Request(SocialJson.AsObject(entry)));
            foreach (object entry in SocialJson.AsList(SocialJson.Get(body, "blocked")))
                snapshot.Blocked.Add(SocialPerson.Read<SocialPerson>(SocialJson.AsObject(entry)));

            Dictionary<string, object> party = SocialJson.AsObject(SocialJson.Get(body, "party"));
            // Without a "party" object Party stays null, which IsLeader reads as not leading.
            if (party != null)
            {
                // Capacity falls back to 6 when the server sends none.
                snapshot.Party = new SocialParty
                {
                    LeaderId = SocialJson.String(party, "leaderId"),
                    Capacity = SocialJson.Int(party, "capacity", 6),
                };
                // Members are read as friends, with status and badges, while pending invitees are
                // read as plain persons.
                foreach (object entry in SocialJson.AsList(SocialJson.Get(party, "members")))
                    snapshot.Party.Members.Add(Friend(SocialJson.AsObject(entry)));
                foreach (object entry in SocialJson.AsList(SocialJson.Get(party, "pending")))
                    snapshot.Party.Pending.Add(SocialPerson.Read<SocialPerson>(SocialJson.AsObject(entry)));
                // Lobby is set only when the party carries a "lobby" object. SocialText.Notice
                // shows a lobby's TeamSize as NvN, so a size of 3 reads as 3v3.
                Dictionary<string, object> lobby = SocialJson.AsObject(SocialJson.Get(party, "lobby"));
                if (lobby != null)
                    snapshot.Party.Lobby = new SocialPartyLobby { Code = SocialJson.String(lobby, "code"), TeamSize = SocialJson.Int(lobby, "teamSize") };
            }

            // All invites of one snapshot share the same now; ExpiresIn is copied as sent and not
            // reduced here.
            foreach (object entry in SocialJson.AsList(SocialJson.Get(body, "invites")))
            {
                Dictionary<string, object> invite = SocialJson.AsObject(entry);
                snapshot.Invites.Add(new SocialInvite
                {
                    InviteId = SocialJson.String(invite, "inviteId"),
                    From = SocialPerson.Read<SocialPerson>(SocialJson.AsObject(SocialJson.Get(invite, "from"))),
                    ExpiresIn = SocialJson.Int(invite, "expiresIn"),
                    PartySize = SocialJson.Int(invite, "partySize"),
                    ReceivedAt = now,
                });
            }
            return snapshot;
        }

        /// <summary>
        /// Builds a SocialFriend from the person fields SocialPerson.Read fills, then adds the
        /// status, the 3v3 and 2v2 badges and the accepted flag.
        /// </summary>
        static SocialFriend Friend(Dictionary<string, object> source)
        {
            SocialFriend friend = SocialPerson.Read<SocialFriend>(source);
            friend.Status = SocialNames.Status(SocialJson.String(source, "status"));
            friend.Badge = SocialJson.Int(source, "badge");
            friend.Badge2v2 = SocialJson.Int(source, "badge2v2");
            friend.Accepted = SocialJson.Bool(source, "accepted");
            return friend;
        }

        /// <summary>
        /// Same person fields as a friend, plus the request's "at" string, kept as sent rather than
        /// parsed into a date.
        /// </summary>
        static SocialRequest Request(Dictionary<string, object> source)
        {
            SocialRequest request = SocialPerson.Read<SocialRequest>(source);
            request.At = SocialJson.String(source, "at");
            return request;
        }
    }
}

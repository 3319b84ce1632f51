/*
 * Builds fixed social data so each launcher state can be rendered with the same content. Base
 * makes the viewer and the friend limit, and Mixed adds eight friends to it. Requests, Party,
 * Ranked and Invite each start from Mixed and add one feature, picking friends by their position
 * in that list. Board builds a separate eighteen-row leaderboard. Dm and PartyChat build chat
 * threads stamped relative to the current clock, and PartyChat needs a snapshot made by Party.
 */
using System.Globalization;

namespace Arena.Launcher.App;

/// <summary>
/// Sample social data matching the prototype's captures, so each state can be
/// rendered and compared against the same content.
/// </summary>
public static class SocialSamples
{
	/// <summary>The session name in the prototype.</summary>
	public const string SelfNickname = "Boz_Kurt";

	/// <summary>
	/// The index is padded to two digits and appended to a fixed prefix, so index 3 gives an id
	/// ending in 03; an index of 100 or more adds a third digit and makes the id longer.
	/// </summary>
	private static Arena.Social.SocialFriend Friend(int index, string nickname,
		Arena.Social.SocialStatus status)
	{
		return new Arena.Social.SocialFriend
		{
			Id = "00000000-0000-4000-8000-0000000000" + index.ToString("00", CultureInfo.InvariantCulture),
			Nickname = nickname,
			Status = status
		};
	}

	/// <summary>
	/// The viewer's id ends in 99, apart from the friend ids 01 to 08, the request ids 21 to 23 and
	/// the blocked id 31.
	/// </summary>
	private static Arena.Social.SocialSnapshot Base(string self = SelfNickname)
	{
		return new Arena.Social.SocialSnapshot
		{
			Self = new Arena.Social.SocialPerson
			{
				Id = "00000000-0000-4000-8000-000000000099",
				Nickname = self
			},
			Status = Arena.Social.SocialStatus.Online,
			MaxFriends = 200
		};
	}

	/// <summary>A friend list mixing the presence states.</summary>
	public static Arena.Social.SocialSnapshot Mixed(string self = SelfNickname)
	{
		var snapshot = Base(self);
		// The order is relied on elsewhere: Friends[1] is Çolpan, [2] Demirkazık, [3] Börü_Han and
		// [4] Ay_Tekin, so reordering changes who Party, Ranked and Invite pick.
		snapshot.Friends.Add(Friend(1, "Asena_Kurt", Arena.Social.SocialStatus.Away));
		snapshot.Friends.Add(Friend(2, "Çolpan", Arena.Social.SocialStatus.InParty));
		snapshot.Friends.Add(Friend(3, "Demirkazık", Arena.Social.SocialStatus.InGame));
		snapshot.Friends.Add(Friend(4, "Börü_Han", Arena.Social.SocialStatus.Online));
		snapshot.Friends.Add(Friend(5, "Ay_Tekin", Arena.Social.SocialStatus.Online));
		snapshot.Friends.Add(Friend(6, "Umay_16karakter_", Arena.Social.SocialStatus.Offline));
		snapshot.Friends.Add(Friend(7, "Kayra", Arena.Social.SocialStatus.Offline));
		snapshot.Friends.Add(Friend(8, "İlteriş", Arena.Social.SocialStatus.Offline));
		return snapshot;
	}

	/// <summary>Incoming and outgoing requests and one blocked account.</summary>
	public static Arena.Social.SocialSnapshot Requests(string self = SelfNickname)
	{
		// Built on Mixed, so the friend list stays alongside the requests and the block.
		var snapshot = Mixed(self);
		snapshot.Incoming.Add(new Arena.Social.SocialRequest
		{
			Id = "00000000-0000-4000-8000-000000000021",
			Nickname = "Tonyukuk",
			At = "2026-11-14T15:00:00Z"
		});
		snapshot.Incoming.Add(new Arena.Social.SocialRequest
		{
			Id = "00000000-0000-4000-8000-000000000022",
			Nickname = "Gök_Börü",
			At = "2026-11-14T15:05:00Z"
		});
		snapshot.Outgoing.Add(new Arena.Social.SocialRequest
		{
			Id = "00000000-0000-4000-8000-000000000023",
			Nickname = "Bilge_Kağan",
			At = "2026-11-14T15:10:00Z"
		});
		snapshot.Blocked.Add(new Arena.Social.SocialPerson
		{
			Id = "00000000-0000-4000-8000-000000000031",
			Nickname = "Yaramaz_42"
		});
		return snapshot;
	}

	/// <summary>A party with a leader, one member in game and a pending invitee.</summary>
	public static Arena.Social.SocialSnapshot Party(bool leader, bool lobby = false,
		bool gameConnected = false, string self = SelfNickname)
	{
		var snapshot = Mixed(self);
		var me = new Arena.Social.SocialFriend
		{
			Id = snapshot.Self.Id,
			Nickname = snapshot.Self.Nickname,
			Status = gameConnected ? Arena.Social.SocialStatus.InGame : Arena.Social.SocialStatus.Online
		};
		// With leader true, the viewer leads and is listed first; otherwise Çolpan leads and is
		// first, with the viewer second.
		var party = new Arena.Social.SocialParty
		{
			LeaderId = leader ? snapshot.Self.Id : snapshot.Friends[1].Id,
			Capacity = 6
		};
		if (leader)
		{
			party.Members.Add(me);
			party.Members.Add(new Arena.Social.SocialFriend
				{ Id = snapshot.Friends[1].Id, Nickname = snapshot.Friends[1].Nickname, Status = Arena.Social.SocialStatus.InGame });
		}
		else
		{
			party.Members.Add(new Arena.Social.SocialFriend
				{ Id = snapshot.Friends[1].Id, Nickname = snapshot.Friends[1].Nickname, Status = Arena.Social.SocialStatus.InParty });
			party.Members.Add(me);
		}
		// Börü_Han is always the third member, so three of the six places are filled, and Ay_Tekin
		// waits as the pending invitee.
		party.Members.Add(new Arena.Social.SocialFriend
			{ Id = snapshot.Friends[3].Id, Nickname = snapshot.Friends[3].Nickname, Status = Arena.Social.SocialStatus.Online });
		party.Pending.Add(new Arena.Social.SocialPerson
			{ Id = snapshot.Friends[4].Id, Nickname = snapshot.Friends[4].Nickname });
		// The lobby is attached only when asked for; otherwise Party.Lobby keeps its default.
		if (lobby)
			party.Lobby = new Arena.Social.SocialPartyLobby { Code = "KRLT42", TeamSize = 2 };
		snapshot.Party = party;
		// Mirrors the viewer's member status above, which is InGame exactly when gameConnected is
		// true.
		snapshot.GameConnected = gameConnected;
		return snapshot;
	}

	/// <summary>A placed solo rank and an unplaced 2v2 rank, with two friends queued.</summary>
	public static Arena.Social.SocialSnapshot Ranked(string self = SelfNickname)
	{
		var snapshot = Mixed(self);
		// Demirkazık and Börü_Han change from InGame and Online to InQueue, giving the two queued
		// friends.
		snapshot.Friends[2].Status = Arena.Social.SocialStatus.InQueue;
		snapshot.Friends[3].Status = Arena.Social.SocialStatus.InQueue;
		// Ladder 464 is the value in Board's twelfth row, where the viewer sits; league, division
		// and points are written out here, while Board works them out through SocialRanks.
		snapshot.Rank = new Arena.Social.SocialRank
		{
			Season = "Sezon 0 — Deneme", Placed = true,
			PlacementGames = 5, Ladder = 464, League = 1, Division = 2, Points = 64,
			Name = "Alp II", Badge = Arena.Social.SocialRanks.BadgeOf(464), Games = 18
		};
		// Three games played out of three placement games, still unplaced, so it shows the
		// unplaced badge and no ladder.
		snapshot.Rank2v2 = new Arena.Social.SocialRank
		{
			Mode = "2v2", Season = "Sezon 0 — Deneme", Placed = false,
			PlacementGames = 3, Games = 3,
			Badge = Arena.Social.SocialRanks.Unplaced
		};
		return snapshot;
	}

	/// <summary>An eighteen-row leaderboard with the viewer in twelfth place.</summary>
	public static Leaderboard Board(string self = SelfNickname)
	{
		var names = new[] { "Bilge_Kağan", "Tonyukuk", "Gök_Börü", "Asena_Kurt", "Kül_Tigin",
			"İlteriş", "Çolpan", "Demirkazık", "Ay_Tekin", "Börü_Han", "Umay_16karakter_", self,
			"Kayra", "Yağız_Alp", "Tulpar", "Ötüken", "Altay_Kam", "Sarı_Saltuk" };
		// Parallel to names and descending, so row i gets place i + 1; the viewer at index 11 gets
		// place 12 with 464.
		var ladder = new[] { 1342, 1268, 1187, 1104, 1021, 955, 878, 812, 733, 671, 598, 464, 441, 372, 305, 244, 163, 87 };
		var entries = new System.Collections.Generic.List<LeaderboardEntry>();
		for (var i = 0; i < names.Length; i++)
		{
			var ld = ladder[i];
			entries.Add(new LeaderboardEntry(i + 1, names[i],
				Arena.Social.SocialRanks.League(ld), Arena.Social.SocialRanks.Division(ld),
				Arena.Social.SocialRanks.PointsInDivision(ld), ld, Arena.Social.SocialRanks.BadgeOf(ld), false));
		}
		var mine = new RankInfo("Sezon 0 — Deneme", true, 5, 5, 464, 1, 2, 64, "Alp II",
			Arena.Social.SocialRanks.BadgeOf(464), false, 18);
		// 12 is the viewer's place and names.Length, 18, is the total row count.
		return new Leaderboard("Sezon 0 — Deneme", entries, 12, mine, names.Length);
	}

	/// <summary>An invite waiting, so the prototype's own banner is compared against it.</summary>
	public static Arena.Social.SocialSnapshot Invite(string self = SelfNickname)
	{
		var snapshot = Mixed(self);
		// The invite comes from Friends[1], Çolpan, the same friend who leads a non-leader party.
		snapshot.Invites.Add(new Arena.Social.SocialInvite
		{
			InviteId = "0123456789abcdef0123456789abcdef",
			From = new Arena.Social.SocialPerson { Id = snapshot.Friends[1].Id, Nickname = snapshot.Friends[1].Nickname },
			ExpiresIn = 42,
			PartySize = 2
		});
		return snapshot;
	}

	/// <summary>
	/// A system line gets an empty sender whatever from is given; the time is the current UTC clock
	/// minus minutesAgo, so 42 means 42 minutes before the call, and the shown times move with each
	/// run.
	/// </summary>
	private static Arena.Social.SocialChatMessage Line(string id, Arena.Social.SocialPerson from,
		string to, string text, string channel, int minutesAgo, bool system = false)
	{
		return new Arena.Social.SocialChatMessage
		{
			Id = id,
			Channel = channel,
			From = system ? new Arena.Social.SocialPerson() : from,
			To = to,
			Text = text,
			System = system,
			At = DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
		};
	}

	/// <summary>A short exchange, with lines from both sides.</summary>
	public static System.Collections.Generic.List<Arena.Social.SocialChatMessage> Dm(Arena.Social.SocialSnapshot snapshot,
		Arena.Social.SocialFriend friend)
	{
		// Lines alternate between the friend and the viewer, oldest first (42, 40, 39 then 3
		// minutes ago), and each line's To holds the other side's id.
		var self = snapshot.Self;
		var other = new Arena.Social.SocialPerson { Id = friend.Id, Nickname = friend.Nickname };
		return new System.Collections.Generic.List<Arena.Social.SocialChatMessage>
		{
			Line("d_1", other, self.Id, "Akşam dereceli var mı?", "dm", 42),
			Line("d_2", self, friend.Id, "Var, 21:00 gibi. Ak Ana'yla gelirim.", "dm", 40),
			Line("d_3", other, self.Id, "Tamam, ben Tepegöz alırım. Partiye çağır.", "dm", 39),
			Line("d_4", self, friend.Id, "Anlaştık, görüşürüz.", "dm", 3)
		};
	}

	/// <summary>The party thread: a join notice and two lines.</summary>
	public static System.Collections.Generic.List<Arena.Social.SocialChatMessage> PartyChat(
		Arena.Social.SocialSnapshot snapshot)
	{
		// Needs snapshot.Party set with at least two members; members[1] is Çolpan when the viewer
		// leads, but the viewer when not, so the join notice and first line then carry the
		// viewer's name.
		var members = snapshot.Party.Members;
		var other = new Arena.Social.SocialPerson { Id = members[1].Id, Nickname = members[1].Nickname };
		return new System.Collections.Generic.List<Arena.Social.SocialChatMessage>
		{
			Line("s_1", other, string.Empty, members[1].Nickname + " partiye katıldı.", "party", 6, system: true),
			Line("m_1", other, string.Empty, "Hazırım. Kim lider?", "party", 5),
			Line("m_2", snapshot.Self, string.Empty, "Ben kuruyorum, sıraya giriyoruz.", "party", 4)
		};
	}
}

/*
 * Data types for the social snapshot: people, friends with status and badges, requests, the party
 * with its lobby, and invites, plus the mapping from status names to SocialStatus.
 */
using System;
using System.Collections.Generic;

namespace Arena.Social
{
    // Durum adları; bilinmeyen ad => çevrimdışı.
    public static class SocialNames
    {
        public const string Launcher = "launcher";
        public const string Game = "game";
        public const string Menu = "menu";
        public const string Lobby = "lobby";
        public const string Match = "match";

        /// <summary>
        /// Reverses SocialLoopback.StatusName; Launcher, Menu and every other unmatched name,
        /// including null, give Offline.
        /// </summary>
        public static SocialStatus Status(string text)
        {
            switch (text)
            {
                case "online": return SocialStatus.Online;
                case Game: return SocialStatus.InGame;
                case "queue": return SocialStatus.InQueue;
                case Lobby: return SocialStatus.InLobby;
                case Match: return SocialStatus.InMatch;
                default: return SocialStatus.Offline;
            }
        }
    }

    public class SocialPerson
    {
        public string Id = string.Empty;
        public string Nickname = string.Empty;

        /// <summary>
        /// Fills only id and nickname, with "" as the default for each; fields that exist only on
        /// the subclass stay at their defaults.
        /// </summary>
        internal static T Read<T>(Dictionary<string, object> source) where T : SocialPerson, new()
        {
            var person = new T();
            person.Id = SocialJson.String(source, "id", "");
            person.Nickname = SocialJson.String(source, "nickname", "");
            return person;
        }
    }

    public sealed class SocialFriend : SocialPerson
    {
        public SocialStatus Status;
        public int Badge;
        public int Badge2v2;
        public bool Accepted;
    }

    public sealed class SocialRequest : SocialPerson
    {
        public string At = string.Empty;
    }

    public sealed class SocialPartyLobby
    {
        public string Code = string.Empty;
        public int TeamSize;
    }

    public sealed class SocialParty
    {
        public string LeaderId = string.Empty;
        public List<SocialFriend> Members = new List<SocialFriend>();
        public List<SocialPerson> Pending = new List<SocialPerson>();
        public SocialPartyLobby Lobby;
        /// <summary>
        /// Six members unless the data sets another value.
        /// </summary>
        public int Capacity = 6;

        public bool IsMember(string id)
        {
            // Compares ids exactly and stops at the first match.
            foreach (SocialFriend member in Members) if (member.Id == id) return true;
            return false;
        }
    }

    public sealed class SocialInvite
    {
        public string InviteId = string.Empty;
        public SocialPerson From = new SocialPerson();
        public int ExpiresIn;
        public int PartySize;
        /// <summary>
        /// Must use the same clock and units as the now passed to RemainingSeconds.
        /// </summary>
        public double ReceivedAt;

        public double RemainingSeconds(double now)
        {
            // Subtracts elapsed time and clamps at zero: ExpiresIn 30 and ReceivedAt 100 give 18
            // at now 112 and 0 at now 140.
            return Math.Max(0, ExpiresIn - (now - ReceivedAt));
        }
    }
}

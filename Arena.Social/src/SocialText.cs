/*
 * Converts ranked ladder points into league, division and badge, and builds the Turkish texts
 * shown to the player. SocialRanks holds the ladder arithmetic, all derived from a clamped step of
 * 100 points, and BadgeName goes the other way, from a badge to a league name. SocialText formats
 * durations, statuses, a rank's last result and notices; Notice hands RankChanged notices to
 * RankChange. Numbers are written with the invariant culture.
 */
using System;
using System.Globalization;
using System.Text;

namespace Arena.Social
{
    // Lig kuralları: her 100 puan bir basamak; üç bölümlü dört lig (basamak 0..11),
    // 1200 ve üstü bölümsüz en üst lig. Rozet = basamak + 1 (1..13); 14 yerleşmemiş.
    public static class SocialRanks
    {
        public const int StepPoints = 100;
        public const int Divisions = 3;
        public const int TopLeague = 4;
        /// <summary>
        /// 4 leagues × 3 divisions × 100 points = 1200, where the top league starts.
        /// </summary>
        public const int TopLadder = TopLeague * Divisions * StepPoints;
        public const int Unplaced = 14;

        static readonly string[] Leagues = { "Er", "Alp", "Batur", "Bey", "Kağan" };
        static readonly string[] Numerals = { "I", "II", "III" };

        /// <summary>
        /// Clamps to 0..1200 before dividing, so the step is 0..12: -50 gives 0, 745 gives 7, and
        /// 1350 gives 12.
        /// </summary>
        static int Step(int ladder)
        {
            return Math.Min(Math.Max(ladder, 0), TopLadder) / StepPoints;
        }

        /// <summary>
        /// 745 → step 7 → league 2; anything from 1200 up gives 12 / 3 = 4, the top league.
        /// </summary>
        public static int League(int ladder)
        {
            return Step(ladder) / Divisions;
        }

        /// <summary>
        /// 1..3 inside a league, counting up; the top league has none (0).
        /// </summary>
        public static int Division(int ladder)
        {
            // 745 → step 7 → 7 % 3 + 1 = 2; 0..99 gives 1, and 200..299 gives 3.
            return ladder >= TopLadder ? 0 : Step(ladder) % Divisions + 1;
        }

        /// <summary>
        /// Points above the division's floor; in the top league, points above 1200 without a cap.
        /// </summary>
        public static int PointsInDivision(int ladder)
        {
            // 1350 gives 150; below 1200, 745 gives 45, and negatives give 0.
            if (ladder >= TopLadder) return ladder - TopLadder;
            return Math.Max(ladder, 0) % StepPoints;
        }

        public static int BadgeOf(int ladder)
        {
            // 0..99 gives badge 1 and 1200 and above gives badge 13, so 14 never comes from
            // points.
            return Step(ladder) + 1;
        }

        public static string BadgeName(int badge)
        {
            // Badge 0, negatives, 14 (unplaced) and anything above share one fallback name.
            if (badge < 1 || badge >= Unplaced) return "Çırak";
            int step = badge - 1;
            int league = step / Divisions;
            // Badge 8 → step 7 → league 2 with numeral index 1 → "Batur II"; badge 13 → league 4 →
            // "Kağan" with no numeral.
            return league >= TopLeague ? Leagues[TopLeague] : Leagues[league] + " " + Numerals[step % Divisions];
        }
    }

    // Kullanıcıya giden Türkçe metinler.
    public static class SocialText
    {
        public static string Duration(int seconds)
        {
            // Negatives show as 0 sn, and from an hour up the seconds are dropped: 125 → "2 dk 5
            // sn", 3725 → "1 sa 2 dk", 3600 → "1 sa".
            if (seconds < 0) seconds = 0;
            if (seconds < 60) return seconds.ToString(CultureInfo.InvariantCulture) + " sn";
            if (seconds < 3600)
            {
                int rest = seconds % 60;
                return (seconds / 60).ToString(CultureInfo.InvariantCulture) + " dk"
                    + (rest > 0 ? " " + rest.ToString(CultureInfo.InvariantCulture) + " sn" : string.Empty);
            }
            int minutes = seconds % 3600 / 60;
            return (seconds / 3600).ToString(CultureInfo.InvariantCulture) + " sa"
                + (minutes > 0 ? " " + minutes.ToString(CultureInfo.InvariantCulture) + " dk" : string.Empty);
        }

        public static string Status(SocialStatus status)
        {
            switch (status)
            {
                case SocialStatus.Online: return "Çevrimiçi";
                case SocialStatus.Away: return "Uzakta";
                case SocialStatus.InParty: return "Partide";
                case SocialStatus.InGame: return "Oyunda";
                case SocialStatus.InQueue: return "Sırada";
                case SocialStatus.InLobby: return "Lobide";
                case SocialStatus.InMatch: return "Maçta";
                // Offline and any value without a case share the offline text.
                default: return "Çevrimdışı";
            }
        }

        /// <summary>
        /// The result of the rank's last game: placement progress, the league reached when the
        /// placement ends, or the point change with promotion, demotion and shield use.
        /// </summary>
        public static string RankChange(SocialRank rank)
        {
            StringBuilder text = new StringBuilder();
            // Only the 2v2 ladder gets a mode prefix; 3v3 text has none.
            if (rank.Mode == SocialModes.Duo) text.Append("2v2: ");
            SocialRankChange last = rank.Last;
            // Team placement is shown whenever Last has one above 0, during placement as well.
            if (last != null && last.TeamPlacement > 0)
                text.Append("Takımın ").Append(last.TeamPlacement.ToString(CultureInfo.InvariantCulture)).Append(". oldu. ");
            // An unplaced rank shows only its progress, e.g. 3/5, and no point change.
            if (!rank.Placed)
            {
                text.Append("Yerleştirme ").Append(rank.PlacementGames.ToString(CultureInfo.InvariantCulture))
                    .Append('/').Append(rank.PlacementTotal.ToString(CultureInfo.InvariantCulture)).Append('.');
                return text.ToString();
            }
            // A placed rank with no last game gives the current league; the game that ended
            // placement gives the league reached, with no point change.
            if (last == null || last.PlacementFinished)
            {
                text.Append(last == null ? "Ligin: " : "Yerleştirme bitti, ligin: ").Append(rank.Name).Append('.');
                return text.ToString();
            }
            // Positive deltas get an explicit +, negatives carry their own -, and 0 shows as "0
            // puan".
            text.Append(last.Delta > 0 ? "+" : string.Empty).Append(last.Delta.ToString(CultureInfo.InvariantCulture)).Append(" puan");
            if (last.Penalized) text.Append(" (maçtan ayrılma cezası)");
            text.Append('.');
            // Promotion is checked before demotion, so at most one of the two lines appears; the
            // shield line is added on its own.
            if (last.Promoted) text.Append(" Yükseldin: ").Append(rank.Name).Append('.');
            else if (last.Demoted) text.Append(" Düştün: ").Append(rank.Name).Append('.');
            if (last.ShieldUsed) text.Append(" Koruma seni düşmekten kurtardı.");
            return text.ToString();
        }

        public static string Notice(SocialNotice notice)
        {
            // A null Person leaves who empty.
            string who = notice.Person != null ? notice.Person.Nickname : string.Empty;
            switch (notice.Kind)
            {
                case SocialNoticeKind.FriendRequest: return who + " arkadaşlık isteği gönderdi.";
                case SocialNoticeKind.FriendAccepted: return who + " arkadaşlık isteğini kabul etti.";
                case SocialNoticeKind.PartyChanged: return "Parti değişti.";
                case SocialNoticeKind.PartyInvite: return who + " seni partisine davet ediyor.";
                case SocialNoticeKind.QueueFound: return "Maç bulundu; kabul etmeyi unutma.";
                case SocialNoticeKind.QueueMatched: return "Maç hazır; oyun başlıyor.";
                case SocialNoticeKind.QueueDropped: return "Sıradan çıkıldı.";
                // A RankChanged notice without a Rank gets a generic line.
                case SocialNoticeKind.RankChanged: return notice.Rank != null ? RankChange(notice.Rank) : "Sıralaman değişti.";
                case SocialNoticeKind.PartyLobby:
                    // A missing Lobby gives size 0, shown as 0v0; an empty nickname is replaced
                    // with the generic party-leader wording.
                    int size = notice.Lobby != null ? notice.Lobby.TeamSize : 0;
                    return (who.Length > 0 ? who : "Parti lideri") + " "
                        + size.ToString(CultureInfo.InvariantCulture) + "v" + size.ToString(CultureInfo.InvariantCulture) + " Kurultay lobisi kurdu.";
                // Kinds without a case give an empty string.
                default: return string.Empty;
            }
        }
    }
}

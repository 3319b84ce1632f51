using System.Collections.Generic;

namespace Arena.Launcher;

/// <summary>
/// Season leaderboard contract returned by <c>GET /ranked/leaderboard</c>.
/// </summary>
/// <param name="Season">Current season slug (e.g. "season-2"). Used as the panel's caption.</param>
/// <param name="Top">The leaderboard rows.</param>
/// <param name="MyRank">The caller's rank, or <c>null</c> if they have none.</param>
/// <param name="Me">The caller's own rank details.</param>
/// <param name="Placed">Number of placed players this season.</param>
public sealed record Leaderboard(
    string                        Season,
    IReadOnlyList<LeaderboardEntry> Top,
    int?                          MyRank,
    RankInfo                      Me,
    int                           Placed);

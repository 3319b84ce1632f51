/*
 * Immutable records carrying a player's seasonal rank and leaderboard rows, compared by value.
 */
namespace Arena.Launcher;

public sealed record RankInfo(
    string Season,
    bool Placed,
    int PlacementGames,
    int PlacementTotal,
    int Ladder,
    int League,
    int Division,
    int Points,
    string Name,
    int Badge,
    bool Shield,
    int Games);

/// <summary>
/// Hidden defaults to false, so constructors may omit it.
/// </summary>
public sealed record LeaderboardEntry(
    int Rank,
    string Nickname,
    int League,
    int Division,
    int Points,
    int Ladder,
    int Badge,
    bool Hidden = false);

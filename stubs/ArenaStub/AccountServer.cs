// Stand-in for the account server (a sign-in service, plain, in memory): accounts with hashed
// passwords, sessions with expiring bearer tokens and rotating refresh tokens, one-time launch
// codes that open a game session, and the ranked ladder. Routes and bodies as AccountClient and
// LauncherCli use them; errors are {code, retryAfterSeconds}.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Arena.Social;

namespace ArenaStub;

public sealed class Account
{
    public string Id = string.Empty;
    public string UserName = string.Empty;
    public string Nickname = string.Empty;
    public byte[] Salt = [];
    public byte[] Hash = [];
    public DateTimeOffset NicknameSetAt;
    public readonly List<DateTimeOffset> Failures = [];
    public readonly Ladder Trio = new(SocialModes.Trio), Duo = new(SocialModes.Duo);
    // Social side (SocialHub.cs).
    public readonly HashSet<string> Friends = [], Blocked = [];
    public readonly List<string> Muted = [];
    public readonly Dictionary<string, DateTimeOffset> Outgoing = [];
    public readonly Dictionary<string, int> Unread = [];
    public readonly Queue<DateTimeOffset> Sent = new();
    public bool Filter = true;
    public Party? Party;

    public Ladder LadderOf(string mode) => mode == SocialModes.Duo ? Duo : Trio;
}

public sealed class Session(string accountId, bool game)
{
    public readonly string AccountId = accountId;
    /// <summary>Opened by a launch code: the game's own session.</summary>
    public readonly bool Game = game;
    public string Refresh = string.Empty;
    public bool Closed;
}

public sealed partial class StubState(StubOptions options, Microsoft.AspNetCore.SignalR.IHubContext<SocialHub> hub)
{
    public const int NicknameChangeDays = 30;
    public readonly StubOptions Options = options;
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.Ordinal);
    readonly Dictionary<string, Session> _byRefresh = new(StringComparer.Ordinal);
    readonly Dictionary<string, (Session Session, DateTimeOffset Expires)> _byAccess = new(StringComparer.Ordinal);
    readonly Dictionary<string, (string AccountId, DateTimeOffset Expires)> _launchCodes = new(StringComparer.Ordinal);
    readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Every change and the pushes it causes run under this one gate, in order.</summary>
    public async Task<IDisposable> LockAsync()
    {
        await _gate.WaitAsync();
        return new Release(_gate);
    }

    sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) gate.Release(); }
    }

    public static DateTimeOffset Now => DateTimeOffset.UtcNow;

    public static string Token() => System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    public Account? ByUserName(string name)
        => Accounts.Values.FirstOrDefault(a => string.Equals(a.UserName, name, StringComparison.OrdinalIgnoreCase));

    public Account? ByNickname(string nickname)
        => Accounts.Values.FirstOrDefault(a => string.Equals(a.Nickname, nickname, StringComparison.OrdinalIgnoreCase));

    /// <summary>Opens a session (or rotates its refresh token) and writes the session reply.</summary>
    public object Issue(Account account, Session session, string? recoveryCode = null)
    {
        if (session.Refresh.Length > 0) _byRefresh.Remove(session.Refresh);
        session.Refresh = Token();
        _byRefresh[session.Refresh] = session;
        var access = Token();
        _byAccess[access] = (session, Now.AddSeconds(Options.TokenSeconds));
        return new
        {
            accountId = account.Id, userName = account.UserName, nickname = account.Nickname,
            accessToken = access, expiresIn = Options.TokenSeconds, refreshToken = session.Refresh,
            mustChangePassword = false, recoveryCode,
        };
    }

    public Session? ByRefresh(string? token)
        => token is not null && _byRefresh.TryGetValue(token, out var session) ? session : null;

    /// <summary>The live session of a bearer token; expired tokens are forgotten.</summary>
    public Session? Authenticate(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_byAccess.TryGetValue(token, out var entry)) return null;
        if (entry.Expires > Now && !entry.Session.Closed && Accounts.ContainsKey(entry.Session.AccountId))
            return entry.Session;
        _byAccess.Remove(token);
        return null;
    }

    public void Close(Session session)
    {
        session.Closed = true;
        _byRefresh.Remove(session.Refresh);
        foreach (var token in _byAccess.Where(e => e.Value.Session == session).Select(e => e.Key).ToList())
            _byAccess.Remove(token);
    }

    public void CloseAll(string accountId)
    {
        foreach (var session in _byRefresh.Values.Where(s => s.AccountId == accountId).ToList()) Close(session);
    }

    public string NewLaunchCode(string accountId)
    {
        var code = Token();
        _launchCodes[code] = (accountId, Now.AddSeconds(Options.LaunchCodeSeconds));
        return code;
    }

    /// <summary>A code opens one session, once, before it expires.</summary>
    public Account? TakeLaunchCode(string? code)
    {
        if (code is null || !_launchCodes.Remove(code, out var entry) || entry.Expires <= Now) return null;
        return Accounts.GetValueOrDefault(entry.AccountId);
    }

    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }
}

/// <summary>One ranked ladder (3v3 or 2v2) of an account.</summary>
public sealed class Ladder(string mode)
{
    public const int PlacementTotal = 5;
    public const string Season = "Sezon 1";
    public readonly string Mode = mode;
    public int Points, Games, PlacementGames;
    public bool Shield;
    public SocialRankChange? Last;
    public readonly List<SocialRecentMatch> Recent = [];

    public bool Placed => PlacementGames >= PlacementTotal;
    public int Badge => Placed ? SocialRanks.BadgeOf(Points) : SocialRanks.Unplaced;

    /// <summary>A result: win or loss by team placement; placement games count double; a shield
    /// (won by a promotion) keeps the division once.</summary>
    public void Record(int teamPlacement, int teams, string hero)
    {
        var placing = !Placed;
        var delta = (int)Math.Round(40.0 * (teams + 1 - 2 * teamPlacement) / (teams - 1));
        if (placing) delta *= 2;
        var before = Points;
        var step = SocialRanks.BadgeOf(before);
        var after = Math.Max(0, before + delta);
        var shieldUsed = false;
        if (!placing && Shield && SocialRanks.BadgeOf(after) < step)
        {
            after = (step - 1) * SocialRanks.StepPoints;
            Shield = false;
            shieldUsed = true;
        }
        var promoted = !placing && SocialRanks.BadgeOf(after) > step;
        var demoted = !placing && SocialRanks.BadgeOf(after) < step;
        if (promoted) Shield = true;
        Points = after;
        Games++;
        if (placing) PlacementGames++;
        var at = SocialHub.Iso(StubState.Now);
        Last = new SocialRankChange
        {
            At = at, Placement = teamPlacement, TeamPlacement = teamPlacement, Delta = after - before,
            PointsBefore = before, PointsAfter = after, PlacedBefore = !placing, PlacementFinished = placing && Placed,
            Promoted = promoted, Demoted = demoted, ShieldUsed = shieldUsed,
            Humans = teams * (Mode == SocialModes.Duo ? 2 : 3),
        };
        Recent.Insert(0, new SocialRecentMatch
        {
            At = at, TeamPlacement = teamPlacement, Teams = teams, Hero = hero, Delta = after - before,
            PlacementGame = placing, Mode = Mode,
        });
        if (Recent.Count > 10) Recent.RemoveAt(10);
    }

    public SocialRank ToRank() => new()
    {
        Season = Season, Placed = Placed, PlacementGames = PlacementGames, PlacementTotal = PlacementTotal,
        Ladder = Placed ? Points : 0, League = Placed ? SocialRanks.League(Points) : 0,
        Division = Placed ? SocialRanks.Division(Points) : 0, Points = Placed ? SocialRanks.PointsInDivision(Points) : 0,
        Name = SocialRanks.BadgeName(Badge), Badge = Badge, Shield = Shield, Games = Games, Last = Last, Mode = Mode,
        Recent = [.. Recent],
    };

    public object ToInfo()
    {
        var rank = ToRank();
        return new
        {
            season = rank.Season, placed = rank.Placed, placementGames = rank.PlacementGames,
            placementTotal = rank.PlacementTotal, ladder = rank.Ladder, league = rank.League, division = rank.Division,
            points = rank.Points, name = rank.Name, badge = rank.Badge, shield = rank.Shield, games = rank.Games,
        };
    }
}

public static class AccountServer
{
    public const string KvkkVersion = "2025-1";
    public const string KvkkText =
        "Kişisel Verilerin Korunması Kanunu (KVKK) kapsamında aydınlatma metni. Hesabın için kullanıcı adın, " +
        "takma adın ve şifrenin özeti saklanır; maç sonuçların sıralama için işlenir. Verilerin üçüncü kişilerle " +
        "paylaşılmaz. Hesabını dilediğin an silebilirsin; silinen hesabın bütün verileri kaldırılır.";

    sealed record Body(string? UserName, string? Nickname, string? Password, string? KvkkVersion,
        string? RefreshToken, string? Code, string? Mode, int TeamPlacement, int Teams, string? Hero);

    public static IResult Error(int status, string code, int retryAfter = 0, HttpContext? context = null)
    {
        if (retryAfter > 0 && context is not null)
            context.Response.Headers.RetryAfter = retryAfter.ToString(CultureInfo.InvariantCulture);
        return Results.Json(new { code, retryAfterSeconds = retryAfter }, statusCode: status);
    }

    static IResult Unauthorized() => Error(401, "unauthorized");

    static byte[] Hash(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);

    static bool Verify(Account account, string password)
        => CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.Hash);

    static bool ValidUserName(string name)
        => name.Length is >= 3 and <= 32 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '.' or '-');

    static bool ValidNickname(string nickname)
        => nickname.Length is >= 3 and <= 16 && nickname.All(c => char.IsLetterOrDigit(c) || c == '_');

    static string RecoveryCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var code = new StringBuilder();
        for (var i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0) code.Append('-');
            code.Append(alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
        }
        return code.ToString();
    }

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<StubState>();
        var releases = app.Services.GetRequiredService<Releases>();

        app.MapGet("/health", () => Results.Text("Healthy"));
        app.MapGet("/game/info", () => new
        {
            gameVersion = state.Options.GameVersion.Length > 0 ? state.Options.GameVersion : releases.ServerGameVersion(),
        });
        app.MapGet("/legal/kvkk", () => new { version = KvkkVersion, text = KvkkText });

        app.MapPost("/auth/register", async (Body? body) =>
        {
            var user = (body?.UserName ?? string.Empty).Trim();
            var nickname = (body?.Nickname ?? string.Empty).Trim();
            var password = body?.Password ?? string.Empty;
            if (!ValidUserName(user)) return Error(400, "invalid_username");
            if (!ValidNickname(nickname)) return Error(400, "invalid_nickname");
            if (password.Length < 8) return Error(400, "weak_password");
            if (body?.KvkkVersion != KvkkVersion) return Error(400, "kvkk_required");
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Hash(password, salt);
            var recovery = RecoveryCode();
            using (await state.LockAsync())
            {
                if (state.ByUserName(user) is not null) return Error(409, "username_taken");
                if (state.ByNickname(nickname) is not null) return Error(409, "nickname_taken");
                var account = new Account
                {
                    Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), UserName = user, Nickname = nickname,
                    Salt = salt, Hash = hash, NicknameSetAt = StubState.Now,
                };
                state.Accounts[account.Id] = account;
                return Results.Json(state.Issue(account, new Session(account.Id, false), recovery));
            }
        });

        app.MapPost("/auth/login", async (Body? body, HttpContext context) =>
        {
            using (await state.LockAsync())
            {
                var account = state.ByUserName((body?.UserName ?? string.Empty).Trim());
                if (account is not null)
                {
                    // Five wrong passwords within a minute lock the name for the rest of that minute.
                    account.Failures.RemoveAll(t => t <= StubState.Now.AddMinutes(-1));
                    if (account.Failures.Count >= 5)
                        return Error(429, "rate_limited",
                            (int)Math.Ceiling((account.Failures[0].AddMinutes(1) - StubState.Now).TotalSeconds), context);
                }
                if (account is null || !Verify(account, body?.Password ?? string.Empty))
                {
                    account?.Failures.Add(StubState.Now);
                    return Error(401, "invalid_credentials");
                }
                account.Failures.Clear();
                return Results.Json(state.Issue(account, new Session(account.Id, false)));
            }
        });

        app.MapPost("/auth/refresh", async (Body? body) =>
        {
            using (await state.LockAsync())
            {
                var session = state.ByRefresh(body?.RefreshToken);
                if (session is null || !state.Accounts.TryGetValue(session.AccountId, out var account))
                    return Error(401, "invalid_refresh_token");
                return Results.Json(state.Issue(account, session));
            }
        });

        app.MapPost("/auth/logout", async (Body? body) =>
        {
            using (await state.LockAsync())
            {
                if (state.ByRefresh(body?.RefreshToken) is { } session) state.Close(session);
                return Results.NoContent();
            }
        });

        app.MapPost("/auth/delete", async (Body? body, HttpRequest request) =>
        {
            using (await state.LockAsync())
            {
                if (state.Authenticate(StubState.Bearer(request)) is not { } session) return Unauthorized();
                var account = state.Accounts[session.AccountId];
                if (!Verify(account, body?.Password ?? string.Empty)) return Error(403, "wrong_password");
                state.CloseAll(account.Id);
                await state.RemoveAccountAsync(account);
                return Results.NoContent();
            }
        });

        app.MapGet("/auth/me", async (HttpRequest request) =>
        {
            using (await state.LockAsync())
            {
                if (state.Authenticate(StubState.Bearer(request)) is not { } session) return Unauthorized();
                var account = state.Accounts[session.AccountId];
                var wait = account.NicknameSetAt.AddDays(StubState.NicknameChangeDays) - StubState.Now;
                return Results.Json(new
                {
                    userName = account.UserName, nickname = account.Nickname,
                    nicknameChangeInSeconds = Math.Max(0, (int)Math.Ceiling(wait.TotalSeconds)),
                });
            }
        });

        app.MapGet("/ranked/me", async (HttpRequest request) =>
        {
            using (await state.LockAsync())
            {
                if (state.Authenticate(StubState.Bearer(request)) is not { } session) return Unauthorized();
                return Results.Json(state.Accounts[session.AccountId].Trio.ToInfo());
            }
        });

        app.MapGet("/ranked/leaderboard", async (HttpRequest request) =>
        {
            using (await state.LockAsync())
            {
                if (state.Authenticate(StubState.Bearer(request)) is not { } session) return Unauthorized();
                var placed = state.Accounts.Values.Where(a => a.Trio.Placed)
                    .OrderByDescending(a => a.Trio.Points).ThenByDescending(a => a.Trio.Games)
                    .ThenBy(a => a.Nickname, StringComparer.Ordinal).ToList();
                var top = placed.Take(100).Select((a, i) => new
                {
                    rank = i + 1, nickname = a.Nickname, league = SocialRanks.League(a.Trio.Points),
                    division = SocialRanks.Division(a.Trio.Points), points = SocialRanks.PointsInDivision(a.Trio.Points),
                    ladder = a.Trio.Points, badge = a.Trio.Badge, hidden = false,
                }).ToList();
                var mine = placed.FindIndex(a => a.Id == session.AccountId);
                return Results.Json(new
                {
                    season = Ladder.Season, top, myRank = mine >= 0 ? mine + 1 : (int?)null,
                    me = state.Accounts[session.AccountId].Trio.ToInfo(), placed = placed.Count,
                });
            }
        });

        app.MapPost("/auth/launch-code", async (HttpRequest request) =>
        {
            using (await state.LockAsync())
            {
                if (state.Authenticate(StubState.Bearer(request)) is not { } session) return Unauthorized();
                return Results.Json(new { code = state.NewLaunchCode(session.AccountId), expiresIn = state.Options.LaunchCodeSeconds });
            }
        });

        app.MapPost("/auth/launch-exchange", async (Body? body) =>
        {
            using (await state.LockAsync())
            {
                if (state.TakeLaunchCode(body?.Code) is not { } account) return Error(401, "launch_code_invalid");
                return Results.Json(state.Issue(account, new Session(account.Id, true)));
            }
        });

        // Stand-in only: records a ranked result (what the game server would report), so that the
        // ladder, the leaderboard and the rank toast have something to show.
        app.MapPost("/stub/ranked/result", async (Body? body) =>
        {
            using (await state.LockAsync())
            {
                if (state.ByNickname(body?.Nickname ?? string.Empty) is not { } account) return Error(404, "not_found");
                var teams = body!.Teams == 0 ? 2 : body.Teams;
                if (teams < 2 || body.TeamPlacement < 1 || body.TeamPlacement > teams) return Error(400, "invalid_request");
                var ladder = account.LadderOf(body.Mode ?? SocialModes.Trio);
                ladder.Record(body.TeamPlacement, teams, body.Hero ?? string.Empty);
                await state.PushAsync([account.Id]);
                return Results.Json(ladder.ToInfo());
            }
        });
    }
}

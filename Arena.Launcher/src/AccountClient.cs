/*
 * Wraps the account server's HTTP API for the launcher: registration, login, resuming a stored
 * session, account and ranked queries, launch codes and logout. Every request passes through
 * SendAsync, which turns transport failures and non-success statuses into ApiException, and
 * ReadAsync then parses and disposes the response. Authenticated calls go through AuthorizedAsync,
 * which refreshes the access token when it is missing or near expiry and retries once on a 401.
 * The token fields and the remember flag are shared state, set by AcceptAsync and cleared by
 * Forget, and RefreshAsync runs refreshes one at a time. When remember is set, the vault mirrors
 * the refresh token and names for the base URL.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Arena.Launcher;

/// <summary>Hesap sunucusuyla konuşan Arena'ya özel istemci.</summary>
public sealed class AccountClient
{
    /// <summary>Erişim tokeninin bitiminden bu kadar önce yenilenir.</summary>
    public const int RefreshMarginSeconds = 60;

    /// <summary>
    /// Filled from session and account responses; empty until a login, registration or resume
    /// supplies them.
    /// </summary>
    public string UserName { get; private set; } = string.Empty;
    public string Nickname { get; private set; } = string.Empty;
    public string AccountId { get; private set; } = string.Empty;
    /// <summary>
    /// Rewritten by every IsHealthyAsync call: empty on success, otherwise an HTTP status with a
    /// body excerpt or an exception description.
    /// </summary>
    public string LastHealthError { get; private set; } = string.Empty;
    readonly HttpClient _http;
    readonly string _baseUrl;
    readonly SessionVault? _vault;
    readonly TimeProvider _time;
    /// <summary>
    /// Sent as the bearer token; null forces a refresh before the next authorized request.
    /// </summary>
    string? _access;
    /// <summary>
    /// Absolute UTC expiry, computed as the local time at receipt plus the server's ExpiresIn.
    /// </summary>
    DateTimeOffset _accessExpiresAt;
    /// <summary>
    /// Its presence alone defines SignedIn, so a session can be signed in while _access is null.
    /// </summary>
    string? _refresh;
    /// <summary>
    /// Decides whether refreshed sessions are written back to the vault; ResumeAsync always sets it
    /// to true.
    /// </summary>
    bool _remember;
    /// <summary>
    /// One-slot gate, so concurrent callers run at most one refresh at a time.
    /// </summary>
    readonly SemaphoreSlim _refreshGate = new(1, 1);

    public AccountClient(HttpClient http, string baseUrl, SessionVault? vault = null,
        TimeProvider? time = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUrl = (baseUrl ?? throw new ArgumentNullException(nameof(baseUrl))).TrimEnd('/');
        if (!IsAcceptableUrl(_baseUrl)) throw new ArgumentException("Sunucu adresi https olmalı.", nameof(baseUrl));
        _vault = vault;
        _time = time ?? TimeProvider.System;
    }

    public string BaseUrl => _baseUrl;
    public bool SignedIn => _refresh is not null;
    public bool MustChangePassword { get; private set; }

    /// <summary>Bu sunucu için kasada saklanan oturum; yoksa null.</summary>
    public StoredSession? Remembered => _vault?.Load(_baseUrl);

    /// <summary>Yenileme reddedilip oturum temizlenince sunucunun hata koduyla tetiklenir.</summary>
    public event Action<string>? SessionLost;

    public static bool IsAcceptableUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttps
               || (uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host == "localhost")));

    /// <summary>Sunucunun KVKK metnini okur.</summary>
    public async Task<KvkkText> GetKvkkAsync(CancellationToken cancel = default)
        => await ReadAsync<KvkkText>(await SendAsync(HttpMethod.Get, "/legal/kvkk", null, null, cancel), cancel);

    /// <summary>Sunucunun sağlık ucunun "Healthy" döndürdüğünü yoklar. Başarısızlığın nedeni
    /// LastHealthError'a yazılır.</summary>
    public async Task<bool> IsHealthyAsync(CancellationToken cancel = default)
    {
        try
        {
            // Calls HttpClient directly instead of SendAsync, so a non-success status becomes text
            // rather than a thrown ApiException.
            using var r = await _http.GetAsync(_baseUrl + "/health", cancel);
            var text = (await r.Content.ReadAsStringAsync(cancel)).Trim();
            // Needs both a success status and a trimmed body of exactly "Healthy", compared
            // case-sensitively.
            var ok = r.IsSuccessStatusCode && text == "Healthy";
            // The body is cut to 40 characters, so a 503 with body "Unhealthy" gives "HTTP 503
            // (Unhealthy)".
            LastHealthError = ok
                ? string.Empty
                : "HTTP " + ((int)r.StatusCode).ToString(CultureInfo.InvariantCulture)
                  + $" ({text[..Math.Min(40, text.Length)]})";
            return ok;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastHealthError = LauncherErrors.Describe(ex, 400);
            return false;
        }
    }

    /// <summary>Sunucunun bağlandığı oyun sürümü (istemcininki değil). Eski sunucuda "".</summary>
    public async Task<string> GetServerGameVersionAsync(CancellationToken cancel = default)
    {
        using var r = await SendAsync(HttpMethod.Get, "/game/info", null, null, cancel);
        // A missing GameVersion field yields an empty string rather than null.
        return (await ReadAsync<GameInfoBody>(r, cancel)).GameVersion ?? string.Empty;
    }

    /// <summary>Hesap açar ve oturumu başlatır.</summary>
    public async Task<SessionInfo> RegisterAsync(string userName, string nickname,
        string password, string kvkkVersion, bool remember, CancellationToken cancel = default)
    {
        var r = await SendAsync(HttpMethod.Post, "/auth/register",
            new { userName, nickname, password, kvkkVersion, channel = "launcher" }, null, cancel);
        // AcceptAsync stores the tokens and, depending on remember, saves or clears the vault
        // entry.
        return await AcceptAsync(r, remember, cancel);
    }

    public async Task<SessionInfo> LoginAsync(string userName, string password, bool remember,
        CancellationToken cancel = default)
    {
        var r = await SendAsync(HttpMethod.Post, "/auth/login", new { userName, password }, null, cancel);
        return await AcceptAsync(r, remember, cancel);
    }

    /// <summary>Kasada saklanan token ile oturumu yeniler. Kayıt yoksa null;
    /// geçici ağ arızasında ApiException fırlatır (saklanan kayıt korunur, çıkış yapılmış sayılmaz).</summary>
    public async Task<SessionInfo?> ResumeAsync(CancellationToken cancel = default)
    {
        // Returns null without touching state when there is no vault or no entry for this base
        // URL.
        var saved = _vault?.Load(_baseUrl);
        if (saved is null) return null;
        _refresh = saved.RefreshToken;
        _remember = true;
        UserName = saved.UserName;
        Nickname = saved.Nickname;
        // Clearing the access token makes RefreshAsync skip its early return and always contact
        // the server.
        _access = null;
        try
        {
            // A 400 or 401 rejection inside RefreshAsync has already called Forget and raised
            // SessionLost before it reaches here.
            await RefreshAsync(cancel);
        }
        catch (ApiException e) when (e.IsNetwork || e.Code == "rate_limited")
        {
            // On network errors or rate limiting the refresh token is dropped from memory, so
            // SignedIn becomes false, but the vault entry stays for a later attempt.
            _refresh = null;
            throw;
        }
        // AccountId and MustChangePassword come from the refresh response; a resume never returns
        // a recovery code.
        return new SessionInfo(AccountId, UserName, Nickname, MustChangePassword, null);
    }

    public async Task<AccountInfo> GetAccountAsync(CancellationToken cancel = default)
    {
        var body = await ReadAsync<AccountBody>(
            await AuthorizedAsync(HttpMethod.Get, "/auth/me", null, cancel), cancel);
        return AcceptAccount(body);
    }

    public async Task<RankInfo> GetRankAsync(CancellationToken cancel = default)
        => await ReadAsync<RankInfo>(
            await AuthorizedAsync(HttpMethod.Get, "/ranked/me", null, cancel), cancel);

    public async Task<Leaderboard> GetLeaderboardAsync(CancellationToken cancel = default)
    {
        var lb = await ReadAsync<Leaderboard>(
            await AuthorizedAsync(HttpMethod.Get, "/ranked/leaderboard", null, cancel), cancel);
        // A leaderboard without a Top list is treated as a malformed response.
        return lb.Top is not null ? lb : throw new ApiException("bad_response", 0, 0);
    }

    public async Task DeleteAccountAsync(string password, CancellationToken cancel = default)
    {
        using var r = await AuthorizedAsync(HttpMethod.Post, "/auth/delete", new { password }, cancel);
        await EnsureSuccessAsync(r, cancel);
        // The local session is cleared only after the server accepts the deletion.
        Forget();
    }

    public async Task LogoutAsync(CancellationToken cancel = default)
    {
        // The token is captured before Forget clears it, so local sign-out happens even if the
        // server call fails.
        var refresh = _refresh;
        Forget();
        if (refresh is null) return;
        try
        {
            // Revocation is best effort: any ApiException, including a network failure, is
            // swallowed.
            using var _ = await SendAsync(HttpMethod.Post, "/auth/logout",
                new { refreshToken = refresh }, null, cancel);
        }
        catch (ApiException)
        {
        }
    }

    /// <summary>Giden isteklerde kullanılacak erişim tokeni (gerekirse yeniletilir). Oturum yoksa null.</summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancel = default)
    {
        if (_refresh is null) return null;
        // Same staleness test as AuthorizedAsync: a 3600-second token received at time T counts as
        // stale from T+3540 seconds onward.
        if (_access is null || _time.GetUtcNow() >= _accessExpiresAt.AddSeconds(-RefreshMarginSeconds))
        {
            // Yenileme başarısızsa oturum yokmuş gibi null döner.
            try { await RefreshAsync(cancel); }
            catch (ApiException) { return null; }
        }
        return _access;
    }

    /// <summary>Oyuna sunulacak başlatma kodu.</summary>
    public async Task<LaunchCode> GetLaunchCodeAsync(CancellationToken cancel = default)
    {
        var code = await ReadAsync<LaunchCode>(
            await AuthorizedAsync(HttpMethod.Post, "/auth/launch-code", new { }, cancel), cancel);
        // A missing or empty code counts as a bad response.
        return string.IsNullOrEmpty(code.Code) ? throw new ApiException("bad_response", 0, 0) : code;
    }

    public void Forget()
    {
        _access = null;
        _refresh = null;
        AccountId = Nickname = string.Empty;
        MustChangePassword = false;
        // Also removes the stored session, so a later ResumeAsync returns null.
        _vault?.Clear();
    }

    AccountInfo AcceptAccount(AccountBody body)
    {
        if (string.IsNullOrEmpty(body.Nickname)) throw new ApiException("bad_response", 0, 0);
        // Compared ordinally; the vault is rewritten only when the nickname really changed and the
        // session is remembered with a live refresh token.
        var changed = !string.Equals(Nickname, body.Nickname, StringComparison.Ordinal);
        Nickname = body.Nickname;
        if (changed && _remember && _refresh is not null)
            _vault?.Save(new StoredSession(_baseUrl, UserName, Nickname, _refresh));
        // UserName falls back to the cached value when the server omits it.
        return new AccountInfo(body.UserName ?? UserName, body.Nickname, body.NicknameChangeInSeconds);
    }

    async Task<SessionInfo> AcceptAsync(HttpResponseMessage response, bool remember, CancellationToken cancel)
    {
        var body = await ReadAsync<SessionBody>(response, cancel);
        // Any missing token or a non-positive lifetime throws before existing state is touched.
        if (string.IsNullOrEmpty(body.AccessToken) || string.IsNullOrEmpty(body.RefreshToken)
            || body.ExpiresIn <= 0)
            throw new ApiException("bad_response", 0, 0);
        _access = body.AccessToken;
        _refresh = body.RefreshToken;
        _accessExpiresAt = _time.GetUtcNow().AddSeconds(body.ExpiresIn);
        _remember = remember;
        AccountId = body.AccountId ?? string.Empty;
        UserName = body.UserName ?? string.Empty;
        Nickname = body.Nickname ?? string.Empty;
        MustChangePassword = body.MustChangePassword;
        if (_vault is not null)
        {
            // Without remember the vault is cleared, so a login that is not remembered removes an
            // earlier stored session.
            if (remember) _vault.Save(new StoredSession(_baseUrl, UserName, Nickname, _refresh));
            else _vault.Clear();
        }
        return new SessionInfo(AccountId, UserName, Nickname, MustChangePassword,
            string.IsNullOrEmpty(body.RecoveryCode) ? null : body.RecoveryCode);
    }

    /// <summary>Geçerli erişim tokeniyle isteği yollar; 401 gelirse tokeni
    /// yeniletip tek kez daha dener.</summary>
    async Task<HttpResponseMessage> AuthorizedAsync(HttpMethod method, string path, object? body,
        CancellationToken cancel)
    {
        if (_refresh is null) throw new ApiException("signed_out", 401, 0);
        // Attempt 0 is the first try and attempt 1 the only retry.
        for (var attempt = 0; ; attempt++)
        {
            if (_access is null || _time.GetUtcNow() >= _accessExpiresAt.AddSeconds(-RefreshMarginSeconds))
                await RefreshAsync(cancel);
            try
            {
                return await SendAsync(method, path, body, _access, cancel);
            }
            catch (ApiException e) when (e.Status == 401 && e.Code == "unauthorized" && attempt == 0)
            {
                // A null access token forces the next pass to refresh before resending.
                _access = null;
            }
        }
    }

    async Task RefreshAsync(CancellationToken cancel)
    {
        // If cancelled while waiting, the exception leaves before the try block, so Release is not
        // called for a slot never taken.
        await _refreshGate.WaitAsync(cancel);
        try
        {
            // A Forget that ran while this call waited leaves no refresh token.
            if (_refresh is null) throw new ApiException("signed_out", 401, 0);
            // Bekleyen başka bir çağrı zaten yeniletmiş olabilir.
            if (_access is not null
                && _time.GetUtcNow() < _accessExpiresAt.AddSeconds(-RefreshMarginSeconds)) return;
            try
            {
                var r = await SendAsync(HttpMethod.Post, "/auth/refresh",
                    new { refreshToken = _refresh }, null, cancel);
                // Reuses _remember, so the vault policy chosen at login carries through refreshes.
                await AcceptAsync(r, _remember, cancel);
            }
            catch (ApiException e) when (e.Status == 401 || e.Status == 400)
            {
                Forget();
                SessionLost?.Invoke(e.Code);
                throw;
            }
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body,
        string? bearer, CancellationToken cancel)
    {
        // The request is disposed after sending; the returned response stays open for the caller
        // to read and dispose.
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        if (bearer is not null)
            request.Headers.Authorization = new("Bearer", bearer);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancel);
        }
        catch (Exception e) when (e is HttpRequestException
                                  || (e is TaskCanceledException && !cancel.IsCancellationRequested))
        {
            throw new ApiException("network", 0, 0, e);
        }
        if (response.IsSuccessStatusCode) return response;
        // ErrorAsync reads the error body before the response is disposed.
        using (response)
            throw await ErrorAsync(response, cancel);
    }

    static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, cancel);
    }

    static async Task<ApiException> ErrorAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        // Only the delta form of Retry-After is used, truncated to whole seconds; "Retry-After:
        // 30" gives 30, and the date form gives 0.
        var retry = (int)(response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0);
        var code = string.Empty;
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, cancel);
            code = body?.Code ?? string.Empty;
            // The body's RetryAfterSeconds is used only when the header supplied no positive
            // delay.
            if (retry <= 0) retry = body?.RetryAfterSeconds ?? 0;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException
                                  or HttpRequestException)
        {
        }
        // Fallback codes when the body has none: 429 gives rate_limited, 5xx gives server_error,
        // anything else bad_response, so a 502 with an HTML body gives server_error.
        if (code.Length == 0)
            code = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "rate_limited"
                : (int)response.StatusCode >= 500 ? "server_error" : "bad_response";
        return new ApiException(code, (int)response.StatusCode, retry);
    }

    static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancel)
    {
        using (response)
        {
            try
            {
                // A JSON null body is also reported as bad_response, with the response's status.
                return await response.Content.ReadFromJsonAsync<T>(Json, cancel)
                       ?? throw new ApiException("bad_response", (int)response.StatusCode, 0);
            }
            catch (JsonException e)
            {
                throw new ApiException("bad_response", (int)response.StatusCode, 0, e);
            }
        }
    }

    /// <summary>
    /// Web defaults write camelCase names and match incoming names case-insensitively.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Sunucunun yanıt alan adları büyük-küçük harfe duyarsız eşlenir.
    sealed record SessionBody(string? AccountId, string? UserName, string? Nickname,
        string? AccessToken, int ExpiresIn, string? RefreshToken, bool MustChangePassword,
        string? RecoveryCode);

    /// <summary>
    /// Missing numeric fields bind as 0, so an absent NicknameChangeInSeconds reads as 0.
    /// </summary>
    sealed record AccountBody(string? UserName, string? Nickname, int NicknameChangeInSeconds);

    sealed record GameInfoBody(string? GameVersion);

    sealed record ErrorBody(string? Code, int? RetryAfterSeconds);
}

/*
 * Logs in to a PHP portal, keeps the PHPSESSID session cookie in the HTTP client's cookie
 * container, and reads the user profile and CSRF token from whoami.php. LoginAsync and
 * TryRestoreAsync both end in FetchWhoAmIAsync. On success they set User and CsrfToken, save a
 * PortalSession through the store and raise AuthChanged, and LogoutAsync undoes all three. The
 * cookie container shared with PortalHttpClient is the common state: login expects the server to
 * put the cookie there, restore plants a saved one, and logout expires it.
 */
using System.Net;
using System.Text.Json.Serialization;
using Qualarex.Core.Http;
using Qualarex.Core.Models;

namespace Qualarex.Core.Services;

/// <summary>
/// Вход через PHP-портал: логинимся до ответа <c>{"success":true}</c> + <c>Set-Cookie: PHPSESSID=...</c>,
/// далее все вызовы идут с этим cookie, пока PHP-сессия жива.
///
/// <para>Сессия персистится через <see cref="ISessionStore"/>: при следующем запуске можно вызвать
/// <see cref="TryRestoreAsync"/>, чтобы не спрашивать пароль.</para>
/// </summary>
public sealed class AuthService
{
    public PortalUser? User { get; private set; }
    public string? CsrfToken { get; private set; }
    /// <summary>
    /// Both parts are required, so a whoami answer without csrf_token leaves the service
    /// unauthenticated even though User is set; ChatService checks this before every request.
    /// </summary>
    public bool IsAuthenticated => User is not null && !string.IsNullOrEmpty(CsrfToken);

    private readonly PortalHttpClient _http;
    private readonly ISessionStore _store;

    public AuthService(PortalHttpClient http, ISessionStore store)
    {
        _http = http;
        _store = store;
    }

    /// <summary>
    /// Отправляет POST /login.php {username,password}. На успех — сохраняет PHPSESSID + CSRF в store.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        // Only timeouts or cancellation (TaskCanceledException) and transport errors
        // (HttpRequestException) become failed results; any other exception reaches the caller.
        try
        {
            // Login is posted without a CSRF token because the token only becomes known from
            // whoami once the session cookie exists.
            var resp = await _http.PostJsonAsync("/login.php", new { username, password }, csrfToken: null, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                // The server's "error" field is preferred; if the body is missing or unreadable
                // the message falls back to the status, e.g. "HTTP 403".
                var err = await SafeReadError(resp, ct).ConfigureAwait(false);
                return LoginResult.Fail(err ?? $"HTTP {(int)resp.StatusCode}");
            }

            // 200 = login успешен, PHPSESSID уже установлен cookie-middleware.
            // Читаем из cookies вручную:
            var phpSessId = GetCookieValue("PHPSESSID");
            // A 2xx answer is still a failure when no PHPSESSID cookie ended up in the container
            // for the base URL.
            if (string.IsNullOrEmpty(phpSessId))
                return LoginResult.Fail("Сервер не вернул PHPSESSID cookie");

            // Затем запрашиваем who-am-i чтобы получить mirrored user + CSRF.
            var who = await FetchWhoAmIAsync(ct).ConfigureAwait(false);
            // A null result means whoami failed with a status other than 401; Authenticated false
            // covers a 401 or the server's own flag.
            if (who is null || !who.Authenticated)
                return LoginResult.Fail("Не удалось получить профиль после логина");

            var user = who.User;
            if (user is null)
                return LoginResult.Fail("Пустой профиль пользователя");

            // State is assigned only after every check has passed, so a failed login leaves the
            // previous User and CsrfToken untouched.
            User = user;
            CsrfToken = who.CsrfToken;

            // The expiry is fixed on the client at 30 days from now; TryRestoreAsync does not
            // check it and leaves validity to whoami.
            var session = new PortalSession(
                BaseUrl: _http.BaseUrl,
                PhpSessId: phpSessId,
                CsrfToken: who.CsrfToken ?? "",
                ExpiresAt: DateTimeOffset.UtcNow.AddDays(30));
            _store.Save(session);

            AuthChanged?.Invoke(this, EventArgs.Empty);
            return LoginResult.Ok(user);
        }
        catch (TaskCanceledException) { return LoginResult.Fail("Таймаут: portal.example не ответил за 15 секунд"); }
        catch (HttpRequestException ex) { return LoginResult.Fail($"Нет связи с portal.example: {ex.Message}"); }
    }

    /// <summary>
    /// Попытка восстановить сессию из store без ввода пароля.
    /// Если сохранённый PHPSESSID ещё валиден — whoami.php → user + csrf, иначе
    /// очистить store и вернуть false.
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        var saved = _store.Load();
        if (saved is null) return false;
        // A session saved for another base URL is dropped, compared case-insensitively, so its
        // PHPSESSID is not planted for a different portal address.
        if (!string.Equals(saved.BaseUrl, _http.BaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            _store.Clear();
            return false;
        }

        // Подсадим cookie вручную.
        try
        {
            // A malformed base URL or cookie value throws here; the saved session is then treated
            // as unusable and cleared.
            var uri = new Uri(_http.BaseUrl);
            _http.Cookies.Add(uri, new Cookie("PHPSESSID", saved.PhpSessId, "/", uri.Host));
        }
        catch { _store.Clear(); return false; }

        var who = await FetchWhoAmIAsync(ct).ConfigureAwait(false);
        // A failed whoami request (null) keeps the store so a later restore can retry; only an
        // explicit unauthenticated answer clears it. Transport exceptions are not caught here.
        if (who is null) return false;
        if (!who.Authenticated)
        {
            _store.Clear();
            return false;
        }

        var user = who.User;
        if (user is null) { _store.Clear(); return false; }

        User = user;
        CsrfToken = who.CsrfToken;
        // The original PhpSessId and ExpiresAt are kept; only the CSRF token is refreshed, and the
        // old one is reused when whoami omits it.
        _store.Save(saved with { CsrfToken = who.CsrfToken ?? saved.CsrfToken });
        AuthChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // The server call is skipped without a token; its response is disposed unread, and any
            // exception is swallowed so local cleanup always runs.
            if (!string.IsNullOrEmpty(CsrfToken))
            {
                using var resp = await _http.PostJsonAsync("/logout.php", new { }, CsrfToken, ct).ConfigureAwait(false);
            }
        }
        catch { /* best-effort: сессии не факт что жили */ }

        // Local state is cleared whatever the server did. Cookies are then marked expired, which
        // stops CookieContainer from returning them, so GetCookieValue and later requests no
        // longer see PHPSESSID.
        _store.Clear();
        User = null;
        CsrfToken = null;
        // Очистим cookie-контейнер.
        foreach (Cookie c in _http.Cookies.GetCookies(new Uri(_http.BaseUrl)))
            c.Expired = true;
        AuthChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised with empty args after a successful login or restore and after every logout; handlers
    /// read User and IsAuthenticated.
    /// </summary>
    public event EventHandler? AuthChanged;

    // ---------- internals ----------

    private string? GetCookieValue(string name)
    {
        // Any exception, such as a malformed base URL, yields null, which LoginAsync reports as a
        // missing PHPSESSID; the name match is case-sensitive.
        try
        {
            foreach (Cookie c in _http.Cookies.GetCookies(new Uri(_http.BaseUrl)))
                if (c.Name == name) return c.Value;
        }
        catch { }
        return null;
    }

    private async Task<WhoAmIDto?> FetchWhoAmIAsync(CancellationToken ct)
    {
        var resp = await _http.GetAsync("/whoami.php", csrfToken: null, ct).ConfigureAwait(false);
        // A 401 is mapped to an explicit unauthenticated result so callers can tell an expired
        // session apart from other failures (null).
        if (resp.StatusCode == HttpStatusCode.Unauthorized) return new WhoAmIDto { Authenticated = false };
        if (!resp.IsSuccessStatusCode) return null;
        return await PortalHttpClient.ReadJsonAsync<WhoAmIDto>(resp, ct).ConfigureAwait(false);
    }

    private static async Task<string?> SafeReadError(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // Only the "error" field is returned; when it is absent the result is null and
            // LoginAsync falls back to the HTTP status text.
            var body = await PortalHttpClient.ReadJsonAsync<ErrorDto>(resp, ct).ConfigureAwait(false);
            return body?.Error;
        }
        catch { return null; }
    }

    private sealed class WhoAmIDto
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("authenticated")] public bool Authenticated { get; set; }
        [JsonPropertyName("csrf_token")] public string? CsrfToken { get; set; }
        [JsonPropertyName("user")] public UserDto? UserData { get; set; }
        [JsonPropertyName("modules")] public Dictionary<string, string>? ModulesData { get; set; }

        /// <summary>
        /// A new PortalUser is built on every access. Missing strings become "" and a missing
        /// language becomes "en". Modules come from the top-level "modules" object, not from inside
        /// "user".
        /// </summary>
        public PortalUser? User => UserData is null ? null : new PortalUser
        {
            Username = UserData.Username ?? "",
            DisplayName = UserData.DisplayName ?? "",
            AccountId = UserData.AccountId,
            IsAdmin = UserData.IsAdmin,
            Language = UserData.Language ?? "en",
            TotalPlayTimeHours = UserData.TotalPlayTimeHours,
            Modules = ModulesData ?? new Dictionary<string, string>(),
        };
    }

    private sealed class UserDto
    {
        [JsonPropertyName("username")] public string? Username { get; set; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
        [JsonPropertyName("account_id")] public int AccountId { get; set; }
        [JsonPropertyName("is_admin")] public bool IsAdmin { get; set; }
        [JsonPropertyName("language")] public string? Language { get; set; }
        [JsonPropertyName("total_play_time_hours")] public double TotalPlayTimeHours { get; set; }
    }

    private sealed class ErrorDto
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}

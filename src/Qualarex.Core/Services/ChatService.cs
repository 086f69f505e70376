/*
 * Posts chat messages, bank switches and commands for a character as CSRF-protected JSON, using
 * the token held by AuthService. All three methods follow one path: check the session, validate
 * input, apply a local cooldown against _lastSentAt, post, log out through AuthService on 401, and
 * otherwise map the JSON body to a ChatSendResult. _lastSentAt is shared and set only on success,
 * so a successful call to any method delays the others. The clock is injectable so the cooldown
 * can run on a controlled time source.
 */
using System.Net;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Qualarex.Core.Http;
using Qualarex.Core.Models;

namespace Qualarex.Core.Services;

/// <summary>
/// Отправка сообщения в чат персонажа. Mirror /send_chat_message.php.
///
/// <para>
/// Клиент держит локальный таймер 2 секунды между отправками.
/// </para>
/// </summary>
public sealed class ChatService
{
    // Control-chars, которые вырезаются из сообщения.
    private static readonly Regex ControlCharsRegex = new(@"[\x00-\x1F\x7F]", RegexOptions.Compiled);

    private readonly PortalHttpClient _http;
    private readonly AuthService _auth;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// MinValue makes the first elapsed time huge, so the first call always passes the cooldown.
    /// </summary>
    private DateTimeOffset _lastSentAt = DateTimeOffset.MinValue;

    public ChatService(PortalHttpClient http, AuthService auth, Func<DateTimeOffset>? clock = null)
    {
        _http = http;
        _auth = auth;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<ChatSendResult> SendAsync(string characterName, string message, CancellationToken ct = default)
    {
        // Fails before any request when there is no signed-in session with a CSRF token.
        if (!_auth.IsAuthenticated || string.IsNullOrEmpty(_auth.CsrfToken))
            return ChatSendResult.Fail("Не авторизован");

        // Null becomes empty. Control characters, including tabs and newlines, are removed before
        // trimming, so "\thi\n" becomes "hi", and the length limits apply to this cleaned text.
        var trimmed = ControlCharsRegex.Replace(message ?? "", "").Trim();
        if (trimmed.Length == 0) return ChatSendResult.Fail("Пустое сообщение");

        // ASCII ограничение 64, multibyte (cyrillic) — 32.
        var limit = IsAscii(trimmed) ? 64 : 32;
        // Length counts UTF-16 chars. "hello" is all ASCII and may have up to 64, but one char
        // above 127, such as Cyrillic, lowers the limit to 32 for the whole message.
        if (trimmed.Length > limit) return ChatSendResult.Fail($"Максимум {limit} символов");

        // Локальный cooldown 2 сек.
        var sinceLast = _clock() - _lastSentAt;
        // For example, if the last success was 0.4 s ago, 2 − 0.4 = 1.6, and the ceiling gives a
        // 2-second wait.
        if (sinceLast < TimeSpan.FromSeconds(2))
            return ChatSendResult.Fail($"Подождите {Math.Ceiling(2 - sinceLast.TotalSeconds)} сек.");

        HttpResponseMessage resp;
        try
        {
            // characterName is sent as given, without trimming or checks.
            resp = await _http.PostJsonAsync(
                "/send_chat_message.php",
                new { character_name = characterName, message = trimmed },
                _auth.CsrfToken,
                ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) { return ChatSendResult.Fail("Таймаут: сервер не ответил"); }
        catch (HttpRequestException ex) { return ChatSendResult.Fail($"Нет связи: {ex.Message}"); }

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A 401 signs the whole app out, clearing the stored session and raising AuthChanged;
            // the body is not read.
            await _auth.LogoutAsync(ct).ConfigureAwait(false);
            return ChatSendResult.Fail("Сессия истекла, войдите заново");
        }

        var body = await PortalHttpClient.ReadJsonAsync<ChatResponseDto>(resp, ct).ConfigureAwait(false);
        // Success needs both a 2xx status and "success": true, so a 2xx with success false falls
        // through to the error cases. The cooldown is measured from when the response arrived.
        if (resp.IsSuccessStatusCode && body?.Success == true)
        {
            _lastSentAt = _clock();
            return ChatSendResult.Ok(body.Message);
        }

        // server-side 429
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            return ChatSendResult.Fail(body?.Error ?? "Слишком часто, подождите");

        // The error text is taken from "error", then "message", then "HTTP nnn".
        return ChatSendResult.Fail(body?.Error ?? body?.Message ?? $"HTTP {(int)resp.StatusCode}");
    }

    /// <summary>
    /// Переключает выбранный банк через POST /bank_swap.php.
    /// </summary>
    public async Task<ChatSendResult> SwitchBankAsync(string characterName, int targetBankIndex, CancellationToken ct = default)
    {
        if (!_auth.IsAuthenticated || string.IsNullOrEmpty(_auth.CsrfToken))
            return ChatSendResult.Fail("Не авторизован");
        // Only indexes -1 through 19 are sent.
        if (targetBankIndex < -1 || targetBankIndex > 19) return ChatSendResult.Fail("Некорректный индекс банка");

        // Uses the same 2-second window and timestamp as SendAsync.
        var sinceLast = _clock() - _lastSentAt;
        if (sinceLast < TimeSpan.FromSeconds(2))
            return ChatSendResult.Fail($"Подождите {Math.Ceiling(2 - sinceLast.TotalSeconds)} сек.");

        HttpResponseMessage resp;
        try
        {
            resp = await _http.PostJsonAsync(
                "/bank_swap.php",
                new { character_name = characterName, target_bank_index = targetBankIndex },
                _auth.CsrfToken,
                ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) { return ChatSendResult.Fail("Таймаут: сервер не ответил"); }
        catch (HttpRequestException ex) { return ChatSendResult.Fail($"Нет связи: {ex.Message}"); }

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            await _auth.LogoutAsync(ct).ConfigureAwait(false);
            return ChatSendResult.Fail("Сессия истекла, войдите заново");
        }

        var body = await PortalHttpClient.ReadJsonAsync<ChatResponseDto>(resp, ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode && body?.Success == true)
        {
            _lastSentAt = _clock();
            return ChatSendResult.Ok(body.Message);
        }

        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            return ChatSendResult.Fail(body?.Error ?? "Слишком часто, подождите");

        return ChatSendResult.Fail(body?.Error ?? body?.Message ?? $"HTTP {(int)resp.StatusCode}");
    }

    /// <summary>
    /// Follows the same flow as SendAsync with a 1-second window. The command is sent without
    /// trimming or filtering, and a 429 uses the generic error chain.
    /// </summary>
    public async Task<ChatSendResult> ExecuteCommandAsync(string characterName, string command, CancellationToken ct = default)
    {
        if (!_auth.IsAuthenticated || string.IsNullOrEmpty(_auth.CsrfToken))
            return ChatSendResult.Fail("Не авторизован");
        if (string.IsNullOrWhiteSpace(characterName) || string.IsNullOrWhiteSpace(command))
            return ChatSendResult.Fail("Пустая команда");

        var sinceLast = _clock() - _lastSentAt;
        // For example, 0.3 s after any success, the ceiling of 0.7 gives a 1-second wait.
        if (sinceLast < TimeSpan.FromSeconds(1)) // commands быстрее чем chat
            return ChatSendResult.Fail($"Подождите {Math.Ceiling(1 - sinceLast.TotalSeconds)} сек.");

        HttpResponseMessage resp;
        try
        {
            resp = await _http.PostJsonAsync(
                "/command.php",
                new { character_name = characterName, command },
                _auth.CsrfToken,
                ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) { return ChatSendResult.Fail("Таймаут: сервер не ответил"); }
        catch (HttpRequestException ex) { return ChatSendResult.Fail($"Нет связи: {ex.Message}"); }

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            await _auth.LogoutAsync(ct).ConfigureAwait(false);
            return ChatSendResult.Fail("Сессия истекла, войдите заново");
        }

        var body = await PortalHttpClient.ReadJsonAsync<ChatResponseDto>(resp, ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode && body?.Success == true)
        {
            _lastSentAt = _clock();
            return ChatSendResult.Ok(body.Message);
        }
        return ChatSendResult.Fail(body?.Error ?? body?.Message ?? $"HTTP {(int)resp.StatusCode}");
    }

    private static bool IsAscii(string s)
    {
        // Checks UTF-16 code units; surrogate halves are above 127, so an emoji makes the text
        // non-ASCII.
        foreach (var c in s) if (c > 127) return false;
        return true;
    }

    /// <summary>
    /// All three endpoints are read through this shape.
    /// </summary>
    private sealed class ChatResponseDto
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}

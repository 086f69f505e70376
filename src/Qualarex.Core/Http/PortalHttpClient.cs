/*
 * Wraps HttpClient for the portal. One cookie container keeps the PHP session cookie across
 * requests. Optional CSRF headers are attached to requests, and helpers send and decode JSON.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Qualarex.Core.Http;

/// <summary>HttpClient wrapper that stores PHPSESSID across calls and exposes typed
/// helpers around the portal's JSON endpoints.</summary>
public sealed class PortalHttpClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Cookies set by any response are sent on later requests to the same host. A caller can read
    /// or seed them through Cookies.
    /// </summary>
    private readonly CookieContainer _cookies;
    /// <summary>
    /// These are default options, so JSON property names must match exactly, including case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new();

    public string BaseUrl { get; }
    public CookieContainer Cookies => _cookies;

    public PortalHttpClient(string baseUrl, TimeSpan? timeout = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _cookies = new CookieContainer();
        var handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        // With no timeout given, each request may take 15 seconds.
        _http = new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("QualarexLauncher/1.0");
    }

    public async Task<HttpResponseMessage> PostJsonAsync(string path, object body, string? csrfToken = null, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), System.Text.Encoding.UTF8, "application/json"),
        };
        // The CSRF header is added only when a token is supplied. TryAddWithoutValidation skips
        // header format checks.
        if (!string.IsNullOrEmpty(csrfToken)) req.Headers.TryAddWithoutValidation("X-CSRF-Token", csrfToken);
        // The response is returned without checking its status. The caller inspects it and
        // disposes it.
        return await _http.SendAsync(req, ct).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> GetAsync(string path, string? csrfToken = null, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
        if (!string.IsNullOrEmpty(csrfToken)) req.Headers.TryAddWithoutValidation("X-CSRF-Token", csrfToken);
        return await _http.SendAsync(req, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty body or invalid JSON gives default. Other errors, such as I/O or cancellation,
    /// still propagate.
    /// </summary>
    public static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage resp, CancellationToken ct = default)
    {
        try
        {
            var content = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(content)) return default;
            return JsonSerializer.Deserialize<T>(content, JsonOpts);
        }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it created, along with the cookie
    /// container's use.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

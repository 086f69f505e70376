/*
 * Fetches the public widget JSON for one Discord server and maps its id, name, invite and online
 * count onto DiscordStats. Any failure gives null instead of an exception.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Qualarex.Core.Discord;

public class DiscordStats
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("instant_invite")]
    public string? InstantInvite { get; set; }

    [JsonPropertyName("presence_count")]
    public int PresenceCount { get; set; }

    /// <summary>
    /// Treats a response as usable only if both id and name are present.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(Name);
}

public class DiscordStatsService
{
    private const string GuildId = "YOUR_DISCORD_GUILD_ID";
    private static readonly string WidgetUrl = $"https://discord.com/api/guilds/{GuildId}/widget.json";

    /// <summary>
    /// A single static client shared by all instances, with a 10-second limit on each request.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<DiscordStats?> GetAsync(CancellationToken ct = default)
    {
        try
        {
            // The Unix-seconds query parameter changes every second, so a URL-keyed cache cannot
            // return an older response.
            var url = $"{WidgetUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(ct);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<DiscordStats>(json, options);
        }
        catch
        {
            return null;
        }
    }
}

/*
 * Downloads the server status JSON and exposes it as ServerStats, whose computed properties turn
 * the raw fields into display text. ServerStatsService requests the endpoint with a per-second
 * query value and deserializes case-insensitively. It returns null on a non-success status or on
 * any exception. ServerStats treats an empty or "Offline" ServerName as offline, and the rate
 * properties then fall back to the EXP and Drop text fields.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Qualarex.Core.ServerStats;

public class ServerStats
{
    [JsonPropertyName("ServerName")]
    public string ServerName { get; set; } = "";

    [JsonPropertyName("Uptime")]
    public string Uptime { get; set; } = "";

    /// <summary>
    /// These counts are held as JsonElement so that a non-numeric value doesn't fail
    /// deserialization. Clients and Games read a value only when it is a number and return 0
    /// otherwise.
    /// </summary>
    [JsonPropertyName("ClientCount")]
    public JsonElement ClientCount { get; set; }

    [JsonPropertyName("GameCount")]
    public JsonElement GameCount { get; set; }

    [JsonPropertyName("LobbyCount")]
    public JsonElement LobbyCount { get; set; }

    [JsonPropertyName("BBGlobalEXPMultiplier")]
    public double ExpMultiplier { get; set; } = 1;

    [JsonPropertyName("ServerGlobalDropRateMultiplier")]
    public double DropMultiplier { get; set; } = 1;

    [JsonPropertyName("UptimeUsecs")]
    public long UptimeUsecs { get; set; }

    [JsonPropertyName("ServerTimeUnixMs")]
    public long? ServerTimeUnixMs { get; set; }

    [JsonPropertyName("EXP")]
    public string? ExpRateOffline { get; set; }

    [JsonPropertyName("Drop")]
    public string? DropRateOffline { get; set; }

    [JsonIgnore]
    public bool IsOnline =>
        !string.IsNullOrEmpty(ServerName) && ServerName != "Offline";

    [JsonIgnore]
    public int Clients =>
        ClientCount.ValueKind == JsonValueKind.Number ? ClientCount.GetInt32() : 0;

    [JsonIgnore]
    public int Games =>
        GameCount.ValueKind == JsonValueKind.Number ? GameCount.GetInt32() : 0;

    [JsonIgnore]
    public string UptimeReadable
    {
        get
        {
            if (string.IsNullOrEmpty(Uptime) || Uptime == "Offline")
                return "—";

            // With four colon-separated parts, the first three are read as days, hours and
            // minutes, so "2:05:30:10" gives 2, 5 and 30. With three parts, hours and minutes are
            // read, so "5:30:10" gives 5 and 30 and the seconds are dropped. Any other shape, or
            // an unparsable part, is shown unchanged.
            var p = Uptime.Split(':');

            if (p.Length == 4 &&
                int.TryParse(p[0], out var d) &&
                int.TryParse(p[1], out var h) &&
                int.TryParse(p[2], out var m))
                return $"{d}д {h}ч {m}м";

            if (p.Length == 3 &&
                int.TryParse(p[0], out var hours) &&
                int.TryParse(p[1], out var minutes))
                return $"{hours}ч {minutes}м";

            return Uptime;
        }
    }

    [JsonIgnore]
    public string ExpRate =>
        IsOnline && ExpMultiplier > 0
            ? FormatRate(ExpMultiplier)
            : string.IsNullOrEmpty(ExpRateOffline) ? "—" : ExpRateOffline;

    [JsonIgnore]
    public string DropRate =>
        IsOnline && DropMultiplier > 0
            ? FormatRate(DropMultiplier)
            : string.IsNullOrEmpty(DropRateOffline) ? "—" : DropRateOffline;

    private static string FormatRate(double v) =>
        v <= 0 ? "—" : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x";
}

public class ServerStatsService
{
    private const string StatsUrl =
        "https://game-portal.example/api/server.php";

    private static readonly HttpClient _http =
        new()
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

    public async Task<ServerStats?> GetAsync(
        CancellationToken ct = default)
    {
        try
        {
            var url =
                StatsUrl +
                "?t=" +
                DateTimeOffset.UtcNow
                    .ToUnixTimeSeconds();

            using var response =
                await _http.GetAsync(
                    url,
                    ct);

            if (!response.IsSuccessStatusCode)
                return null;

            var json =
                await response
                    .Content
                    .ReadAsStringAsync(ct);

            var options =
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

            // A literal JSON null body yields null. Malformed JSON throws and is caught below,
            // which also returns null.
            return JsonSerializer.Deserialize<ServerStats>(
                json,
                options);
        }
        catch
        {
            return null;
        }
    }
}

/*
 * Fetches the signed-in account's character list and single-character details from two portal
 * endpoints, mapping their JSON into CharacterSummary and CharacterDetails. Both public methods
 * require an authenticated session. They serve a cached result if it is younger than its TTL,
 * otherwise they send a GET carrying the session's CSRF token. A 401 logs the session out through
 * AuthService, after which the list call throws and the details call returns null. Successful
 * results are stored with the current UTC time, the list as one entry and details keyed by slot.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;
using Qualarex.Core.Http;
using Qualarex.Core.Models;

namespace Qualarex.Core.Services;

/// <summary>
/// Reads the signed-in account's characters from the portal, with short-lived caches
/// for the list and for each character's details.
/// </summary>
public sealed class ProfileService
{
    /// <summary>
    /// An entry is reused only while its age is strictly below the TTL, so a list stored at time t
    /// is served until just before t+15s and refetched from t+15s on.
    /// </summary>
    private static readonly TimeSpan ListTtl = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DetailsTtl = TimeSpan.FromSeconds(30);

    private readonly PortalHttpClient _http;
    private readonly AuthService _auth;
    /// <summary>
    /// Null until the first successful list fetch; holds the fetch time and the sorted list, and is
    /// replaced whole on each refresh.
    /// </summary>
    private (DateTimeOffset At, IReadOnlyList<CharacterSummary> Characters)? _listCache;
    /// <summary>
    /// Only successful, non-null results are stored, so a slot that got 401, 404 or an empty body
    /// is requested again on every call.
    /// </summary>
    private readonly Dictionary<int, (DateTimeOffset At, CharacterDetails Details)> _detailsCache = new();

    public ProfileService(PortalHttpClient http, AuthService auth)
    {
        _http = http;
        _auth = auth;
    }

    /// <summary>
    /// Returns the account's characters sorted by slot; forceRefresh skips the cache read, but the
    /// new result is still cached. Throws InvalidOperationException when not signed in or on a 401,
    /// and HttpRequestException on other non-success codes.
    /// </summary>
    public async Task<IReadOnlyList<CharacterSummary>> GetCharactersAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        if (!_auth.IsAuthenticated)
            throw new InvalidOperationException("Not authenticated");

        if (!forceRefresh && _listCache is { } cached && DateTimeOffset.UtcNow - cached.At < ListTtl)
            return cached.Characters;

        var resp = await _http.GetAsync("/character_list.php", _auth.CsrfToken, ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Local auth state is cleared before the failure is reported.
            await _auth.LogoutAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException("Session expired");
        }
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"character_list.php: HTTP {(int)resp.StatusCode}");

        var dto = await PortalHttpClient.ReadJsonAsync<CharacterListDto>(resp, ct).ConfigureAwait(false);
        // A missing body or characters array yields an empty list, which is cached like any other
        // result. Null text fields become empty strings; slots 2, 0, 1 come back as 0, 1, 2.
        var list = (dto?.Characters ?? new List<CharacterDto>())
            .Select(c => new CharacterSummary
            {
                Slot = c.Slot,
                Name = c.Name ?? "",
                Class = c.Class ?? "",
                Level = c.Level,
                SectionId = c.SectionId ?? "",
                Online = c.Online,
            })
            .OrderBy(c => c.Slot)
            .ToList();

        // Stamped after the response is read, so the TTL counts from when the data arrived.
        _listCache = (DateTimeOffset.UtcNow, list);
        return list;
    }

    /// <summary>
    /// Returns one character's details, or null on a 401 (after logging out), a 404, or a body
    /// without a character. Unlike the list call, an expired session does not throw here. Other
    /// non-success codes throw HttpRequestException.
    /// </summary>
    public async Task<CharacterDetails?> GetCharacterAsync(int slot, bool forceRefresh = false, CancellationToken ct = default)
    {
        if (!_auth.IsAuthenticated)
            throw new InvalidOperationException("Not authenticated");

        // Each slot ages independently, so slot 0 can come from cache while slot 1 is refetched.
        if (!forceRefresh && _detailsCache.TryGetValue(slot, out var cached) && DateTimeOffset.UtcNow - cached.At < DetailsTtl)
            return cached.Details;

        var resp = await _http.GetAsync($"/character_viewer.php?slot={slot}", _auth.CsrfToken, ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            await _auth.LogoutAsync(ct).ConfigureAwait(false);
            return null;
        }
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return null;
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"character_viewer.php: HTTP {(int)resp.StatusCode}");

        var dto = await PortalHttpClient.ReadJsonAsync<CharacterViewerDto>(resp, ct).ConfigureAwait(false);
        // Like a 404, this null is not cached.
        if (dto?.Character == null)
            return null;

        var v = dto.Character;
        // Absent stats or mats objects map to zeros rather than null. Only the counts of inventory
        // and bank items are kept; their entries are read as untyped objects and never inspected.
        var details = new CharacterDetails
        {
            Name = v.Name ?? "",
            Class = v.Class ?? "",
            Level = v.Level,
            SectionId = v.SectionId ?? "",
            PlayTimeHours = v.PlayTimeHours,
            Online = v.Online,
            LobbyId = v.LobbyId,
            Experience = v.Experience,
            Stats = new CharacterStats
            {
                Atp = v.Stats?.Atp ?? 0,
                Dfp = v.Stats?.Dfp ?? 0,
                Mst = v.Stats?.Mst ?? 0,
                Ata = v.Stats?.Ata ?? 0,
                Evp = v.Stats?.Evp ?? 0,
                Lck = v.Stats?.Lck ?? 0,
                Hp = v.Stats?.Hp ?? 0,
                Meseta = v.Stats?.Meseta ?? 0,
            },
            Mats = new CharacterMats
            {
                Hp = v.Mats?.Hp ?? 0,
                Tp = v.Mats?.Tp ?? 0,
                Power = v.Mats?.Power ?? 0,
                Mind = v.Mats?.Mind ?? 0,
                Evade = v.Mats?.Evade ?? 0,
                Def = v.Mats?.Def ?? 0,
                Luck = v.Mats?.Luck ?? 0,
            },
            InventoryCount = v.Inventory?.Count ?? 0,
            BankCount = v.Bank?.Items?.Count ?? 0,
        };

        // Overwrites any older entry for this slot, including one bypassed by forceRefresh.
        _detailsCache[slot] = (DateTimeOffset.UtcNow, details);
        return details;
    }

    /// <summary>
    /// Wire shapes used only for deserialising; the JsonPropertyName attributes, not the C#
    /// property names, decide which JSON keys are read.
    /// </summary>
    private sealed class CharacterListDto
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("characters")] public List<CharacterDto>? Characters { get; set; }
    }

    private sealed class CharacterDto
    {
        [JsonPropertyName("slot")] public int Slot { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("class")] public string? Class { get; set; }
        [JsonPropertyName("level")] public int Level { get; set; }
        [JsonPropertyName("section_id")] public string? SectionId { get; set; }
        [JsonPropertyName("online")] public bool Online { get; set; }
    }

    private sealed class CharacterViewerDto
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("character")] public CharacterFullDto? Character { get; set; }
    }

    private sealed class CharacterFullDto
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("class")] public string? Class { get; set; }
        [JsonPropertyName("level")] public int Level { get; set; }
        [JsonPropertyName("section_id")] public string? SectionId { get; set; }
        [JsonPropertyName("play_time_hours")] public double PlayTimeHours { get; set; }
        [JsonPropertyName("online")] public bool Online { get; set; }
        /// <summary>
        /// Nullable so a missing or null lobby_id stays null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("lobby_id")] public int? LobbyId { get; set; }
        [JsonPropertyName("experience")] public int Experience { get; set; }
        [JsonPropertyName("stats")] public StatsDto? Stats { get; set; }
        [JsonPropertyName("mats")] public MatsDto? Mats { get; set; }
        [JsonPropertyName("inventory")] public List<object>? Inventory { get; set; }
        [JsonPropertyName("bank")] public BankDto? Bank { get; set; }
    }

    private sealed class StatsDto
    {
        /// <summary>
        /// Keys here are upper-case, unlike the snake_case keys of the outer objects.
        /// </summary>
        [JsonPropertyName("ATP")] public int Atp { get; set; }
        [JsonPropertyName("DFP")] public int Dfp { get; set; }
        [JsonPropertyName("MST")] public int Mst { get; set; }
        [JsonPropertyName("ATA")] public int Ata { get; set; }
        [JsonPropertyName("EVP")] public int Evp { get; set; }
        [JsonPropertyName("LCK")] public int Lck { get; set; }
        [JsonPropertyName("HP")] public int Hp { get; set; }
        [JsonPropertyName("Meseta")] public int Meseta { get; set; }
    }

    private sealed class MatsDto
    {
        [JsonPropertyName("HP")] public int Hp { get; set; }
        [JsonPropertyName("TP")] public int Tp { get; set; }
        [JsonPropertyName("Power")] public int Power { get; set; }
        [JsonPropertyName("Mind")] public int Mind { get; set; }
        [JsonPropertyName("Evade")] public int Evade { get; set; }
        [JsonPropertyName("Def")] public int Def { get; set; }
        [JsonPropertyName("Luck")] public int Luck { get; set; }
    }

    private sealed class BankDto
    {
        [JsonPropertyName("items")] public List<object>? Items { get; set; }
        [JsonPropertyName("meseta")] public int Meseta { get; set; }
    }
}

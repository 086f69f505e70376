/*
 * Holds the stored portal session: the base URL, session cookie, CSRF token and expiry checked by
 * the session stores. It also holds the profile data for a signed-in portal user.
 */
using System;
using System.Collections.Generic;

namespace Qualarex.Core.Models;

public sealed record PortalSession(string BaseUrl, string PhpSessId, string CsrfToken, DateTimeOffset ExpiresAt);

public sealed class PortalUser
{
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public int AccountId { get; init; }
    public bool IsAdmin { get; init; }
    public string Language { get; init; } = "en";
    /// <summary>
    /// Defaults to an empty map, so Modules is non-null unless it is explicitly set to null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Modules { get; init; } = new Dictionary<string, string>();
    public double TotalPlayTimeHours { get; init; }
}

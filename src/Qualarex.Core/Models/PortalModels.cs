/*
 * Plain data shapes for portal login, character lists and details, and chat sending. The two
 * result records pair a success flag with either a payload or an error text. The character classes
 * are init-only property bags whose strings default to empty.
 */
namespace Qualarex.Core.Models;

/// <summary>
/// Build it through Ok or Fail rather than the constructor, so that Success is true exactly when
/// User is set and Error is null, and false exactly when Error is set.
/// </summary>
public sealed record LoginResult(
    bool Success,
    PortalUser? User,
    string? Error)
{
    public static LoginResult Ok(PortalUser user) =>
        new(true, user, null);

    public static LoginResult Fail(string err) =>
        new(false, null, err);
}

public sealed class CharacterSummary
{
    public int Slot { get; init; }
    public string Name { get; init; } = "";
    public string Class { get; init; } = "";
    public int Level { get; init; }
    public string SectionId { get; init; } = "";
    public bool Online { get; init; }
}

public sealed class CharacterDetails
{
    public string Name { get; init; } = "";
    public int Level { get; init; }
    public string Class { get; init; } = "";
    public string SectionId { get; init; } = "";
    public double PlayTimeHours { get; init; }
    public bool Online { get; init; }
    public int? LobbyId { get; init; }
    public int Experience { get; init; }
    public int InventoryCount { get; init; }
    public int BankCount { get; init; }
    /// <summary>
    /// Stats and Mats start as empty instances, so an object built without them reads zeros rather
    /// than null.
    /// </summary>
    public CharacterStats Stats { get; init; } = new();
    public CharacterMats Mats { get; init; } = new();
}

public sealed class CharacterStats
{
    public int Atp { get; init; }
    public int Dfp { get; init; }
    public int Mst { get; init; }
    public int Ata { get; init; }
    public int Evp { get; init; }
    public int Lck { get; init; }
    public int Hp { get; init; }
    public int Meseta { get; init; }
}

public sealed class CharacterMats
{
    public int Hp { get; init; }
    public int Tp { get; init; }
    public int Power { get; init; }
    public int Mind { get; init; }
    public int Evade { get; init; }
    public int Def { get; init; }
    public int Luck { get; init; }
}

/// <summary>
/// Uses the same success, payload and error pairing as LoginResult, with Message as the payload.
/// </summary>
public sealed record ChatSendResult(
    bool Success,
    string? Message,
    string? Error)
{
    public static ChatSendResult Ok(string msg) =>
        new(true, msg, null);

    public static ChatSendResult Fail(string err) =>
        new(false, null, err);
}

/*
 * Immutable records for one listed player and for a player list with its server-offline flag.
 */
namespace Qualarex.Core.ServerStats;

public sealed record OnlinePlayer(string Name, string Level, string ClassName, string SectionId);

public sealed record OnlinePlayersSnapshot(bool ServerOffline, IReadOnlyList<OnlinePlayer> Players);

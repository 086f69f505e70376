/*
 * Loot item code with two names; Name falls back when one is empty.
 */
namespace Qualarex.Core.Configuration;

public sealed record LootItemEntry(string Code, string Russian, string English)
{
    public string Name(bool russian) => russian
        ? (Russian.Length > 0 ? Russian : English)
        : (English.Length > 0 ? English : Russian);
}

/*
 * Checks a gamepad trigger setting and rewrites it in canonical form. A blank value, or "None" in
 * any case, gives "None". A value of "Gamepad:" followed by a known button name gives "Gamepad:"
 * plus the table's spelling. Anything else is rejected.
 */
namespace Qualarex.Core.Configuration;

/// <summary>Gamepad trigger for maximizing Expanded Map. Default is None.</summary>
public static class ExpandedMapGamepadHotkey
{
    public const string Default = "None";

    /// <summary>
    /// Keys and values are identical, but the lookup ignores case, so the value supplies the
    /// canonical casing. For example, "DPADUP" resolves to "DPadUp".
    /// </summary>
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = "A",
        ["B"] = "B",
        ["X"] = "X",
        ["Y"] = "Y",
        ["LB"] = "LB",
        ["RB"] = "RB",
        ["LS"] = "LS",
        ["RS"] = "RS",
        ["Start"] = "Start",
        ["Back"] = "Back",
        ["DPadUp"] = "DPadUp",
        ["DPadDown"] = "DPadDown",
        ["DPadLeft"] = "DPadLeft",
        ["DPadRight"] = "DPadRight",
        ["LT"] = "LT",
        ["RT"] = "RT",
    };

    public static bool TryNormalize(string? value, out string normalized)
    {
        // This is preset so that a rejected input also leaves normalized as "None".
        normalized = Default;
        var text = (value ?? "").Trim();
        if (text.Length == 0 ||
            string.Equals(text, Default, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!text.StartsWith("Gamepad:", StringComparison.OrdinalIgnoreCase))
            return false;

        // Only the whole text was trimmed, so "Gamepad: A" leaves " A" here, finds no match and
        // fails.
        var suffix = text["Gamepad:".Length..];
        if (!Names.TryGetValue(suffix, out var canonical))
            return false;

        normalized = "Gamepad:" + canonical;
        return true;
    }
}

/*
 * Validates the Ctrl+key hotkey for the Expanded Map toggle. It builds the list of allowed keys,
 * normalizes typed text against that list, and converts a Windows virtual-key code into the same
 * canonical "Ctrl+Key" string. TryFromVirtualKey passes its result through TryNormalize, so both
 * paths produce the same spellings.
 */
namespace Qualarex.Core.Configuration;

/// <summary>
/// Ctrl+key hotkeys for the Expanded Map toggle. Default is Ctrl+M.
/// </summary>
public static class ExpandedMapHotkey
{
    public const string Default = "Ctrl+M";

    static IReadOnlyList<string> BuildSupportedKeys()
    {
        // "M" is placed first, and the loop skips it so the list holds no duplicate.
        var keys = new List<string> { "M" };
        for (var c = 'A'; c <= 'Z'; c++)
        {
            if (c != 'M')
                keys.Add(c.ToString());
        }

        for (var d = '0'; d <= '9'; d++)
            keys.Add(d.ToString());
        for (var n = 1; n <= 12; n++)
            keys.Add("F" + n);
        for (var p = 0; p <= 9; p++)
            keys.Add("NumPad" + p);
        keys.AddRange(["Home", "End", "Insert", "Delete", "PageUp", "PageDown", "Up", "Down", "Left", "Right", "Space"]);
        return keys.AsReadOnly();
    }

    public static IReadOnlyList<string> SupportedKeys { get; } = BuildSupportedKeys();

    /// <summary>
    /// Maps Windows virtual-key codes by range. For example, 0x72 gives "F" + (0x72 - 0x70 + 1) =
    /// "F3", and 0x65 gives "NumPad5". Letter and digit codes equal their ASCII characters, so the
    /// cast yields uppercase letters.
    /// </summary>
    public static bool TryFromVirtualKey(int vk, out string hotkey)
    {
        string? key = null;
        if (vk is >= 0x41 and <= 0x5A)
            key = ((char)vk).ToString();
        else if (vk is >= 0x30 and <= 0x39)
            key = ((char)vk).ToString();
        else if (vk is >= 0x70 and <= 0x7B)
            key = "F" + (vk - 0x70 + 1);
        else if (vk is >= 0x60 and <= 0x69)
            key = "NumPad" + (vk - 0x60);
        else
            key = vk switch
            {
                0x24 => "Home",
                0x23 => "End",
                0x2D => "Insert",
                0x2E => "Delete",
                0x21 => "PageUp",
                0x22 => "PageDown",
                0x26 => "Up",
                0x28 => "Down",
                0x25 => "Left",
                0x27 => "Right",
                0x20 => "Space",
                _ => null,
            };

        if (key is not null && TryNormalize("Ctrl+" + key, out hotkey))
            return true;

        // Any unmapped code falls back to Ctrl+M and returns false.
        hotkey = Default;
        return false;
    }

    public static bool TryNormalize(string text, out string normalized)
    {
        normalized = Default;
        // Unlike the gamepad setting, blank text here is a failure rather than the default.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Spaces and tabs are removed everywhere, so " ctrl + f5 " becomes "ctrl+f5" before
        // matching.
        var value = text.Trim().Replace(" ", "", StringComparison.Ordinal)
            .Replace("\t", "", StringComparison.Ordinal);

        if (!value.StartsWith("Ctrl+", StringComparison.OrdinalIgnoreCase))
            return false;

        // Index 5 is the length of "Ctrl+".
        var suffix = value[5..];
        // A case-insensitive linear scan. The stored key supplies the casing, so "numpad3" becomes
        // "Ctrl+NumPad3".
        foreach (var key in SupportedKeys)
        {
            if (string.Equals(suffix, key, StringComparison.OrdinalIgnoreCase))
            {
                normalized = "Ctrl+" + key;
                return true;
            }
        }

        return false;
    }
}

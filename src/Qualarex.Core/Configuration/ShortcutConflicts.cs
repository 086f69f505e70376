/*
 * Checks proposed keyboard and gamepad bindings for the chat history, the expanded map and voice
 * push-to-talk against each other and against fixed Ctrl chords, and returns a Russian user
 * message for the first clash found, or null. Keyboard chords are first normalized through
 * ExpandedMapHotkey, and all comparisons ignore case. Push-to-talk bindings are stored as
 * "Keyboard:..." or "GamepadN:..." strings and are parsed here into a chord or a button name.
 * Validate runs each per-feature check on the current settings and prefixes every message with the
 * feature it concerns.
 */
namespace Qualarex.Core.Configuration;

/// <summary>Detects overlapping shortcuts before save.</summary>
public static class ShortcutConflicts
{
    /// <summary>
    /// Ordinal, case-insensitive comparison used for chords, device names and buttons alike, so
    /// "ctrl+x" equals "Ctrl+X".
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for "Ctrl+" followed by one ASCII digit, e.g. "Ctrl+7" (length 6); "Ctrl+10" and
    /// "Ctrl+A" fail.
    /// </summary>
    private static bool IsCtrlDigit(string chord) =>
        chord.Length == 6 &&
        chord.StartsWith("Ctrl+", StringComparison.OrdinalIgnoreCase) &&
        chord[5] is >= '0' and <= '9';

    /// <summary>Conflict with the chat history key, or null.</summary>
    public static string? ChatKeyConflict(ShortcutSettings s, string proposed)
    {
        // Text that cannot be normalized is rejected here, so every later check compares the
        // normalized form in p.
        if (!ExpandedMapHotkey.TryNormalize(proposed, out var p))
            return "Комбинация не поддерживается клиентской DLL.";

        // Check order decides which message is shown when several rules match; Ctrl+C, Ctrl+H and
        // Ctrl+M are refused for chat whether or not those features are on, unlike in
        // MapKeyConflict.
        if (s.ClockHoldEnabled && Same(p, "Ctrl+X"))
            return "Ctrl+X используется часами при удержании.";
        if (Same(p, "Ctrl+C"))
            return "Ctrl+C зарезервирована для свободной камеры.";
        if (Same(p, "Ctrl+H"))
            return "Ctrl+H зарезервирована для управления HUD.";
        if (Same(p, "Ctrl+M"))
            return "Ctrl+M зарезервирована клиентской DLL для карты.";
        if (Same(p, "Ctrl+PageUp") || Same(p, "Ctrl+PageDown"))
            return "Комбинация используется для прокрутки истории чата.";
        // There is no MapEnabled test here, so the map hotkey blocks this chord whatever the map's
        // state.
        if (Same(p, s.MapHotkey))
            return $"Комбинация занята картой ({s.MapHotkey}).";
        if (s.AlternatePalette && IsCtrlDigit(p))
            return "Ctrl+цифра используется альтернативной палитрой.";
        // A PTT bound to Ctrl itself matches every chord in MatchesPttKeyboard, so with voice on
        // any proposal is refused.
        if (s.VoiceEnabled && MatchesPttKeyboard(s.VoicePtt, p))
            return $"Клавиша также включит голосовую передачу PTT ({s.VoicePtt}).";
        return null;
    }

    /// <summary>
    /// Same pattern as ChatKeyConflict for the map hotkey, but the Ctrl+C, Ctrl+H, chat and
    /// page-scroll rules apply only while their feature is enabled.
    /// </summary>
    public static string? MapKeyConflict(ShortcutSettings s, string proposed)
    {
        if (!ExpandedMapHotkey.TryNormalize(proposed, out var p))
            return "Комбинация не поддерживается клиентской DLL.";

        if (s.ClockHoldEnabled && Same(p, "Ctrl+X"))
            return "Ctrl+X используется часами при удержании.";
        if (s.PhotoEnabled && Same(p, "Ctrl+C"))
            return "Ctrl+C занята фоторежимом.";
        if (s.HudToggleEnabled && Same(p, "Ctrl+H"))
            return "Ctrl+H занята скрытием HUD.";
        // The map is never compared with its own hotkey, so re-saving the current map hotkey
        // passes.
        if (s.ChatEnabled && Same(p, s.ChatHotkey))
            return $"Комбинация занята историей чата ({s.ChatHotkey}).";
        if (s.ChatEnabled && (Same(p, "Ctrl+PageUp") || Same(p, "Ctrl+PageDown")))
            return "Комбинация используется для прокрутки истории чата.";
        if (s.AlternatePalette && IsCtrlDigit(p))
            return "Ctrl+цифра используется альтернативной палитрой.";
        if (s.VoiceEnabled && MatchesPttKeyboard(s.VoicePtt, p))
            return $"При нажатии сработает также PTT ({s.VoicePtt}).";
        return null;
    }

    /// <summary>
    /// Only "Keyboard:..." bindings are checked; gamepad or unparsable bindings return null here
    /// and are handled by PttGamepadConflict in Validate.
    /// </summary>
    public static string? PttConflict(ShortcutSettings s, string binding)
    {
        if (!TryGetKeyboardChord(binding, out var chord, out var isModifier))
            return null;

        // When the PTT is Ctrl (isModifier), chord is left empty, so only the isModifier tests can
        // match it.
        if (s.ClockHoldEnabled && (isModifier || Same(chord, "Ctrl+X")))
            return "Клавиша конфликтует с часами (Ctrl+X).";
        // A Ctrl PTT is refused whenever chat or map is enabled, whatever their hotkeys are.
        if (isModifier && (s.ChatEnabled || s.MapEnabled))
            return $"Клавиша Ctrl используется в сочетаниях карты и истории чата.";
        if (s.ChatEnabled && Same(chord, s.ChatHotkey))
            return $"Клавиша уже используется историей чата ({s.ChatHotkey}).";
        if (s.MapEnabled && Same(chord, s.MapHotkey))
            return $"Клавиша уже используется картой ({s.MapHotkey}).";
        if (s.ChatEnabled && (Same(chord, "Ctrl+PageUp") || Same(chord, "Ctrl+PageDown")))
            return "Клавиша занята прокруткой истории чата при удержании Ctrl.";
        if (s.PhotoEnabled && Same(chord, "Ctrl+C"))
            return "Клавиша используется фоторежимом при удержании Ctrl.";
        if (s.HudToggleEnabled && Same(chord, "Ctrl+H"))
            return "Клавиша используется скрытием HUD при удержании Ctrl.";
        if (s.AlternatePalette && IsCtrlDigit(chord))
            return "Клавиша используется альтернативной палитрой при удержании Ctrl.";
        return null;
    }

    /// <summary>
    /// Reports a clash only when voice is on and both bindings parse to the same button name; the
    /// device number is dropped, so "Gamepad1:A" and "Gamepad:A" count as the same button.
    /// </summary>
    public static string? MapGamepadConflict(ShortcutSettings s, string mapBinding)
    {
        if (!s.VoiceEnabled || !TryGetGamepadButton(mapBinding, out var mapBtn))
            return null;
        if (!TryGetGamepadButton(s.VoicePtt, out var pttBtn) || !Same(mapBtn, pttBtn))
            return null;
        return $"Эта кнопка уже используется PTT ({s.VoicePtt}).";
    }

    /// <summary>
    /// Mirror of MapGamepadConflict from the PTT side, comparing against s.MapGamepad only while
    /// the map is enabled.
    /// </summary>
    public static string? PttGamepadConflict(ShortcutSettings s, string pttBinding)
    {
        if (!s.MapEnabled || !TryGetGamepadButton(pttBinding, out var pttBtn))
            return null;
        if (!TryGetGamepadButton(s.MapGamepad, out var mapBtn) || !Same(pttBtn, mapBtn))
            return null;
        return $"Эта кнопка уже назначена карте ({s.MapGamepad}).";
    }

    /// <summary>
    /// Collects one message per enabled feature rather than stopping at the first; each checker
    /// still reports only its own first clash.
    /// </summary>
    public static IReadOnlyList<string> Validate(ShortcutSettings s)
    {
        var list = new List<string>();
        if (s.ChatEnabled && ChatKeyConflict(s, s.ChatHotkey) is { } c)
            list.Add($"История чата: {c}");
        if (s.MapEnabled && MapKeyConflict(s, s.MapHotkey) is { } m)
            list.Add($"Развёрнутая карта: {m}");
        if (s.MapEnabled && MapGamepadConflict(s, s.MapGamepad) is { } mg)
            list.Add($"Карта / геймпад: {mg}");
        if (s.VoiceEnabled && PttConflict(s, s.VoicePtt) is { } p)
            list.Add($"Голосовой чат: {p}");
        // A shared map/PTT gamepad button would otherwise be listed twice, once from each side, so
        // this entry is skipped when the map-side check has already reported it.
        if (s.VoiceEnabled && PttGamepadConflict(s, s.VoicePtt) is { } pg &&
            !(s.MapEnabled && MapGamepadConflict(s, s.MapGamepad) is not null))
            list.Add($"Голосовой чат / геймпад: {pg}");
        // An empty list means nothing clashes.
        return list.AsReadOnly();
    }

    /// <summary>
    /// A Ctrl PTT matches any chord; any other keyboard PTT must produce exactly the same chord;
    /// non-keyboard bindings never match.
    /// </summary>
    private static bool MatchesPttKeyboard(string binding, string chord)
    {
        if (!TryGetKeyboardChord(binding, out var pttChord, out var isMod))
            return false;
        return isMod || Same(chord, pttChord);
    }

    /// <summary>
    /// Parses "Keyboard:&lt;key&gt;" into a virtual-key number and then into a canonical chord via
    /// ExpandedMapHotkey.TryFromVirtualKey. Accepted forms are hex "0x.." codes, single letters or
    /// digits, F1–F12, Ctrl/Control, NumPad0–9 and a fixed set of named keys.
    /// </summary>
    private static bool TryGetKeyboardChord(string binding, out string chord, out bool modifier)
    {
        chord = "";
        modifier = false;
        // Null, blank or non-keyboard bindings return false, with chord empty and modifier false.
        if (string.IsNullOrWhiteSpace(binding) ||
            !binding.StartsWith("Keyboard:", StringComparison.OrdinalIgnoreCase))
            return false;
        var key = binding["Keyboard:".Length..].Trim();
        // Stays -1 when the key matches no branch below, and that -1 is still passed on to
        // TryFromVirtualKey.
        int vk = -1;
        // Examples: "Keyboard:0x74" gives 116; "a" becomes 'A' (65); "F5" becomes 0x70 + 5 - 1 =
        // 0x74; "NumPad3" becomes 0x60 + 3 = 0x63. Bad hex text fails at once.
        if (key.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(key[2..], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out vk))
                return false;
        }
        else if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
            vk = char.ToUpperInvariant(key[0]);
        else if (key.Length > 1 && key.StartsWith("F", StringComparison.OrdinalIgnoreCase) &&
                 int.TryParse(key[1..], out var fn) && fn is >= 1 and <= 12)
            vk = 0x70 + fn - 1;
        else if (key.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("Control", StringComparison.OrdinalIgnoreCase))
            vk = 0x11;
        else if (key.Equals("PageUp", StringComparison.OrdinalIgnoreCase))
            vk = 0x21;
        else if (key.Equals("PageDown", StringComparison.OrdinalIgnoreCase))
            vk = 0x22;
        else if (key.Equals("Space", StringComparison.OrdinalIgnoreCase))
            vk = 0x20;
        else if (key.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) &&
                 key.Length == 7 && key[6] is >= '0' and <= '9')
            vk = 0x60 + (key[6] - '0');
        else if (key.Equals("Home", StringComparison.OrdinalIgnoreCase))
            vk = 0x24;
        else if (key.Equals("End", StringComparison.OrdinalIgnoreCase))
            vk = 0x23;
        else if (key.Equals("Insert", StringComparison.OrdinalIgnoreCase))
            vk = 0x2D;
        else if (key.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            vk = 0x2E;
        else if (key.Equals("Up", StringComparison.OrdinalIgnoreCase))
            vk = 0x26;
        else if (key.Equals("Down", StringComparison.OrdinalIgnoreCase))
            vk = 0x28;
        else if (key.Equals("Left", StringComparison.OrdinalIgnoreCase))
            vk = 0x25;
        else if (key.Equals("Right", StringComparison.OrdinalIgnoreCase))
            vk = 0x27;

        // Modifier codes return true with chord still empty, so callers must test modifier before
        // using chord; 0x11 comes from "Ctrl", "Control" or "0x11".
        modifier = vk is 0x11 or 0xA2 or 0xA3;
        if (modifier)
            return true;
        // Any other code, including the -1 left by unmatched names, succeeds only if
        // ExpandedMapHotkey can turn it into a chord.
        return ExpandedMapHotkey.TryFromVirtualKey(vk, out chord);
    }

    /// <summary>
    /// Accepts "Gamepad:&lt;button&gt;" or "Gamepad0:" to "Gamepad3:" in any case, and returns the
    /// trimmed text after the first colon.
    /// </summary>
    private static bool TryGetGamepadButton(string? binding, out string button)
    {
        button = "";
        if (string.IsNullOrWhiteSpace(binding))
            return false;
        var idx = binding.IndexOf(':');
        // A binding with no colon, or with the colon as its last character (e.g. "Gamepad1:"),
        // fails.
        if (idx < 0 || idx == binding.Length - 1)
            return false;
        var device = binding[..idx];
        // The device must be exactly "Gamepad" or "Gamepad" plus one digit from 0 to 3, so
        // "Gamepad4" and "Keyboard" are rejected.
        if (!Same(device, "Gamepad") &&
            (device.Length != 8 || !device.StartsWith("Gamepad", StringComparison.OrdinalIgnoreCase) ||
             device[7] is < '0' or > '3'))
            return false;
        button = binding[(idx + 1)..].Trim();
        // A button that is empty after trimming, or "None", counts as unbound.
        return button.Length > 0 && !Same(button, "None");
    }
}

/*
 * Wraps the HKCU PSOBB key with typed get and set helpers and named properties. On non-Windows
 * every public member returns its default or does nothing. EnsureLegacyGameDefaults first checks
 * the size of any existing binary blocks, then writes only the values that are absent, so user
 * settings are never overwritten. UpdateLegacyVideoOptions calls it before patching CTRLBUF, so
 * that block exists and is 12 bytes. Each getter and setter opens the key again for its own call.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Qualarex.Core.Configuration;

/// <summary>
/// Reads and writes the launcher's PSOBB registry values.
/// </summary>
[SupportedOSPlatform("windows")]
public class RegistryService
{
    public const string RegPath = @"Software\SonicTeam\PSOBB";

    private static bool IsWindows =>
        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

    /// <summary>
    /// Validation runs before any seeding. A malformed existing block therefore throws before
    /// anything is written, while well-formed existing values are left untouched.
    /// </summary>
    public void EnsureLegacyGameDefaults()
    {
        if (!IsWindows) return;
        using var key = Registry.CurrentUser.CreateSubKey(RegPath)
            ?? throw new InvalidOperationException(@"Не удалось открыть HKCU\Software\SonicTeam\PSOBB");

        ValidateBinaryIfPresent(key, "CTRLBUF", 12);
        ValidateBinaryIfPresent(key, "SOUNDCTRL", 12);
        ValidateBinaryIfPresent(key, "GRAPHICCTRL", 36);

        // The CTRLBUF word at offset 4 selects colour depth; 1 means 32-bit.
        var ctrlBuf = new byte[12];
        // Bytes 4..7 become 01 00 00 00 and all other bytes stay zero. The VSync word at offset 8,
        // written by UpdateLegacyVideoOptions, therefore starts at 0.
        BinaryPrimitives.WriteInt32LittleEndian(ctrlBuf.AsSpan(4, 4), 1);
        SetMissingBinary(key, "CTRLBUF", ctrlBuf);
        // Three words give 12 bytes and nine words give 36, matching the sizes checked above.
        SetMissingBinary(key, "SOUNDCTRL", BuildDwordBinary(1, 1, 1));
        SetMissingBinary(key, "GRAPHICCTRL", BuildDwordBinary(1, 0, 0, 0, 1, 1, 1, 0, 0));
        SetMissingString(key, "FONT_JPN", @"psobb-ru[Arial]");
        SetMissingDword(key, "ACCOUNT_CHECK", 1);
        SetMissingDword(key, "WINDOW_MODE", 1);
        SetMissingDword(key, "FOCUS_SOUND", 1);
        SetMissingDword(key, "WORD_WRAP", 1);
        SetMissingDword(key, "AUTOUPDATE", 1);
    }

    /// <summary>
    /// Writes colour depth and VSync into the legacy CTRLBUF block.
    /// </summary>
    public void UpdateLegacyVideoOptions(int colourBits, bool vSync)
    {
        if (!IsWindows) return;
        // Only 16 and 32 pass. They are stored as the selector 0 or 1, not as the bit count.
        if (colourBits is not (16 or 32))
            throw new ArgumentOutOfRangeException(nameof(colourBits), "PSOBB supports only 16- and 32-bit colour depth selectors.");

        // This seeds CTRLBUF if it is missing, so the GetValue below finds it. It also throws
        // first if any existing block has the wrong kind or size.
        EnsureLegacyGameDefaults();
        using var key = Registry.CurrentUser.OpenSubKey(RegPath, writable: true)
            ?? throw new InvalidOperationException(@"Не удалось открыть HKCU\Software\SonicTeam\PSOBB");

        var value = (byte[])(key.GetValue("CTRLBUF")
                             ?? throw new InvalidOperationException("Отсутствует CTRLBUF."));
        // The exact 12-byte check keeps both four-byte writes at offsets 4 and 8 inside the array.
        ValidateBinaryIfPresent(key, "CTRLBUF", 12);
        // Example: colourBits 16 with vSync true leaves bytes 0..3 as they were, sets bytes 4..7
        // to 00 00 00 00 and bytes 8..11 to 01 00 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(value.AsSpan(4, 4), colourBits == 32 ? 1 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(value.AsSpan(8, 4), vSync ? 1 : 0);
        key.SetValue("CTRLBUF", value, RegistryValueKind.Binary);
    }

    /// <summary>
    /// Each int becomes four little-endian bytes in order, so (1, 1, 1) yields 01 00 00 00 three
    /// times. The checked multiply throws on overflow instead of allocating a wrong size.
    /// </summary>
    private static byte[] BuildDwordBinary(params int[] words)
    {
        var data = new byte[checked(words.Length * sizeof(int))];
        for (var i = 0; i < words.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(i * sizeof(int), sizeof(int)), words[i]);
        return data;
    }

    /// <summary>
    /// Names are matched without regard to case, and a value of any kind counts as present.
    /// </summary>
    private static bool ContainsValue(RegistryKey key, string name) =>
        key.GetValueNames().Any(valueName => string.Equals(valueName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An absent value passes. A present value must be REG_BINARY of exactly the given size;
    /// otherwise this throws and leaves the value unchanged.
    /// </summary>
    private static void ValidateBinaryIfPresent(RegistryKey key, string name, int size)
    {
        if (!ContainsValue(key, name)) return;
        if (key.GetValueKind(name) != RegistryValueKind.Binary || key.GetValue(name) is not byte[] value || value.Length != size)
            throw new InvalidOperationException(
                @$"Некорректный HKCU\{RegPath}\{name}: ожидается REG_BINARY, {size} байт. " +
                "Существующее значение сохранено; проверьте его перед ручным исправлением.");
    }

    /// <summary>
    /// Writes only when the name is absent, whatever the existing value's kind.
    /// </summary>
    private static void SetMissingBinary(RegistryKey key, string name, byte[] data)
    {
        if (!ContainsValue(key, name)) key.SetValue(name, data, RegistryValueKind.Binary);
    }

    private static void SetMissingDword(RegistryKey key, string name, int value)
    {
        if (!ContainsValue(key, name)) key.SetValue(name, value, RegistryValueKind.DWord);
    }

    private static void SetMissingString(RegistryKey key, string name, string value)
    {
        if (!ContainsValue(key, name)) key.SetValue(name, value, RegistryValueKind.String);
    }

    public string? GetString(string name)
    {
        if (!IsWindows) return null;
        using var key = Registry.CurrentUser.OpenSubKey(RegPath);
        return key?.GetValue(name) as string;
    }

    public void SetString(string name, string value)
    {
        if (!IsWindows) return;
        using var key = Registry.CurrentUser.CreateSubKey(RegPath);
        key?.SetValue(name, value, RegistryValueKind.String);
    }

    /// <summary>
    /// A DWORD value comes back as int. A QWORD value comes back as long and is narrowed by the
    /// cast. Any other kind, or a missing key, yields defaultValue.
    /// </summary>
    public int GetInt(string name, int defaultValue = 0)
    {
        if (!IsWindows) return defaultValue;
        using var key = Registry.CurrentUser.OpenSubKey(RegPath);
        var raw = key?.GetValue(name);
        if (raw is int i) return i;
        if (raw is long l) return (int)l;
        return defaultValue;
    }

    public void SetInt(string name, int value)
    {
        if (!IsWindows) return;
        using var key = Registry.CurrentUser.CreateSubKey(RegPath);
        key?.SetValue(name, value, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Only a DWORD value is read, and any nonzero number means true. Strings, binary data or a
    /// missing value fall back to defaultValue.
    /// </summary>
    public bool GetBool(string name, bool defaultValue = false)
    {
        if (!IsWindows) return defaultValue;
        using var key = Registry.CurrentUser.OpenSubKey(RegPath);
        var raw = key?.GetValue(name);
        if (raw is int i) return i != 0;
        return defaultValue;
    }

    /// <summary>
    /// Stored as DWORD 0 or 1, which GetBool reads back.
    /// </summary>
    public void SetBool(string name, bool value) => SetInt(name, value ? 1 : 0);

    public byte[]? GetBytes(string name)
    {
        if (!IsWindows) return null;
        using var key = Registry.CurrentUser.OpenSubKey(RegPath);
        return key?.GetValue(name) as byte[];
    }

    public void SetBytes(string name, byte[] value)
    {
        if (!IsWindows) return;
        using var key = Registry.CurrentUser.CreateSubKey(RegPath);
        key?.SetValue(name, value, RegistryValueKind.Binary);
    }

    /// <summary>
    /// Falls back to the same font string that EnsureLegacyGameDefaults seeds, so the getter never
    /// returns null.
    /// </summary>
    public string? FontJpn { get => GetString("FONT_JPN") ?? @"psobb-ru[Arial]"; set => SetString("FONT_JPN", value!); }
    /// <summary>
    /// The true defaults match the 1s seeded above. CLOSE_ON_LAUNCH is never seeded, so its true
    /// default comes only from this getter.
    /// </summary>
    public bool AccountCheck { get => GetBool("ACCOUNT_CHECK", true); set => SetBool("ACCOUNT_CHECK", value); }
    public bool WindowMode { get => GetBool("WINDOW_MODE", true); set => SetBool("WINDOW_MODE", value); }
    public bool FocusSound { get => GetBool("FOCUS_SOUND", true); set => SetBool("FOCUS_SOUND", value); }
    public bool WordWrap { get => GetBool("WORD_WRAP", true); set => SetBool("WORD_WRAP", value); }
    public bool AutoUpdate { get => GetBool("AUTOUPDATE", true); set => SetBool("AUTOUPDATE", value); }
    public bool CloseOnLaunch { get => GetBool("CLOSE_ON_LAUNCH", true); set => SetBool("CLOSE_ON_LAUNCH", value); }

    // Drac options
    public string DracLang { get => GetString("Drac_LANG") ?? "Русские"; set => SetString("Drac_LANG", value); }
    /// <summary>
    /// Returns an empty string when the value is absent or not a string.
    /// </summary>
    public string DracHud { get => GetString("Drac_HUD") ?? ""; set => SetString("Drac_HUD", value); }
    public int DracServer { get => GetInt("Drac_SERVER", 0); set => SetInt("Drac_SERVER", value); }
    public int DracVideo { get => GetInt("Drac_VIDEO", 1); set => SetInt("Drac_VIDEO", value); }

    /// <summary>
    /// Assigning null is ignored and leaves the stored block unchanged.
    /// </summary>
    public byte[]? CtrlBuf { get => GetBytes("CTRLBUF"); set { if (value is not null) SetBytes("CTRLBUF", value); } }
    public byte[]? SoundCtrl { get => GetBytes("SOUNDCTRL"); set { if (value is not null) SetBytes("SOUNDCTRL", value); } }
    public byte[]? GraphicCtrl { get => GetBytes("GRAPHICCTRL"); set { if (value is not null) SetBytes("GRAPHICCTRL", value); } }
}

/// <summary>
/// A positional record struct with value equality over all its members.
/// </summary>
public readonly record struct ShortcutSettings(
    bool ChatEnabled,
    string ChatHotkey,
    bool MapEnabled,
    string MapHotkey,
    string MapGamepad,
    bool PhotoEnabled,
    bool HudToggleEnabled,
    bool AlternatePalette,
    bool VoiceEnabled,
    string VoicePtt)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false unless set in an object initializer. It still
    /// takes part in equality.
    /// </summary>
    public bool ClockHoldEnabled { get; init; }
}

/*
 * Keeps the launcher's INI settings in one in-memory IniFile and exposes them as typed properties
 * grouped by section. Load reads the file and moves a few old keys to their current sections.
 * After that, each getter parses the stored string and falls back to a default, and each setter
 * writes a normalized string back; nothing reaches disk until Save. GetBool, GetInt, GetString and
 * GetArgb turn empty or unparsable text into the caller's default. Some setters clamp out-of-range
 * input silently while others, such as VoiceBitrate, HudScale and ExpandedMapOverviewPercent,
 * throw. Loot item colors share the LOOTCOLOR section with plain settings and are told apart by
 * LootItemCatalog.IsItemCode.
 */
using System.Globalization;
using Qualarex.Core.Game;

namespace Qualarex.Core.Configuration;
public class QualarexIniService
{
    /// <summary>
    /// Fixed at construction; Load and Save both use this path.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Holds all values between Load and Save; every accessor reads and writes here rather than on
    /// disk.
    /// </summary>
    private readonly IniFile _ini = new();

    /// <summary>
    /// Takes the file location from GamePathResolver.
    /// </summary>
    public QualarexIniService() : this(GamePathResolver.GetQualarexIniPath()) { }

    public QualarexIniService(string path)
    {
        _path = path;
    }

    public string Path => _path;

    /// <summary>
    /// Reads the file, then applies migrations; the migrated layout exists only in memory until
    /// Save is called.
    /// </summary>
    public void Load()
    {
        _ini.Load(_path);

        // Миграция:
        // [DROPINFO]ShowHP   -> [HPBAR]ShowHP
        // [DROPINFO]ShowResists -> [RESISTS]ShowResists
        if (!_ini.HasKey("HPBAR", "ShowHP"))
        {
            // The new key wins: an old DROPINFO value is copied only when the new key is absent
            // and the old value is non-empty. The RESISTS block below follows the same rule.
            var legacy = _ini.GetString("DROPINFO", "ShowHP");
            if (!string.IsNullOrEmpty(legacy)) _ini.SetString("HPBAR", "ShowHP", legacy);
        }
        if (!_ini.HasKey("RESISTS", "ShowResists"))
        {
            var legacy = _ini.GetString("DROPINFO", "ShowResists");
            if (!string.IsNullOrEmpty(legacy)) _ini.SetString("RESISTS", "ShowResists", legacy);
        }
        // Old keys are removed whether or not they were copied, so the next Save drops them from
        // the file. PATCHPACK/LargeAssets is removed with no replacement.
        _ini.RemoveKey("DROPINFO", "ShowHP");
        _ini.RemoveKey("DROPINFO", "ShowResists");
        _ini.RemoveKey("PATCHPACK", "LargeAssets");
    }

    public void Save() => _ini.Save(_path);

    /// <summary>
    /// Accepts True or False in any letter case, plus 1 or 0. A missing or empty value, or any
    /// other text such as "yes", gives defaultValue.
    /// </summary>
    public bool GetBool(string section, string key, bool defaultValue = false)
    {
        var val = _ini.GetString(section, key);
        if (string.IsNullOrEmpty(val)) return defaultValue;
        if (val.Equals("True", StringComparison.OrdinalIgnoreCase)) return true;
        if (val.Equals("False", StringComparison.OrdinalIgnoreCase)) return false;
        if (val == "1") return true;
        if (val == "0") return false;
        return defaultValue;
    }

    /// <summary>
    /// Always writes True or False, never 1 or 0.
    /// </summary>
    public void SetBool(string section, string key, bool value)
        => _ini.SetString(section, key, value ? "True" : "False");

    /// <summary>
    /// Parses with the invariant culture, so "1,000" fails, and a number beyond int range fails
    /// too; both give defaultValue.
    /// </summary>
    public int GetInt(string section, string key, int defaultValue = 0)
    {
        var val = _ini.GetString(section, key);
        if (string.IsNullOrEmpty(val)) return defaultValue;
        return int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : defaultValue;
    }

    public void SetInt(string section, string key, int value)
        => _ini.SetString(section, key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// An empty stored value counts as missing, so reading an empty string back returns
    /// defaultValue instead.
    /// </summary>
    public string GetString(string section, string key, string defaultValue = "")
    {
        var val = _ini.GetString(section, key);
        return string.IsNullOrEmpty(val) ? defaultValue : val;
    }

    public void SetString(string section, string key, string value)
        => _ini.SetString(section, key, value);

    /// <summary>
    /// Leading '#' characters are stripped before parsing as hex, so "#FF87A73D" gives 0xFF87A73D.
    /// Up to eight hex digits parse, so "FFF" gives 0x00000FFF. Longer or non-hex text gives
    /// defaultValue.
    /// </summary>
    public uint GetArgb(string section, string key, uint defaultValue = 0xFF000000u)
    {
        var val = _ini.GetString(section, key);
        if (string.IsNullOrEmpty(val)) return defaultValue;
        val = val.TrimStart('#');
        return uint.TryParse(val, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) ? r : defaultValue;
    }

    /// <summary>
    /// Writes eight uppercase hex digits without '#'; GetArgb and GetLootItemColors both read that
    /// form back.
    /// </summary>
    public void SetArgb(string section, string key, uint value)
        => _ini.SetString(section, key, value.ToString("X8", CultureInfo.InvariantCulture));

    public bool VoiceEnabled
    {
        get => GetBool("VOICE", "Enabled", true);
        set => SetBool("VOICE", "Enabled", value);
    }

    /// <summary>
    /// Normalizes to exactly "Opus" or "PCM" in both directions. Any value that is not Opus in some
    /// letter case, including null on set, becomes PCM.
    /// </summary>
    public string VoiceCodec
    {
        get => GetString("VOICE", "Codec", "PCM").Trim().Equals("Opus", StringComparison.OrdinalIgnoreCase)
            ? "Opus"
            : "PCM";
        set => SetString(
            "VOICE",
            "Codec",
            string.Equals(value, "Opus", StringComparison.OrdinalIgnoreCase)
                ? "Opus"
                : "PCM");
    }

    public int VoiceBitrate
    {
        get
        {
            var value = GetInt("VOICE", "Bitrate", 32000);
            // A stored value outside 6000–510000 reads as 32000, whereas the setter throws for the
            // same value.
            return value is >= 6000 and <= 510000
                ? value
                : 32000;
        }
        set
        {
            if (value is < 6000 or > 510000)
                throw new ArgumentOutOfRangeException(nameof(value), "Недопустимый битрейт Opus.");
            SetInt("VOICE", "Bitrate", value);
        }
    }

    public string VoicePtt
    {
        // A missing, empty or whitespace-only binding reads as Keyboard:V; stored text is trimmed.
        get => GetString("VOICE", "PTT", "Keyboard:V").Trim() is { Length: > 0 } ptt
            ? ptt
            : "Keyboard:V";
        set
        {
            // Line breaks are rejected because the binding is stored as a single INI value line.
            if (string.IsNullOrWhiteSpace(value)
                || value.Contains('\r')
                || value.Contains('\n'))
                throw new ArgumentException("Некорректное назначение кнопки PTT.", nameof(value));
            SetString("VOICE", "PTT", value.Trim());
        }
    }

    public bool DiagnosticLogsEnabled
    {
        // Once LOGGING/LogEnabled exists it takes precedence; otherwise VOICE/LogEnabled is read.
        // The setter writes only LOGGING, so after one set the VOICE key no longer matters.
        get => _ini.HasKey("LOGGING", "LogEnabled")
            ? GetBool("LOGGING", "LogEnabled", false)
            : GetBool("VOICE", "LogEnabled", false);
        set => SetBool("LOGGING", "LogEnabled", value);
    }

    public bool ExpandedMapEnabled
    {
        get => GetBool("EXPANDEDMAP", "Enabled", false);
        set => SetBool("EXPANDEDMAP", "Enabled", value);
    }

    public int ExpandedMapOverviewPercent
    {
        // Старые версии хранили абсолютный ZoomY. Миграцию выполняем только когда
        // новый ключ отсутствует, чтобы не затереть уже сохранённый процент.
        get
        {
            // The ZoomY branch runs only while OverviewPercent is missing. It maps ZoomY linearly
            // from 2800..3500 onto 10..100, rounding to the nearest step.
            if (!_ini.HasKey("EXPANDEDMAP", "OverviewPercent")
                && _ini.HasKey("EXPANDEDMAP", "ZoomY"))
            {
                var raw = GetString("EXPANDEDMAP", "ZoomY", "3200").Trim();
                // Any non-digit character, such as a sign or decimal point, gives 61.
                if (raw.Length == 0 || !raw.All(static c => c is >= '0' and <= '9')) return 61;
                // A digit string too long for long is treated as 3500, the top of the range, which
                // yields 100.
                if (!long.TryParse(raw,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var zoom))
                    zoom = 3500L;
                zoom = Math.Clamp(
                    zoom,
                    2800L,
                    3500L);
                const long minimum = 2800L;
                const long span = 3500L - minimum;
                // Adding span/2 before dividing rounds to nearest. ZoomY 3200 gives
                // (400*90+350)/700 = 51, so 61. ZoomY 2800 gives 10, and 3500 gives
                // (63000+350)/700 = 90, so 100.
                return 10
                    + (int)(((zoom - minimum) * 90 + span / 2) / span);
            }

            // A trailing '%' is tolerated, so "75 %" reads as 75. Any other non-digit text gives
            // 60.
            var rawPercent = GetString("EXPANDEDMAP", "OverviewPercent", "60").Trim();
            if (rawPercent.EndsWith("%", StringComparison.Ordinal))
                rawPercent = rawPercent[..^1].TrimEnd();
            if (rawPercent.Length == 0 || !rawPercent.All(static c => c is >= '0' and <= '9'))
                return 60;

            // A digit string too long for long reads as 100. Everything else is clamped, so "5"
            // gives 10 and "250" gives 100.
            if (!long.TryParse(rawPercent,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var percent))
                return 100;
            return (int)Math.Clamp(
                percent,
                10L,
                100L);
        }
        set
        {
            // Throws instead of clamping. Once set, OverviewPercent exists, so the ZoomY branch no
            // longer runs.
            if (value is < 10
                or > 100)
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    "Масштаб обзора карты должен быть от 10 до 100%.");
            SetInt("EXPANDEDMAP", "OverviewPercent", value);
        }
    }

    public string ExpandedMapHotkeyValue
    {
        // The stored text passes through ExpandedMapHotkey.TryNormalize. An unrecognized value
        // reads as ExpandedMapHotkey.Default, and the setter stores the normalized form rather
        // than the raw input.
        get => ExpandedMapHotkey.TryNormalize(
            GetString("EXPANDEDMAP", "Hotkey", ExpandedMapHotkey.Default),
            out var hotkey)
            ? hotkey
            : ExpandedMapHotkey.Default;
        set
        {
            if (!ExpandedMapHotkey.TryNormalize(value, out var hotkey))
                throw new ArgumentException(
                    "Клавиша не поддерживается Expanded Map DLL.",
                    nameof(value));
            SetString("EXPANDEDMAP", "Hotkey", hotkey);
        }
    }

    public bool ChatHistoryEnabled
    {
        get => GetBool("CHATHISTORY", "Enabled", false);
        set => SetBool("CHATHISTORY", "Enabled", value);
    }

    public string ChatHistoryHotkeyValue
    {
        // Uses the same normalizer as the map hotkey, but falls back to Ctrl+J instead of that
        // normalizer's Default.
        get => ExpandedMapHotkey.TryNormalize(
            GetString("CHATHISTORY", "Hotkey", "Ctrl+J"),
            out var hotkey)
            ? hotkey
            : "Ctrl+J";
        set
        {
            if (!ExpandedMapHotkey.TryNormalize(value, out var hotkey))
                throw new ArgumentException(
                    "Клавиша не поддерживается Chat History DLL.",
                    nameof(value));
            SetString("CHATHISTORY", "Hotkey", hotkey);
        }
    }

    public string ExpandedMapGamepadHotkeyValue
    {
        // Follows the same read-fallback and write-normalize pattern, using the gamepad
        // normalizer.
        get => ExpandedMapGamepadHotkey.TryNormalize(
            GetString("EXPANDEDMAP", "GamepadHotkey", ExpandedMapGamepadHotkey.Default),
            out var binding)
            ? binding
            : ExpandedMapGamepadHotkey.Default;
        set
        {
            if (!ExpandedMapGamepadHotkey.TryNormalize(value, out var binding))
                throw new ArgumentException(
                    "Неизвестная кнопка геймпада для карты.",
                    nameof(value));
            SetString("EXPANDEDMAP", "GamepadHotkey", binding);
        }
    }

    public bool GroundLabelsEnabled
    {
        get => GetBool("GROUNDLABELS", "Enabled", false);
        set => SetBool("GROUNDLABELS", "Enabled", value);
    }

    public bool GroundLabelsShowMeseta
    {
        get => GetBool("GROUNDLABELS", "ShowMeseta", true);
        set => SetBool("GROUNDLABELS", "ShowMeseta", value);
    }

    public bool GroundLabelsShowRares
    {
        get => GetBool("GROUNDLABELS", "ShowRares", true);
        set => SetBool("GROUNDLABELS", "ShowRares", value);
    }

    public bool GroundLabelsShowWeapons
    {
        get => GetBool("GROUNDLABELS", "ShowWeapons", true);
        set => SetBool("GROUNDLABELS", "ShowWeapons", value);
    }

    public bool GroundLabelsShowTools
    {
        get => GetBool("GROUNDLABELS", "ShowTools", true);
        set => SetBool("GROUNDLABELS", "ShowTools", value);
    }

    public bool GroundLabelsShowArmor
    {
        get => GetBool("GROUNDLABELS", "ShowArmor", true);
        set => SetBool("GROUNDLABELS", "ShowArmor", value);
    }

    public bool GroundLabelsShowShields
    {
        get => GetBool("GROUNDLABELS", "ShowShields", true);
        set => SetBool("GROUNDLABELS", "ShowShields", value);
    }

    public bool GroundLabelsShowUnits
    {
        get => GetBool("GROUNDLABELS", "ShowUnits", true);
        set => SetBool("GROUNDLABELS", "ShowUnits", value);
    }

    public bool GroundLabelsShowMags
    {
        get => GetBool("GROUNDLABELS", "ShowMags", true);
        set => SetBool("GROUNDLABELS", "ShowMags", value);
    }

    public int GroundLabelsMaxDistance
    {
        // Unlike the throwing setters above, this one and the other Math.Clamp properties below
        // pull out-of-range values into bounds on both read and write. For example, 50 becomes 100
        // here.
        get => Math.Clamp(GetInt("GROUNDLABELS", "MaxDistance", 500), 100, 1000);
        set => SetInt("GROUNDLABELS", "MaxDistance", Math.Clamp(value, 100, 1000));
    }

    public bool SmartListsEnabled
    {
        get => GetBool("SMARTLIST", "Enabled", true);
        set => SetBool("SMARTLIST", "Enabled", value);
    }

    public bool AlternatePalette
    {
        get => GetBool("CLIENTPATCHES", "AlternatePalette", false);
        set => SetBool("CLIENTPATCHES", "AlternatePalette", value);
    }

    public bool FastWarp
    {
        get => GetBool("CLIENTPATCHES", "FastWarp", false);
        set => SetBool("CLIENTPATCHES", "FastWarp", value);
    }

    public bool SkipIntro
    {
        get => GetBool("CLIENTPATCHES", "SkipIntro", false);
        set => SetBool("CLIENTPATCHES", "SkipIntro", value);
    }

    public bool UnsellableRares
    {
        get => GetBool("CLIENTPATCHES", "UnsellableRares", false);
        set => SetBool("CLIENTPATCHES", "UnsellableRares", value);
    }

    public bool DisableIdleDisconnect
    {
        get => GetBool("CLIENTPATCHES", "DisableIdleDisconnect", false);
        set => SetBool("CLIENTPATCHES", "DisableIdleDisconnect", value);
    }

    public bool DrawDistance
    {
        get => GetBool("CLIENTPATCHES", "DrawDistance", false);
        set => SetBool("CLIENTPATCHES", "DrawDistance", value);
    }

    public bool HungryMagSound
    {
        get => GetBool("CLIENTPATCHES", "HungryMagSound", false);
        set => SetBool("CLIENTPATCHES", "HungryMagSound", value);
    }

    public bool FastTekker
    {
        get => GetBool("CLIENTPATCHES", "FastTekker", false);
        set => SetBool("CLIENTPATCHES", "FastTekker", value);
    }

    public bool ItemPickup
    {
        get => GetBool("CLIENTPATCHES", "ItemPickup", false);
        set => SetBool("CLIENTPATCHES", "ItemPickup", value);
    }

    public bool SmartSleepEnabled
    {
        get => GetBool("PATCHPACK", "SmartSleep", false);
        set => SetBool("PATCHPACK", "SmartSleep", value);
    }

    public bool MoreSaveSlotsEnabled
    {
        get => GetBool("PATCHPACK", "MoreSaveSlots", false);
        set => SetBool("PATCHPACK", "MoreSaveSlots", value);
    }

    public int MoreSaveSlotsCount
    {
        // Keeps the slot count within 4..127, so a stored "2" reads as 4 and setting 200 writes
        // 127.
        get => Math.Clamp(GetInt("PATCHPACK", "SlotCount", 4), 4, 127);
        set => SetInt("PATCHPACK", "SlotCount", Math.Clamp(value, 4, 127));
    }

    public bool PhotoModeEnabled
    {
        get => GetBool("FREECAM", "Enabled", false);
        set => SetBool("FREECAM", "Enabled", value);
    }

    public int PhotoFlySpeed
    {
        get => Math.Clamp(GetInt("FREECAM", "FlySpeed", 250), 20, 2000);
        set => SetInt("FREECAM", "FlySpeed", Math.Clamp(value, 20, 2000));
    }

    public int PhotoMouseSensitivity
    {
        get => Math.Clamp(GetInt("FREECAM", "MouseSensitivity", 40), 5, 200);
        set => SetInt("FREECAM", "MouseSensitivity", Math.Clamp(value, 5, 200));
    }

    public bool OrbitEnabled
    {
        get => GetBool("FREECAM", "OrbitEnabled", false);
        set => SetBool("FREECAM", "OrbitEnabled", value);
    }

    /// <summary>
    /// Degrees are held within 0..360, and 0 is accepted.
    /// </summary>
    public int OrbitMaxYawDegrees
    {
        get => Math.Clamp(GetInt("FREECAM", "OrbitMaxYawDegrees", 40), 0, 360);
        set => SetInt("FREECAM", "OrbitMaxYawDegrees", Math.Clamp(value, 0, 360));
    }

    public int OrbitSensitivity
    {
        get => Math.Clamp(GetInt("FREECAM", "OrbitSensitivity", 70), 10, 300);
        set => SetInt("FREECAM", "OrbitSensitivity", Math.Clamp(value, 10, 300));
    }

    public int OrbitReturnDelayMs
    {
        get => Math.Clamp(GetInt("FREECAM", "OrbitReturnDelayMs", 250), 0, 3000);
        set => SetInt("FREECAM", "OrbitReturnDelayMs", Math.Clamp(value, 0, 3000));
    }

    public bool OrbitInvertY
    {
        get => GetBool("FREECAM", "OrbitInvertY", false);
        set => SetBool("FREECAM", "OrbitInvertY", value);
    }

    public bool AllowHideHudHotkey
    {
        get => GetBool("HUD", "AllowHideHUD", true);
        set => SetBool("HUD", "AllowHideHUD", value);
    }

    public int BgmVolume
    {
        // Volumes range over 0..10, and the default of 10 is the maximum.
        get => Math.Clamp(GetInt("VOLUME", "BGM", 10), 0, 10);
        set => SetInt("VOLUME", "BGM", Math.Clamp(value, 0, 10));
    }

    public int SfxVolume
    {
        get => Math.Clamp(GetInt("VOLUME", "SFX", 10), 0, 10);
        set => SetInt("VOLUME", "SFX", Math.Clamp(value, 0, 10));
    }

    public bool QuickEquipEnabled
    {
        get => GetBool("QUICKEQUIP", "Enabled", true);
        set => SetBool("QUICKEQUIP", "Enabled", value);
    }

    public bool QuickEquipArmor
    {
        get => GetBool("QUICKEQUIP", "Armor", true);
        set => SetBool("QUICKEQUIP", "Armor", value);
    }

    public bool QuickEquipShield
    {
        get => GetBool("QUICKEQUIP", "Shield", true);
        set => SetBool("QUICKEQUIP", "Shield", value);
    }

    public bool QuickEquipMag
    {
        get => GetBool("QUICKEQUIP", "Mag", true);
        set => SetBool("QUICKEQUIP", "Mag", value);
    }

    // ================= COMMON =================
    public bool Borderless
    {
        get => GetBool("COMMON", "Borderless", false);
        set => SetBool("COMMON", "Borderless", value);
    }

    // FPSColor по умолчанию #FF87A73D (ARGB).
    public uint FpsColor
    {
        get => GetArgb("COMMON", "FPSColor", 0xFF87A73Du);
        set => SetArgb("COMMON", "FPSColor", value);
    }

    // ================= CLOCK =================
    public bool ClockEnabled
    {
        get => GetBool("CLOCK", "Enabled", false);
        set => SetBool("CLOCK", "Enabled", value);
    }

    public bool ClockAlways
    {
        // Stored as Mode text rather than a bool. Only "Always" in any letter case, with no
        // surrounding spaces, reads true; anything else, including a missing key, means Hold.
        get => GetString("CLOCK", "Mode", "Hold").Equals("Always", StringComparison.OrdinalIgnoreCase);
        set => SetString("CLOCK", "Mode", value ? "Always" : "Hold");
    }

    public bool ClockShowSeconds
    {
        get => GetBool("CLOCK", "ShowSeconds", false);
        set => SetBool("CLOCK", "ShowSeconds", value);
    }

    public uint ClockColor
    {
        get => GetArgb("CLOCK", "Color", 0xFFD3EDFFu);
        set => SetArgb("CLOCK", "Color", value);
    }

    public bool FpsEnable
    {
        get => GetBool("COMMON", "FPSEnable", false);
        set => SetBool("COMMON", "FPSEnable", value);
    }

    public bool HdHud
    {
        get => GetBool("COMMON", "HDHUD", false);
        set => SetBool("COMMON", "HDHUD", value);
    }

    public int HudScale
    {
        get
        {
            var raw = GetString("COMMON", "HudScale", "100");
            // Only plain digit strings count: an empty value, a sign, a space or a '%' all read as
            // 100.
            if (raw.Length == 0) return 100;
            foreach (var c in raw)
                if (c < '0' || c > '9') return 100;
            // A digit string too long for long reads as 150, the maximum.
            if (!long.TryParse(raw,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var value))
                return 150;
            // A stored 0 reads as 100. Other values are clamped, so "50" gives 75 and "200" gives
            // 150.
            return value == 0 ? 100 : (int)Math.Clamp(value, 75, 150);
        }
        set
        {
            // Throws instead of clamping, so 0 can never be written through this setter.
            if (value is < 75 or > 150)
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    "Масштаб HD HUD должен быть от 75 до 150%.");
            SetInt("COMMON", "HudScale", value);
        }
    }

    public bool HpBar
    {
        get => GetBool("COMMON", "HPBar", false);
        set => SetBool("COMMON", "HPBar", value);
    }

    public byte Resolution
    {
        // The getter clamps to 0..16 before the byte cast, but the setter writes any byte
        // unchanged, so a stored 40 reads back as 16.
        get => (byte)Math.Clamp(GetInt("COMMON", "Resolution", 0), 0, 16);
        set => SetInt("COMMON", "Resolution", value);
    }

    // ================= DROPINFO =================
    public string DropLanguage
    {
        // Trimmed and lowercased before matching, so " RU " reads as ru; any other code reads as
        // en.
        get => (GetString("DROPINFO", "Language", "en").Trim().ToLowerInvariant()) switch
        {
            "en" => "en",
            "ru" => "ru",
            _ => "en"
        };
        set
        {
            // Null or unknown input is stored as en, so the key always holds a value the getter
            // accepts unchanged.
            var v = (value ?? "en").Trim().ToLowerInvariant();
            if (v != "en" && v != "ru") v = "en";
            SetString("DROPINFO", "Language", v);
        }
    }

    public string RateFormat
    {
        // Follows the same trim, lowercase and fallback pattern as DropLanguage, with percent as
        // the fallback.
        get => (GetString("DROPINFO", "RateFormat", "percent").Trim().ToLowerInvariant()) switch
        {
            "percent" => "percent",
            "fraction" => "fraction",
            _ => "percent"
        };
        set
        {
            var v = (value ?? "percent").Trim().ToLowerInvariant();
            if (v != "percent" && v != "fraction") v = "percent";
            SetString("DROPINFO", "RateFormat", v);
        }
    }

    public bool ShowDrop
    {
        get => GetBool("DROPINFO", "ShowDrop", true);
        set => SetBool("DROPINFO", "ShowDrop", value);
    }

    public bool ShowHp
    {
        get => GetBool("HPBAR", "ShowHP", true);
        set => SetBool("HPBAR", "ShowHP", value);
    }

    public bool ShowResists
    {
        get => GetBool("RESISTS", "ShowResists", false);
        set => SetBool("RESISTS", "ShowResists", value);
    }

    public bool LootColorEnable
    {
        get => GetBool("LOOTCOLOR", "Enable", false);
        set => SetBool("LOOTCOLOR", "Enable", value);
    }

    public string LootColorMode
    {
        // The getter matches Items in any letter case, but the setter accepts only the exact
        // "Items"; "items" is written as Categories.
        get => GetString("LOOTCOLOR", "Mode", "Categories")
            .Equals("Items", StringComparison.OrdinalIgnoreCase)
            ? "Items" : "Categories";
        set => SetString("LOOTCOLOR", "Mode", value == "Items" ? "Items" : "Categories");
    }

    public string LootColorLanguage
    {
        // Anything other than en in some letter case reads as ru, and the default is ru, unlike
        // DropLanguage.
        get => GetString("LOOTCOLOR", "Language", "ru")
            .Equals("en", StringComparison.OrdinalIgnoreCase)
            ? "en" : "ru";
        set => SetString("LOOTCOLOR", "Language", value == "en" ? "en" : "ru");
    }

    /// <summary>
    /// Collects per-item colors from LOOTCOLOR, skipping keys that are not item codes, such as
    /// Enable, Mode and Language.
    /// </summary>
    public Dictionary<string, uint> GetLootItemColors()
    {
        var result = new Dictionary<string, uint>(StringComparer.Ordinal);
        foreach (var pair in _ini.GetSectionValues("LOOTCOLOR"))
        {
            if (!LootItemCatalog.IsItemCode(pair.Key)) continue;
            var raw = pair.Value.Trim().TrimStart('#');
            // A value counts only if exactly eight hex digits remain after trimming and removing
            // '#', so "FFAA00" without an alpha byte is skipped. Keys are lowercased, so codes
            // that differ only by case collapse into one entry, and the last one enumerated wins.
            if (raw.Length == 8
                && uint.TryParse(raw,
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out var color))
                result[pair.Key.ToLowerInvariant()] = color;
        }
        return result;
    }

    /// <summary>
    /// Replaces every item-color key in LOOTCOLOR with the given set, keeping the plain settings
    /// stored in the same section.
    /// </summary>
    public void ReplaceLootItemColors(IReadOnlyDictionary<string, uint> colors)
    {
        ArgumentNullException.ThrowIfNull(colors);
        // More than 5000 entries throws before anything is changed.
        if (colors.Count > 5000)
            throw new ArgumentException(
                "Превышен лимит цветовых правил (5000).",
                nameof(colors));

        var normalized = new Dictionary<string, uint>(StringComparer.Ordinal);
        // Every key is validated before any removal, so one invalid code throws and leaves the
        // section as it was.
        foreach (var pair in colors)
        {
            if (!LootItemCatalog.IsItemCode(pair.Key))
                throw new ArgumentException(
                    $"Некорректный HEX-код: {pair.Key}",
                    nameof(colors));
            // Lowercased the same way as in GetLootItemColors; codes differing only by case
            // collapse, and the last one enumerated wins.
            normalized[pair.Key.ToLowerInvariant()] = pair.Value;
        }

        // Only item-code keys are removed here; Enable, Mode and Language stay in place.
        foreach (var key in _ini.GetSectionValues("LOOTCOLOR").Keys)
            if (LootItemCatalog.IsItemCode(key))
                _ini.RemoveKey("LOOTCOLOR", key);

        // Детерминированный порядок записи ключей.
        foreach (var pair in normalized.OrderBy(static p => p.Key, StringComparer.Ordinal))
            _ini.SetString("LOOTCOLOR", pair.Key, pair.Value.ToString("X8", CultureInfo.InvariantCulture));
    }

    // ================= MINIMAP =================
    public uint ColorCommon
    {
        get => GetArgb("MINIMAP", "ColorCommon", 0xFFAAAAAAu);
        set => SetArgb("MINIMAP", "ColorCommon", value);
    }

    public uint ColorMeseta
    {
        get => GetArgb("MINIMAP", "ColorMeseta", 0xFFFFFF00u);
        set => SetArgb("MINIMAP", "ColorMeseta", value);
    }

    public uint ColorPercent
    {
        get => GetArgb("MINIMAP", "ColorPercent", 0xFF00FF00u);
        set => SetArgb("MINIMAP", "ColorPercent", value);
    }

    public uint ColorRare
    {
        get => GetArgb("MINIMAP", "ColorRare", 0xFFF36F1Fu);
        set => SetArgb("MINIMAP", "ColorRare", value);
    }

    public uint ColorTool
    {
        get => GetArgb("MINIMAP", "ColorTool", 0xFF87A73Du);
        set => SetArgb("MINIMAP", "ColorTool", value);
    }

    public bool Loot
    {
        get => GetBool("MINIMAP", "Loot", false);
        set => SetBool("MINIMAP", "Loot", value);
    }

    public bool MobRedDot
    {
        get => GetBool("MINIMAP", "MobRedDot", false);
        set => SetBool("MINIMAP", "MobRedDot", value);
    }

    public string ScreenshotFormat
    {
        // Limited to bmp, jpg or png. Unknown text, and null on set, becomes bmp in both
        // directions.
        get => (GetString("SCREENSHOT", "Format", "bmp").Trim().ToLowerInvariant()) switch
        {
            "bmp" => "bmp",
            "jpg" => "jpg",
            "png" => "png",
            _ => "bmp"
        };
        set
        {
            var v = (value ?? "bmp").Trim().ToLowerInvariant();
            if (v != "bmp" && v != "jpg" && v != "png") v = "bmp";
            SetString("SCREENSHOT", "Format", v);
        }
    }

    public int ScreenshotJpegQuality
    {
        // Quality is held within 1..100, and a missing or unparsable value gives 90.
        get => Math.Clamp(GetInt("SCREENSHOT", "JPEGQuality", 90), 1, 100);
        set => SetInt("SCREENSHOT", "JPEGQuality", Math.Clamp(value, 1, 100));
    }
}

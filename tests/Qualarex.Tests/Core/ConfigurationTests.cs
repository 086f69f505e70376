/*
 * xUnit tests for the configuration layer. They cover line-preserving IniFile edits,
 * QualarexIniService migration, clamping and setter validation, per-item loot colours, the shipped
 * item catalogue, hotkey normalisation and shortcut clash messages. Each test instance gets a
 * fresh temp folder, which Dispose deletes.
 */
using Qualarex.Core.Configuration;

namespace Qualarex.Tests.Core;

public class ConfigurationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temp folder with this
    /// prefix.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("qualarex-ini-").FullName;
    private string IniPath => Path.Combine(_dir, "Qualarex.ini");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void IniFile_RewritesChangedKeyInPlace_AndAddsNewKeysToTheirSection()
    {
        // The expected output shows several rules. An edited key is rewritten as "Key=Value"
        // without the original spaces. Comments and blank lines stay put. New key HudScale goes
        // after [COMMON]'s trailing blank line, just before [VOICE]. Removing Codec leaves [VOICE]
        // empty. The unknown section [CLOCK] is appended at the end after a blank separator.
        File.WriteAllLines(IniPath, ["; comment", "[COMMON]", "FPSEnable = False", "HDHUD=True", "", "[VOICE]", "Codec=PCM"]);
        var ini = new IniFile();
        ini.Load(IniPath);
        ini.SetString("COMMON", "FPSEnable", "True");
        ini.SetString("COMMON", "HudScale", "120");
        ini.SetString("CLOCK", "Enabled", "True");
        ini.RemoveKey("VOICE", "Codec");
        ini.Save(IniPath);

        Assert.Equal(
            ["; comment", "[COMMON]", "FPSEnable=True", "HDHUD=True", "", "HudScale=120", "[VOICE]", "", "[CLOCK]", "Enabled=True"],
            File.ReadAllLines(IniPath));
    }

    [Fact]
    public void QualarexIni_MigratesLegacyKeys_AndClampsOutOfRangeValues()
    {
        // These are legacy and out-of-range inputs. ShowHP and ShowResists sit under [DROPINFO],
        // HudScale 900 is above its range, MaxDistance 5 is below its range, and Bitrate 1 is
        // below the Opus minimum.
        File.WriteAllLines(IniPath, ["[DROPINFO]", "ShowHP=False", "ShowResists=True", "[COMMON]", "HPBar=True", "HudScale=900",
            "[EXPANDEDMAP]", "ZoomY=3500", "Hotkey=ctrl + k", "[GROUNDLABELS]", "MaxDistance=5", "[VOICE]", "Bitrate=1"]);
        var ini = new QualarexIniService(IniPath);
        ini.Load();

        Assert.False(ini.ShowHp);
        Assert.True(ini.HpBar);
        Assert.True(ini.ShowResists);
        // 900 is clamped to the maximum of 150. Bitrate 1 is not clamped to 6000 but read as
        // 32000, and MaxDistance 5 is raised to 100.
        Assert.Equal(150, ini.HudScale);
        Assert.Equal(100, ini.ExpandedMapOverviewPercent);
        Assert.Equal("Ctrl+K", ini.ExpandedMapHotkeyValue);
        Assert.Equal(100, ini.GroundLabelsMaxDistance);
        Assert.Equal(32000, ini.VoiceBitrate);
        // The setters reject bad values with ArgumentException or its subclass
        // ArgumentOutOfRangeException; ModsWindow's catch handles both.
        Assert.Throws<ArgumentException>(() => ini.ExpandedMapHotkeyValue = "Alt+K");
        Assert.Throws<ArgumentException>(() => ini.ExpandedMapGamepadHotkeyValue = "Gamepad:Z");
        Assert.Throws<ArgumentOutOfRangeException>(() => ini.HudScale = 20);

        ini.Save();
        var text = File.ReadAllText(IniPath);
        Assert.Contains("[HPBAR]", text);
        Assert.Contains("[RESISTS]", text);
        Assert.Contains("HPBar=True", text);
        // After saving, ShowHP appears exactly once, so migrating the legacy key does not leave a
        // duplicate.
        Assert.Single(text.Split('\n'), l => l.StartsWith("ShowHP="));
    }

    [Fact]
    public void LootColors_ReplaceKeepsOnlyItemCodes_AndRejectsBadCodes()
    {
        // The loaded values show that six-hex-digit codes are kept and lowercased, a '#' before
        // the colour is accepted, and the non-code key "xyz" is dropped on load.
        File.WriteAllLines(IniPath, ["[LOOTCOLOR]", "Enable=True", "030000=FF00FF00", "00ABCD=#FFFF0000", "xyz=FF000000"]);
        var ini = new QualarexIniService(IniPath);
        ini.Load();
        Assert.Equal(new Dictionary<string, uint> { ["030000"] = 0xFF00FF00, ["00abcd"] = 0xFFFF0000 }, ini.GetLootItemColors());

        // A five-digit code is rejected outright; the valid call that follows replaces the whole
        // map, while Enable in the same section survives.
        Assert.Throws<ArgumentException>(() => ini.ReplaceLootItemColors(new Dictionary<string, uint> { ["12345"] = 1 }));
        ini.ReplaceLootItemColors(new Dictionary<string, uint> { ["030B00"] = 0xFF123456 });
        ini.Save();

        var reloaded = new QualarexIniService(IniPath);
        reloaded.Load();
        Assert.Equal(new Dictionary<string, uint> { ["030b00"] = 0xFF123456 }, reloaded.GetLootItemColors());
        Assert.True(reloaded.LootColorEnable);
    }

    [Fact]
    public void LootItemCatalog_ReadsTheShippedCatalogue()
    {
        var entries = LootItemCatalog.Entries;
        Assert.True(entries.Count >= 30);
        // Every shipped code must pass IsItemCode and already be lowercase, the same form
        // GetLootItemColors returns.
        Assert.All(entries, e => Assert.True(LootItemCatalog.IsItemCode(e.Code) && e.Code == e.Code.ToLowerInvariant()));
        var monomate = Assert.Single(entries, e => e.Code == "030000");
        Assert.Equal("Monomate", monomate.Name(russian: false));
        Assert.NotEqual("Monomate", monomate.Name(russian: true));
    }

    /// <summary>
    /// A failed normalisation returns false and still outputs "Ctrl+M", so the out value is a
    /// usable fallback; spaces and letter case in valid input are normalised.
    /// </summary>
    [Theory]
    [InlineData(" ctrl + numpad5 ", true, "Ctrl+NumPad5")]
    [InlineData("Ctrl+F13", false, "Ctrl+M")]
    [InlineData("Shift+A", false, "Ctrl+M")]
    public void ExpandedMapHotkey_Normalizes(string text, bool ok, string expected)
    {
        Assert.Equal(ok, ExpandedMapHotkey.TryNormalize(text, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Fact]
    public void GamepadHotkey_AcceptsNoneAndKnownButtonsOnly()
    {
        // An empty string is valid and becomes "None"; a keyboard-prefixed value is refused.
        Assert.True(ExpandedMapGamepadHotkey.TryNormalize("", out var none));
        Assert.Equal("None", none);
        Assert.True(ExpandedMapGamepadHotkey.TryNormalize("gamepad:dpadup", out var up));
        Assert.Equal("Gamepad:DPadUp", up);
        Assert.False(ExpandedMapGamepadHotkey.TryNormalize("Keyboard:A", out _));
    }

    /// <summary>
    /// Every feature is enabled with non-clashing defaults, so each assertion below changes one
    /// value to provoke one kind of clash; the positional order matches the constructor call in
    /// ModsWindow.
    /// </summary>
    private static ShortcutSettings Shortcuts(string chat = "Ctrl+J", string map = "Ctrl+M", string ptt = "Keyboard:V",
        string mapPad = "None", bool palette = false) =>
        new(true, chat, true, map, mapPad, true, true, palette, true, ptt);

    [Fact]
    public void ShortcutConflicts_FindsEachKindOfClash()
    {
        Assert.Empty(ShortcutConflicts.Validate(Shortcuts()));
        Assert.Contains(ShortcutConflicts.Validate(Shortcuts(chat: "Ctrl+M")), m => m.StartsWith("История чата"));
        Assert.Contains(ShortcutConflicts.Validate(Shortcuts(map: "Ctrl+J")), m => m.StartsWith("Развёрнутая карта"));
        Assert.Contains(ShortcutConflicts.Validate(Shortcuts(map: "Ctrl+5", palette: true)), m => m.Contains("палитрой"));
        Assert.Contains(ShortcutConflicts.Validate(Shortcuts(ptt: "Keyboard:Ctrl")), m => m.StartsWith("Голосовой чат"));
        // ClockHoldEnabled is set with a with-expression, so a map hotkey of Ctrl+X clashes with
        // the clock's hold shortcut.
        Assert.Contains(ShortcutConflicts.Validate(Shortcuts(map: "Ctrl+X") with { ClockHoldEnabled = true }), m => m.Contains("часами"));

        // A gamepad clash between PTT and the map button produces exactly one message, reported
        // against the map entry.
        var pad = ShortcutConflicts.Validate(Shortcuts(ptt: "Gamepad:A", mapPad: "Gamepad:A"));
        Assert.Equal(["Карта / геймпад: Эта кнопка уже используется PTT (Gamepad:A)."], pad);
    }
}

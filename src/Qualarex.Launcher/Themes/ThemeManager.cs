/*
 * Resolves and applies launcher themes. The chosen id is kept in the registry under LauncherTheme;
 * "auto" is turned into a calendar-based theme when applied. ApplyTheme fills the application
 * brush resources from the light or dark palette, lets seasonal themes replace the two accent
 * brushes, sets the theme variant, and raises EffectiveThemeChanged only when the resolved theme
 * differs from the last one. _selectedTheme remembers the last choice, so RefreshScheduledTheme
 * re-resolves "auto" without touching an explicit choice.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Qualarex.Core.Configuration;

namespace Qualarex.Launcher.Themes;

/// <summary>
/// Темы лаунчера: «auto» (по расписанию), обычные и сезонные. Тема — это набор кистей
/// в ресурсах приложения, на которые ссылаются окна через DynamicResource.
/// </summary>
public static class ThemeManager
{
    private const string ThemeRegKey = "LauncherTheme";
    private const string AutoTheme = "auto";

    /// <summary>
    /// Raised with the resolved id, never with "auto", and not when the same theme is applied
    /// again.
    /// </summary>
    public static event Action<string>? EffectiveThemeChanged;

    /// <summary>
    /// Starts as "dark", so a first ApplyTheme that resolves to dark raises no event.
    /// </summary>
    public static string CurrentEffectiveTheme { get; private set; } = "dark";

    public static IReadOnlyList<string> StandardThemes { get; } = ["dark", "light"];

    public static IReadOnlyList<string> SeasonalThemes { get; } =
        ["winter", "spring", "summer", "autumn", "halloween", "feb23", "march8", "may9", "easter", "birthday", "anniversary"];

    /// <summary>
    /// Also serves as the list of valid ids, "auto" included; ApplyTheme and GetSelectedTheme treat
    /// anything missing here as "auto".
    /// </summary>
    private static readonly Dictionary<string, string> DisplayNames = new(StringComparer.Ordinal)
    {
        [AutoTheme] = "Автоматически (по календарю)",
        ["dark"] = "Тёмная",
        ["light"] = "Светлая",
        ["winter"] = "Зима",
        ["spring"] = "Весна",
        ["summer"] = "Лето",
        ["autumn"] = "Осень",
        ["halloween"] = "Хэллоуин",
        ["feb23"] = "23 февраля",
        ["march8"] = "8 марта",
        ["may9"] = "9 мая",
        ["easter"] = "Пасха",
        ["birthday"] = "День рождения",
        ["anniversary"] = "Годовщина сервера",
    };

    // Акцент каждой сезонной темы поверх тёмной палитры.
    private static readonly Dictionary<string, string> SeasonalAccents = new(StringComparer.Ordinal)
    {
        ["winter"] = "#9fdcff",
        ["spring"] = "#f3a5c1",
        ["summer"] = "#f2c94c",
        ["autumn"] = "#e8a855",
        ["halloween"] = "#ffa553",
        ["feb23"] = "#7bbbe6",
        ["march8"] = "#f78fb3",
        ["may9"] = "#de9e57",
        ["easter"] = "#c4e7b8",
        ["birthday"] = "#ffe0a1",
        ["anniversary"] = "#cbb5ff",
    };

    /// <summary>
    /// Entry i of this array names the brush filled from entry i of each palette, so all three
    /// arrays must keep the same 11-entry order.
    /// </summary>
    private static readonly string[] BrushKeys =
    [
        "BgWindowBrush", "BgPanelBrush", "BgSectionBrush", "BgHoverBrush", "BgInputBrush", "BorderSoftBrush",
        "BorderStrongBrush", "TextPrimaryBrush", "TextMutedBrush", "AccentBrush", "AccentSoftBrush",
    ];

    private static readonly string[] DarkPalette =
        ["#1a1d23", "#20242b", "#252a33", "#2c323c", "#1e2229", "#2f3540", "#3d4450", "#d5dae1", "#8a919c", "#5aa9e6", "#2a3f52"];

    private static readonly string[] LightPalette =
        ["#f3f5f8", "#ffffff", "#e9edf2", "#dde3ea", "#ffffff", "#d3d9e1", "#b5bfcb", "#1f2630", "#5d6673", "#1f6fb2", "#d6e7f5"];

    private static string _selectedTheme = AutoTheme;

    /// <summary>
    /// Lookup is ordinal; null, "dark", "light" and "auto" are not seasonal.
    /// </summary>
    public static bool IsSeasonalTheme(string? id) => id is not null && SeasonalAccents.ContainsKey(id);

    /// <summary>
    /// An unknown id is shown as the id itself.
    /// </summary>
    public static string GetDisplayName(string id) => DisplayNames.TryGetValue(id, out var name) ? name : id;

    public static string GetSelectedTheme()
    {
        try
        {
            var saved = new RegistryService().GetString(ThemeRegKey);
            // A missing or unknown saved value, or any registry error, falls back to "auto".
            return saved is not null && DisplayNames.ContainsKey(saved) ? saved : AutoTheme;
        }
        catch (Exception) { return AutoTheme; }
    }

    public static void SaveSelectedTheme(string id)
    {
        // A failed save is ignored; the theme applied for this session is unaffected.
        try { new RegistryService().SetString(ThemeRegKey, id); }
        catch (Exception) { }
    }

    /// <summary>Тема расписания на дату: праздник этого дня, иначе сезон месяца.</summary>
    internal static string ResolveScheduledTheme(DateTime date) => (date.Month, date.Day) switch
    {
        (2, 23) => "feb23",
        (3, 8) => "march8",
        (5, 9) => "may9",
        (10, 31) => "halloween",
        (12 or 1 or 2, _) => "winter",
        (3 or 4 or 5, _) => "spring",
        (6 or 7 or 8, _) => "summer",
        _ => "autumn",
    };

    /// <summary>
    /// Calling this re-resolves the calendar only in auto mode; an explicit choice stays as it is.
    /// </summary>
    public static void RefreshScheduledTheme()
    {
        if (_selectedTheme == AutoTheme)
            ApplyTheme(AutoTheme);
    }

    public static void ApplyTheme(string id)
    {
        _selectedTheme = DisplayNames.ContainsKey(id) ? id : AutoTheme;
        // In auto mode the schedule checks fixed holidays first (23 Feb gives feb23, not winter),
        // then seasons by month: March 1 gives spring and September to November give autumn. The
        // easter, birthday and anniversary themes are reachable only by explicit selection.
        var effective = _selectedTheme == AutoTheme ? ResolveScheduledTheme(DateTime.Now) : _selectedTheme;

        // Without a running Application only the bookkeeping below runs, so the calendar logic
        // works without a UI.
        if (Application.Current is { } app)
        {
            // Only "light" uses the light palette; every other effective theme, seasonal ones
            // included, starts from the dark palette.
            var light = effective == "light";
            var palette = light ? LightPalette : DarkPalette;
            for (var i = 0; i < BrushKeys.Length; i++)
                app.Resources[BrushKeys[i]] = new SolidColorBrush(Color.Parse(palette[i]));
            if (SeasonalAccents.TryGetValue(effective, out var accent))
            {
                var color = Color.Parse(accent);
                app.Resources["AccentBrush"] = new SolidColorBrush(color);
                // The soft accent is the same colour at alpha 0x40, roughly 25% opacity.
                app.Resources["AccentSoftBrush"] = new SolidColorBrush(Color.FromArgb(0x40, color.R, color.G, color.B));
            }
            // The theme variant follows light versus dark, so built-in control styles match the
            // palette.
            app.RequestedThemeVariant = light ? ThemeVariant.Light : ThemeVariant.Dark;
        }

        if (effective == CurrentEffectiveTheme) return;
        CurrentEffectiveTheme = effective;
        EffectiveThemeChanged?.Invoke(effective);
    }
}

/*
 * Drives the launcher's Avalonia windows on the headless platform and checks what they show and
 * save: offline status labels, the theme menu, compact mode, the calendar theme schedule, the
 * confirm dialog's answers, the settings fields and the mods window's saves. Controls are found by
 * walking the logical tree for a button caption, checkbox text, radio tag or the label sharing a
 * grid row. They are then clicked by raising Button.ClickEvent directly. Asynchronous work is
 * awaited through TestApp.WaitUntil, which pumps the UI dispatcher. ModsWindowTests writes a fixed
 * ini before each test and deletes it afterwards, so every save is compared with known starting
 * lines.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Qualarex.Core.Game;
using Qualarex.Launcher;
using Qualarex.Launcher.Controls;
using Qualarex.Launcher.Themes;

namespace Qualarex.Tests.Launcher;

public class WindowTests
{
    /// <summary>
    /// Raises the routed Click event directly, so only handlers attached to Click run and no
    /// pointer press or release is simulated.
    /// </summary>
    internal static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Searches the logical descendants of root, not root itself. First throws when nothing
    /// matches, so a missing control fails the test at the lookup; with several matches the first
    /// in tree order wins.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(match);

    /// <summary>
    /// Matches only buttons whose Content is exactly this string; a button holding a TextBlock or
    /// another control has non-string content and never matches.
    /// </summary>
    internal static Button ButtonWith(Control root, string content) => Find<Button>(root, b => b.Content as string == content);

    /// <summary>The control beside a label in a settings row.</summary>
    internal static T Field<T>(Control root, string label) where T : Control =>
        Find<Grid>(root, g => g.Children.OfType<TextBlock>().Any(t => t.Text == label)).Children.OfType<T>().Single();

    /// <summary>
    /// Reads the colour an application resource currently holds, so a theme switch is observed
    /// through the resources it rewrites; the cast throws if the key holds something other than a
    /// solid colour brush.
    /// </summary>
    private static Color Colour(string key) =>
        ((ISolidColorBrush)Application.Current!.Resources[key]!).Color;

    [AvaloniaFact]
    public async Task MainWindow_Opens_WithServerLabelsInTheirNoConnectionState()
    {
        // Points every HttpClient of the process at the closed local port, so each status request
        // fails and the window has to show its no-connection texts.
        StandInProxy.Target = StandInProxy.NoServer;
        var window = new MainWindow();
        window.Show();
        // The full width, later compared with 400 in the compact-mode test.
        Assert.Equal(1210, window.Width);
        // The version must be v followed by exactly two dot-separated numbers, for example v1.4;
        // v1.4.2 fails.
        Assert.Matches(@"^v\d+\.\d+$", window.VersionText.Text);

        // Status requests finish asynchronously, so the dispatcher is pumped until all three
        // labels show their failure text, for at most the default 15 seconds.
        await TestApp.WaitUntil(() => window.ServerStatusValueText.Text == "Нет связи" &&
                                      window.VoiceStatusValueText.Text == "Нет связи" &&
                                      window.DiscordText.Text == "Дискорд: недоступно");
        Assert.Equal("Игроки онлайн: —", window.ServerPlayersText.Text);
        Assert.Equal("@--- (нет данных)", window.ServerBeatTimeText.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void ThemeMenu_AppliesAStandardAndASeasonalTheme()
    {
        var window = new MainWindow();
        window.Show();
        Click(window.ThemeButton);
        Assert.True(window.ThemePopup.IsOpen);

        // Records the window background before any theme is picked; the seasonal step later
        // expects this same colour back.
        var dark = Colour("BgWindowBrush");
        // Theme radio buttons are identified by their Tag id, not their caption.
        Click(Find<RadioButton>(window.ThemeMenuPanel, r => r.Tag as string == "light"));
        Assert.NotEqual(dark, Colour("BgWindowBrush"));
        Assert.Equal("light", ThemeManager.CurrentEffectiveTheme);
        Assert.False(window.MainSeasonalOverlay.IsVisible);

        Click(window.ThemeButton);
        // The caption includes two spaces before the arrow, and ButtonWith needs the exact string.
        Click(ButtonWith(window.ThemeMenuPanel, "Сезонные темы  ›"));
        Click(Find<RadioButton>(window.ThemeMenuPanel, r => r.Tag as string == "halloween"));
        Assert.Equal("halloween", window.MainSeasonalOverlay.ThemeId);
        Assert.True(window.MainSeasonalOverlay.IsVisible);
        // The seasonal theme returns the window background to the colour recorded at the start,
        // not the light one.
        Assert.Equal(dark, Colour("BgWindowBrush"));
        window.Close();
        // The theme lives in ThemeManager's process-wide state, so it is reset to auto for later
        // tests; this is skipped if an assertion above fails.
        ThemeManager.ApplyTheme("auto");
    }

    [AvaloniaFact]
    public void CompactMode_HidesTheBannerAndNarrowsTheWindow()
    {
        var window = new MainWindow();
        window.Show();
        Click(window.ThemeButton);
        // Setting IsChecked in code is enough to switch the mode; no click is raised.
        Find<CheckBox>(window.ThemeMenuPanel, c => c.Content as string == "Компактный режим").IsChecked = true;

        Assert.Equal(400, window.Width);
        // The first column of the main content collapses to zero width along with the hidden
        // banner.
        Assert.Equal(0, window.MainContent.ColumnDefinitions[0].Width.Value);
        Assert.False(window.LauncherBanner.IsVisible);
        window.Close();
    }

    /// <summary>
    /// A plain xUnit Theory: ResolveScheduledTheme depends only on the date passed in and needs no
    /// UI thread. The rows cover the holiday ids and the seasonal fallbacks, and the end of the
    /// year wraps back to winter.
    /// </summary>
    [Theory]
    [InlineData(2026, 1, 10, "winter")]
    [InlineData(2026, 2, 23, "feb23")]
    [InlineData(2026, 3, 8, "march8")]
    [InlineData(2026, 4, 30, "spring")]
    [InlineData(2026, 5, 9, "may9")]
    [InlineData(2026, 8, 31, "summer")]
    [InlineData(2026, 10, 31, "halloween")]
    [InlineData(2026, 11, 30, "autumn")]
    [InlineData(2026, 12, 1, "winter")]
    public void ThemeSchedule_FollowsTheCalendar(int year, int month, int day, string theme) =>
        Assert.Equal(theme, ThemeManager.ResolveScheduledTheme(new DateTime(year, month, day)));

    [AvaloniaFact]
    public async Task ConfirmDialog_AnswersTrueForOk_AndFalseForCancelOrClosing()
    {
        // Each dialog is closed before the next one opens, so OwnedWindows[0] is always the
        // current dialog.
        var owner = new Window();
        owner.Show();
        // Not awaited yet: the task completes only when the dialog closes, which the click below
        // causes.
        var ok = ConfirmDialog.ShowAsync(owner, "Вопрос", "Да?");
        Click(ButtonWith(owner.OwnedWindows[0], "OK"));
        Assert.True(await ok);

        var cancel = ConfirmDialog.ShowAsync(owner, "Вопрос", "Да?");
        Click(ButtonWith(owner.OwnedWindows[0], "ОТМЕНА"));
        Assert.False(await cancel);

        var closed = ConfirmDialog.ShowAsync(owner, "Вопрос", "Да?");
        // Closing the window without pressing either button must also give false.
        owner.OwnedWindows[0].Close();
        Assert.False(await closed);
        owner.Close();
    }

    [AvaloniaFact]
    public void SettingsWindow_ShowsTheRegistryValues()
    {
        // The expected values are those the window loads itself in the test environment; none are
        // set here.
        var window = new SettingsWindow();
        window.Show();
        Assert.True(Find<CheckBox>(window, c => c.Content as string == "Проверять обновления при запуске").IsChecked);
        Assert.True(Find<CheckBox>(window, c => c.Content as string == "Закрывать лаунчер после запуска игры").IsChecked);
        // Field takes the grid row whose TextBlock has this label and the single control of the
        // requested type in it; a second TextBox in that row would throw.
        Assert.Equal("Русские", Field<TextBox>(window, "Язык (Drac)").Text);
        Assert.Equal("psobb-ru[Arial]", Field<TextBox>(window, "Шрифт (FONT_JPN)").Text);
        // Checks the selected index of the colour-depth combo, not a bit count.
        Assert.Equal(1, Field<ComboBox>(window, "Глубина цвета").SelectedIndex);
        window.Close();
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so the constructor rewrites the ini to four known
/// lines and Dispose deletes it, keeping one test's save out of the next.
/// </summary>
public class ModsWindowTests : IDisposable
{
    private readonly string _ini = GamePathResolver.GetQualarexIniPath();

    public ModsWindowTests() => File.WriteAllLines(_ini, ["[COMMON]", "HudScale=100", "[CHATHISTORY]", "Enabled=True"]);

    public void Dispose() => File.Delete(_ini);

    [AvaloniaFact]
    public async Task ModsWindow_SavesAChange_AndRefusesAConflictingHotkey()
    {
        var owner = new Window();
        owner.Show();
        var mods = new ModsWindow();
        // The ShowDialog task is discarded so the test can drive the open window; a finished save
        // is detected by IsVisible turning false.
        _ = mods.ShowDialog(owner);

        WindowTests.Field<TextBox>(mods, "Клавиша истории чата").Text = "Ctrl+M";
        WindowTests.Click(WindowTests.ButtonWith(mods, "Сохранить"));
        // The conflict warning opens as a window owned by the mods window, and its text is read
        // from its MessageText control.
        await TestApp.WaitUntil(() => mods.OwnedWindows.Count == 1);
        Assert.Contains("История чата: Ctrl+M зарезервирована", ((TextBlock)mods.OwnedWindows[0].FindControl<TextBlock>("MessageText")!).Text);
        // A refused hotkey leaves the file unchanged.
        Assert.DoesNotContain("Ctrl+M", File.ReadAllText(_ini));
        mods.OwnedWindows[0].Close();

        // Lower-case input is accepted and saved in the normalised Ctrl+K form, as the final
        // assertion shows.
        WindowTests.Field<TextBox>(mods, "Клавиша истории чата").Text = "ctrl+k";
        WindowTests.Field<NumericUpDown>(mods, "Масштаб HD HUD, %").Value = 120;
        WindowTests.Click(WindowTests.ButtonWith(mods, "Сохранить"));
        await TestApp.WaitUntil(() => !mods.IsVisible);

        // The whole file is compared line by line: HudScale is rewritten in place, Hotkey is
        // appended at the end of its own section, and the other lines keep their order.
        Assert.Equal(["[COMMON]", "HudScale=120", "[CHATHISTORY]", "Enabled=True", "Hotkey=Ctrl+K"], File.ReadAllLines(_ini));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task LootColourEditor_AssignsAColour_ThatTheModsWindowSaves()
    {
        var owner = new Window();
        owner.Show();
        var mods = new ModsWindow();
        _ = mods.ShowDialog(owner);

        WindowTests.Click(WindowTests.ButtonWith(mods, "Цвета отдельных предметов…"));
        // Exactly one owned window must be open, and it must be the editor.
        var editor = Assert.IsType<LootColorEditorWindow>(Assert.Single(mods.OwnedWindows));
        WindowTests.Find<TextBox>(editor, t => t.Watermark == "Например, 00AC00").Text = "030000";
        // The value is ARGB, so the save writes it as FF112233 beside the item code.
        WindowTests.Find<CompactColorPicker>(editor, _ => true).Color = Color.FromUInt32(0xFF112233);
        WindowTests.Click(WindowTests.ButtonWith(editor, "Назначить"));
        // Selecting the second entry of the editor's first combo box is what makes Language=en
        // appear in the saved file.
        WindowTests.Find<ComboBox>(editor, _ => true).SelectedIndex = 1;
        WindowTests.Click(WindowTests.ButtonWith(editor, "Применить"));
        // Applying closes the editor, and the mods window is saved only after it is gone.
        await TestApp.WaitUntil(() => mods.OwnedWindows.Count == 0);

        WindowTests.Click(WindowTests.ButtonWith(mods, "Сохранить"));
        await TestApp.WaitUntil(() => !mods.IsVisible);
        var saved = File.ReadAllText(_ini);
        Assert.Contains("030000=FF112233", saved);
        Assert.Contains("Language=en", saved);
        owner.Close();
    }
}

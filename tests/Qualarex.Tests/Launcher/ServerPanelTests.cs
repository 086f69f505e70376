/*
 * Checks the server side of the launcher's main window: status and rate texts both online and
 * offline, the beat-time line, the online players panel, links handed to the desktop opener, the
 * events window, and the Play button. OpenMainWindow waits until every loading placeholder has
 * been replaced and the update panel is hidden, so assertions read settled values. Tests edit the
 * shared StandInServer fixture to take the game or voice server offline or to break the events
 * data. Its DesktopLog records what would have been opened or started.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Qualarex.Core.Game;
using Qualarex.Core.ServerStats;
using Qualarex.Launcher;
using static Qualarex.Tests.Launcher.WindowTests;

namespace Qualarex.Tests.Launcher;

[Collection("stand-in")]
public class ServerPanelTests
{
    private readonly StandInServer _server;

    public ServerPanelTests(StandInServer server)
    {
        _server = server;
        server.Reset();
    }

    private static async Task<MainWindow> OpenMainWindow()
    {
        var window = new MainWindow();
        window.Show();
        await TestApp.WaitUntil(() => window.ServerStatusValueText.Text != "Загрузка..." &&
                                      window.VoiceStatusValueText.Text != "Загрузка..." &&
                                      window.DiscordText.Text != "Дискорд: —" && !window.UpdatePanel.IsVisible);
        return window;
    }

    /// <summary>
    /// Raises a synthetic left-button press at (4, 4) inside the control. Text blocks that react to
    /// presses but are not buttons are clicked this way.
    /// </summary>
    private static void PressOn(Window window, Control control) =>
        control.RaiseEvent(new PointerPressedEventArgs(control, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
            window, new Point(4, 4), 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
            KeyModifiers.None));

    [AvaloniaFact]
    public async Task ServerPanel_ShowsTheServersData_AndOfflineWhenItIsDown()
    {
        var window = await OpenMainWindow();
        Assert.Equal("Онлайн", window.ServerStatusValueText.Text);
        Assert.Equal("Игроки онлайн: 4", window.ServerPlayersText.Text);
        Assert.Equal("Активных игр: 3", window.ServerGamesText.Text);
        Assert.Matches(@"^Время работы: \d+д \d+ч \d+м$", window.ServerUptimeText.Text);
        Assert.Equal("Рейты: Опыт 2x · Дроп 1.5x", window.ServerRatesText.Text);
        Assert.Equal("Онлайн", window.VoiceStatusValueText.Text);
        Assert.Equal("Дискорд: 42 в сети", window.DiscordText.Text);

        var beat = InternetBeatTime.FromUtc(DateTimeOffset.UtcNow);
        // Reads the three digits that follow the first character of the beat text.
        var shown = int.Parse(window.ServerBeatTimeText.Text![1..4]);
        // Accepts a shown value equal to the current beat or one above it. Adding 1000 before the
        // modulo handles the wrap: shown 0 with beat 999 gives 1.
        Assert.InRange((shown - beat + 1000) % 1000, 0, 1);
        // The suffix names the parity of the shown beat.
        Assert.EndsWith(InternetBeatTime.IsEven(shown) ? "(чётное)" : "(нечётное)", window.ServerBeatTimeText.Text);
        window.Close();

        // Both servers go offline, yet the rates line below stays the same, so the rates do not
        // depend on the game server being up.
        _server.Edit(d => { d["server"]!["online"] = false; d["voice"]!["online"] = false; });
        window = await OpenMainWindow();
        Assert.Equal("Офлайн", window.ServerStatusValueText.Text);
        Assert.Equal("Игроки онлайн: —", window.ServerPlayersText.Text);
        Assert.Equal("Рейты: Опыт 2x · Дроп 1.5x", window.ServerRatesText.Text);
        Assert.Equal("Офлайн", window.VoiceStatusValueText.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task OnlinePlayers_ListTheServersPlayers_WithAnUnknownSectionIdAsText()
    {
        var window = await OpenMainWindow();
        PressOn(window, window.ServerPlayersText);
        Assert.True(window.OnlinePlayersPanel.IsVisible);
        await TestApp.WaitUntil(() => window.OnlinePlayersRows.Children.Count == 4);

        // Each row is a Grid whose TextBlocks give the name, level, class and section ID, in that
        // order.
        string[] Row(int i) => ((Grid)window.OnlinePlayersRows.Children[i]).Children.OfType<TextBlock>().Select(t => t.Text!).ToArray();
        Assert.Equal(["Ash", "150", "HUcast", "VIRIDIA"], Row(0));
        Assert.Equal(["Кира", "87", "FOnewearl", "GREENILL"], Row(1));
        Assert.Equal(["Zed", "12", "HUnewearl", "CYAN"], Row(3));

        // After the server goes offline, refreshing empties the rows and shows this message.
        _server.Edit(d => d["server"]!["online"] = false);
        Click(ButtonWith(window, "Обновить"));
        await TestApp.WaitUntil(() => window.OnlinePlayersMessage.Text == "Игровой сервер офлайн");
        Assert.Empty(window.OnlinePlayersRows.Children);

        Click(ButtonWith(window, "‹ Назад"));
        Assert.True(window.ServerOverviewPanel.IsVisible);
        Assert.False(window.OnlinePlayersPanel.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Links_OpenThroughTheDesktopOpener()
    {
        var window = await OpenMainWindow();
        PressOn(window, window.DiscordText);
        // Splitting on newlines yields one more element than there are finished lines, so a count
        // above 1 means the first entry has been written.
        await TestApp.WaitUntil(() => File.ReadAllText(_server.DesktopLog).Split('\n').Length > 1);
        Click(ButtonWith(window, "Сайт"));
        await TestApp.WaitUntil(() => File.ReadAllText(_server.DesktopLog).Split('\n').Length > 2);
        // The heart is an icon inside a button, so the enclosing Button is what gets clicked.
        Click(window.DonateHeart.FindAncestorOfType<Button>()!);
        await TestApp.WaitUntil(() => File.ReadAllText(_server.DesktopLog).Split('\n').Length > 3);
        // The trailing empty element comes from the final newline.
        Assert.Equal(["xdg-open: would open https://discord.gg/qualarex", "xdg-open: would open https://game-portal.example",
            "xdg-open: would open https://portal.example/donate", ""], File.ReadAllText(_server.DesktopLog).Split('\n'));
        window.Close();
    }

    [AvaloniaFact]
    public async Task EventsWindow_ShowsTheWeekendEventAndTheEventsList()
    {
        var window = new EventsWindow();
        window.Show();
        // Two entries plus a visible weekend section mean loading has finished.
        await TestApp.WaitUntil(() => window.WeekendEventSection.IsVisible && window.EventsListPanel.Children.Count == 2);
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Двойной опыт", texts);
        Assert.Contains("12–14 декабря", texts);
        Assert.Contains("Охота на Рагола", texts);
        Assert.Contains("Тип: holiday | 2026-12-25 — 2027-01-08", texts);
        window.Close();

        // Putting a number where the second event's type text belongs makes the response
        // unreadable.
        _server.Edit(d => d["events"]![1]!["type"] = 5);
        var unreadable = new EventsWindow();
        unreadable.Show();
        await TestApp.WaitUntil(() => unreadable.LoadingText.Text == "Не удалось загрузить события. Ошибка сервера.");
        // The error text is placed as the last child of the list panel.
        Assert.Equal(unreadable.LoadingText, unreadable.EventsListPanel.Children.Last());
        unreadable.Close();
    }

    [AvaloniaFact]
    public async Task Play_StartsTheGameThroughWine_AfterApplyingAPendingPatch_UnlessItIsRunning()
    {
        var root = GamePathResolver.GetGameRoot();
        var exe = Path.Combine(root, "psobb.exe");
        // Opening the window applies psobb.pat: the executable receives the patch content and the
        // old one is kept with a .bak suffix.
        File.WriteAllText(exe, "old client");
        File.WriteAllText(Path.Combine(root, "psobb.pat"), "patched client");
        try
        {
            var window = await OpenMainWindow();
            Assert.Equal("patched client", File.ReadAllText(exe));
            Assert.Equal("old client", File.ReadAllText(exe + ".bak"));

            var fakeGame = Path.Combine(_server.Folder, "PsoBB");
            // A copy of sleep named PsoBB runs for 30 s, so the launcher sees the game as already
            // running.
            File.Copy("/bin/sleep", fakeGame, overwrite: true);
            using (var running = System.Diagnostics.Process.Start(fakeGame, "30"))
            {
                Click(window.PlayButton);
                await TestApp.WaitUntil(() => window.OwnedWindows.Any(w => w.Title == "Игра уже запущена"));
                running.Kill();
                running.WaitForExit();
            }
            // While that process ran, Play only showed the dialog and started nothing.
            Assert.Equal("", File.ReadAllText(_server.DesktopLog));

            Click(window.PlayButton);
            await TestApp.WaitUntil(() => File.ReadAllText(_server.DesktopLog).Length > 0);
            // With no game running, Play starts the executable through wine in the game folder.
            Assert.Equal($"wine: starting '{exe}' in folder {root}\n", File.ReadAllText(_server.DesktopLog));
            window.Close();
        }
        finally
        {
            File.Delete(exe);
            File.Delete(exe + ".bak");
        }
    }
}

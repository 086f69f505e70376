/*
 * Covers both update paths. The main window offers, installs and hides a client update.
 * ElrivioUpdateService reports its phases and refuses files changed after the check, and it also
 * fetches the changelog. LauncherUpdateService verifies a download and starts its helper. Publish
 * places files in the server fixture's update folder and records where they will be installed, so
 * Dispose can delete them. The constructor empties the changelog so each test starts without one.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Qualarex.Core.Game;
using Qualarex.Core.Update;
using Qualarex.Launcher;
using static Qualarex.Tests.Launcher.WindowTests;

namespace Qualarex.Tests.Launcher;

[Collection("stand-in")]
public class UpdateTests : IDisposable
{
    private readonly StandInServer _server;
    private readonly string _gameRoot = GamePathResolver.GetGameRoot();
    /// <summary>
    /// Holds the install paths recorded by Publish; Dispose deletes whichever of them exist.
    /// </summary>
    private readonly List<string> _made = new();

    public UpdateTests(StandInServer server)
    {
        _server = server;
        server.Reset();
        server.Edit(d => d["updates"]!["changelog"] = "");
    }

    public void Dispose()
    {
        foreach (var path in _made.Where(File.Exists)) File.Delete(path);
    }

    /// <summary>Puts a file into the stand-in's update folder; the game-folder copy is removed after the test.</summary>
    private string Publish(string kind, string path, string content)
    {
        var file = Path.Combine(_server.Folder, "updates", kind, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        // Client files install under the game root and launcher files beside the running assembly,
        // so that install path is the one recorded for cleanup.
        _made.Add(Path.Combine(kind == "client" ? _gameRoot : AppContext.BaseDirectory, path));
        return file;
    }

    private sealed class Phases : IProgress<UpdateProgress>
    {
        public readonly List<string> Seen = new();
        /// <summary>
        /// The lock guards the list in case reports arrive from several threads at once.
        /// </summary>
        public void Report(UpdateProgress value) { lock (Seen) Seen.Add(value.Phase); }
    }

    [AvaloniaFact]
    public async Task ClientUpdate_IsOffered_Installed_ThenHidden_AndNothingNewHidesThePanel_AndIsCheckedAgainOnceTheSettingsClose()
    {
        // A single 300,000-byte client file makes the window offer a one-file update.
        Publish("client", "data/map_forest.dat", new string('x', 300_000));
        var window = new MainWindow();
        window.Show();
        await TestApp.WaitUntil(() => window.UpdateStatusText.Text == "Доступно обновление: 1 файл(ов).");
        // While the update panel is shown, it takes the place of the server stats panel.
        Assert.False(window.ServerStatsPanel.IsVisible);

        Click(window.UpdateButton);
        await TestApp.WaitUntil(() => window.UpdateStatusText.Text == "Обновление завершено! Можно играть.");
        Assert.Equal(300_000, new FileInfo(Path.Combine(_gameRoot, "data", "map_forest.dat")).Length);
        Assert.True(window.PlayButton.IsEnabled);
        // After a successful update the panel hides on its own within 10 s and the stats come
        // back.
        await TestApp.WaitUntil(() => !window.UpdatePanel.IsVisible, seconds: 10);
        Assert.True(window.ServerStatsPanel.IsVisible);
        window.Close();

        var again = new MainWindow();
        again.Show();
        await TestApp.WaitUntil(() => again.ServerStatusValueText.Text == "Онлайн");
        // Gives the second window time to run its check. With nothing new, the panel stays hidden.
        await Task.Delay(1500);
        Assert.False(again.UpdatePanel.IsVisible);

        // Counts the client update checks so far by splitting the log on the request path.
        var checks = _server.Log.Split("update/client/?").Length;
        Click(ButtonWith(again, "Настройки"));
        var settingsOpenUntil = DateTime.UtcNow.AddSeconds(1.5);
        await TestApp.WaitUntil(() => DateTime.UtcNow > settingsOpenUntil);
        // No check runs while the settings window is open; closing it starts one.
        Assert.Equal(checks, _server.Log.Split("update/client/?").Length);
        again.OwnedWindows.Single().Close();
        await TestApp.WaitUntil(() => _server.Log.Split("update/client/?").Length > checks);
        again.Close();
    }

    [Fact]
    public async Task ClientUpdate_ReportsItsPhases_AndRefusesAFileChangedAfterTheCheck()
    {
        var service = new ElrivioUpdateService();
        Publish("client", "psobb.dat", "first");
        var served = Publish("client", "data/bm/new.bml", "second");
        var check = await service.CheckAsync();
        // Both published files are new, so both are listed under manifest version 1.0.1.
        Assert.Equal(("1.0.1", 2), (check.ManifestVersion, check.FilesToUpdate.Count));

        var phases = new Phases();
        await service.UpdateAsync(check.FilesToUpdate, phases);
        // SpinUntil is used because the server may write its log entry after the call returns.
        Assert.True(SpinWait.SpinUntil(() => _server.Log.Contains("GET https://updates.example/update/client/files/data/bm/new.bml -> 200"), 5000));
        Assert.Equal("second", File.ReadAllText(Path.Combine(_gameRoot, "data", "bm", "new.bml")));
        // Distinct collapses repeated reports into the phase order: download, then install.
        Assert.Equal(["Скачивание", "Установка"], phases.Seen.Distinct());
        Assert.False((await service.CheckAsync()).HasUpdates);

        // The new content has a different hash, and this check records it.
        File.WriteAllText(served, "third!");
        check = await service.CheckAsync();
        // Changed again to another six characters, so the size still matches and only SHA-256
        // refuses the file. The installed file keeps its earlier content.
        File.WriteAllText(served, "fourth");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.UpdateAsync(check.FilesToUpdate));
        Assert.Equal("SHA-256 не совпадает для data/bm/new.bml.", error.Message);
        Assert.Equal("second", File.ReadAllText(Path.Combine(_gameRoot, "data", "bm", "new.bml")));
    }

    [Fact]
    public async Task Changelog_IsTheServersText_OrNull()
    {
        // An empty changelog on the server yields null.
        Assert.Null(await new ElrivioUpdateService().FetchChangelogAsync());
        _server.Edit(d => d["updates"]!["changelog"] = "Новое:\n• карта");
        Assert.Equal("Новое:\n• карта", await new ElrivioUpdateService().FetchChangelogAsync());
        Assert.True(SpinWait.SpinUntil(() => _server.Log.Contains("GET https://updates.example/update/changelog.txt -> 200"), 5000));
    }

    [Fact]
    public async Task LauncherUpdate_IsChecked_Verified_AndHandedToTheHelper()
    {
        Publish("launcher", "Launcher.exe", "new launcher build");
        var service = new LauncherUpdateService();
        var check = await service.CheckAsync();
        Assert.True(check.HasUpdates);
        Assert.Equal("1.0", check.ManifestVersion);
        Assert.True(SpinWait.SpinUntil(() => _server.Log.Contains("GET https://updates.example/update/launcher/?t="), 5000));

        var phases = new Phases();
        await service.PrepareAndRunUpdaterAsync(check.FilesToUpdate, phases);
        // The launcher path reports download and hash-check phases and no install phase.
        Assert.Equal(["Скачивание", "Проверка хэша"], phases.Seen.Distinct());

        var log = File.ReadAllLines(Path.Combine(_gameRoot, "log", "qualarex_launcher_update.log"));
        // The last helper start line ends with the launcher's own pid, which the helper waits on.
        var started = log.Last(l => l.Contains("powershell: HELPER STARTED"));
        Assert.EndsWith($"waiting for launcher pid={Environment.ProcessId}", started);
        Assert.Contains("HELPER READY: safe to close launcher", log.Last());
        // The first pid= value in that line, read up to ';', is the helper's own process. It is
        // killed so that it stops waiting.
        System.Diagnostics.Process.GetProcessById(int.Parse(started.Split("pid=")[1].Split(';')[0])).Kill();
    }

    [AvaloniaFact]
    public async Task LauncherUpdate_ChangedOnTheServerAfterTheCheck_StopsWithTheErrorDialog()
    {
        var served = Publish("launcher", "Launcher.exe", "new launcher build");
        var window = new MainWindow();
        window.Show();
        // The update prompt appears on its own at start.
        await TestApp.WaitUntil(() => window.OwnedWindows.Any(w => w.Title == "Обновление лаунчера"));
        // The new content has the same length as the published build, so only the hash differs
        // once OK is pressed.
        File.WriteAllText(served, "tampered build!!!!");

        Click(ButtonWith(window.OwnedWindows.Single(w => w.Title == "Обновление лаунчера"), "OK"));
        await TestApp.WaitUntil(() => window.OwnedWindows.Any(w => w.Title == "Ошибка обновления"));
        var message = window.OwnedWindows.Single(w => w.Title == "Ошибка обновления").FindControl<TextBlock>("MessageText")!.Text;
        Assert.Equal("Не удалось подготовить обновление: SHA-256 не совпадает для Launcher.exe.", message);
        // After the failure the update panel hides and Play stays enabled.
        Assert.False(window.UpdatePanel.IsVisible);
        Assert.True(window.PlayButton.IsEnabled);
        window.Close();
    }
}

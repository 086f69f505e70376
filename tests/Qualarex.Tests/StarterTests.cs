/*
 * Runs native programs as child processes and checks what they leave behind. StarterTests copies
 * the built LauncherStub output into a fresh temporary game folder for each test and runs the
 * Qualarex starter there, capturing stdout. It then checks either that launcher/Launcher.exe
 * started from that folder or that the missing-launcher message was printed through the
 * MessageBoxW copy. LauncherStartTests runs the Launcher binary without DISPLAY so that it fails
 * at startup, then reads the crash log it writes under the game root.
 */
using System.Diagnostics;

namespace Qualarex.Tests;

/// <summary>The built Windows starter (with the MessageBoxW stand-in beside it), run in a temporary game folder.</summary>
public class StarterTests : IDisposable
{
    private readonly string _game = Directory.CreateTempSubdirectory("qualarex-game-").FullName;

    public StarterTests()
    {
        // For an output path such as .../bin/Debug/net10.0/, trimming the slash and taking the
        // parent's name gives Debug, so the starter comes from the same configuration.
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        // Stubs is the repository's stubs folder, so its parent is the repository root.
        var built = Path.Combine(Path.GetDirectoryName(StandInServer.Stubs)!, "src", "LauncherStub", "bin", configuration, "net10.0");
        foreach (var file in Directory.GetFiles(built))
            File.Copy(file, Path.Combine(_game, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(_game, recursive: true);

    private string RunStarter()
    {
        using var starter = Process.Start(new ProcessStartInfo(Path.Combine(_game, "Qualarex")) { RedirectStandardOutput = true })!;
        var output = starter.StandardOutput.ReadToEnd();
        starter.WaitForExit();
        // The starter exits 0 both when it finds the launcher and when it doesn't; a missing
        // launcher is reported through the message, not the exit code.
        Assert.Equal(0, starter.ExitCode);
        return output;
    }

    [Fact]
    public async Task Starter_StartsTheLauncherFromItsFolder()
    {
        var launcherDir = Directory.CreateDirectory(Path.Combine(_game, "launcher")).FullName;
        var launcher = Path.Combine(launcherDir, "Launcher.exe");
        // This shell script, named Launcher.exe, records its working directory, which shows which
        // folder the starter launched it from.
        File.WriteAllText(launcher, "#!/bin/sh\npwd > started-in\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // Empty output means no message box was shown.
        Assert.Equal("", RunStarter());
        var mark = Path.Combine(launcherDir, "started-in");
        // The script can finish after the starter has exited, so the test polls for the mark for
        // up to 100 × 50 ms = 5 seconds.
        for (var i = 0; i < 100 && !File.Exists(mark); i++) await Task.Delay(50);
        Assert.Equal(launcherDir, File.ReadAllText(mark).Trim());
    }

    [Fact]
    public void Starter_TellsTheUserWhenTheLauncherIsMissing()
    {
        var output = RunStarter();
        // 0x10 is MB_ICONERROR, the error icon style of MessageBoxW.
        Assert.StartsWith("[MessageBoxW type=0x10] Лакония — Ошибка запуска\nНе найден лаунчер Лаконии.", output);
        Assert.Contains("Ожидаемый путь:\n" + Path.Combine(_game, "launcher", "Launcher.exe") + "\n", output);
    }
}

public class LauncherStartTests
{
    [Fact]
    public void Launcher_WritesACrashLog_WhenItCannotStart()
    {
        var log = Path.Combine(Qualarex.Core.Game.GamePathResolver.GetGameRoot(), "log", "qualarex_launcher_crash.log");
        // The old log is removed so the read below sees only this run; the directory check is
        // needed because File.Delete throws when the folder is missing.
        if (Directory.Exists(Path.GetDirectoryName(log))) File.Delete(log);
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Launcher")) { RedirectStandardError = true };
        // Without DISPLAY the launcher cannot open a window, which is the startup failure this
        // test relies on.
        start.Environment.Remove("DISPLAY");
        using var launcher = Process.Start(start)!;
        // stderr is drained before waiting so a full pipe cannot block the child process.
        launcher.StandardError.ReadToEnd();
        launcher.WaitForExit();

        Assert.NotEqual(0, launcher.ExitCode);
        var crash = File.ReadAllText(log);
        Assert.Matches(@"^=== Crash at \d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} ", crash);
        Assert.Contains("at Qualarex.Launcher.Program.Main", crash);
    }
}

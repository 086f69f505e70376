using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Qualarex.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Qualarex.Tests;

/// <summary>The launcher's own App on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Qualarex.Launcher.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs the UI thread until the condition holds (or fails after the timeout).</summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The deadline is checked only while the condition is still false.
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the UI");
            // On the headless platform, UI work runs only when jobs are pumped, and the delay lets
            // background tasks progress.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }
}

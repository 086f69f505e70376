/*
 * Starts the Avalonia desktop app. If startup or the running app throws, it appends a crash report
 * with the time, message, type, stack and inner exception to a log under the game root, or to the
 * temp folder if that fails, and then rethrows.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using Avalonia;
using Qualarex.Core.Game;

namespace Qualarex.Launcher;

[SupportedOSPlatform("windows")]
internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // The report is built once so that both log locations get the same text.
            var content = $"=== Crash at {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} ===\n\n" +
                          $"Message: {ex.Message}\n\n" +
                          $"Type: {ex.GetType().FullName}\n\n" +
                          $"Stack:\n{ex.StackTrace}\n\n" +
                          $"--- Inner ---\n{ex.InnerException}\n\n";

            try
            {
                // GetGameRoot runs inside this try, so if it throws, the report goes to the
                // temp-folder log instead.
                var logDir = Path.Combine(GamePathResolver.GetGameRoot(), "log");
                Directory.CreateDirectory(logDir);
                // AppendAllText keeps earlier crash reports in the file, and UTF8Encoding(false)
                // writes no byte-order mark.
                File.AppendAllText(Path.Combine(logDir, "qualarex_launcher_crash.log"), content,
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception)
            {
                // Fallback в %TEMP%\Qualarex\
                try
                {
                    var tempDir = Path.Combine(Path.GetTempPath(), "Qualarex");
                    Directory.CreateDirectory(tempDir);
                    File.AppendAllText(Path.Combine(tempDir, "qualarex_launcher_crash.log"), content,
                        new System.Text.UTF8Encoding(false));
                }
                catch (Exception)
                {
                }
            }

            // A bare throw rethrows the original exception with its stack trace after logging; any
            // logging failure was swallowed above, so it cannot hide the original crash.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

using System.Text;
using Qualarex.Core.Game;

namespace Qualarex.Core.Update;

/// <summary>
/// Журнал самообновления лаунчера: та же строка и тот же файл, что пишет
/// скрипт-установщик (log/qualarex_launcher_update.log в папке игры,
/// иначе %TEMP%\Qualarex). Никогда не бросает исключений.
/// </summary>
public static class LauncherUpdateDiagnostics
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // Local time is used, in the same format as the installer script's Get-Date call, so
            // lines from both writers read alike in one file.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
            // The order matters: the game log is tried first, and the temp copy only when the game
            // log cannot be written.
            string[] targets =
            [
                Path.Combine(GamePathResolver.GetGameRoot(), "log", "qualarex_launcher_update.log"),
                Path.Combine(Path.GetTempPath(), "Qualarex", "qualarex_launcher_update.log"),
            ];
            // The lock only serialises appends within this process; the installer script writes to
            // the same files on its own.
            lock (Gate)
            {
                foreach (var target in targets)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.AppendAllText(target, line, new UTF8Encoding(false));
                        // Writing stops after the first successful append, so each line lands in
                        // exactly one file.
                        return;
                    }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
    }
}

/*
 * Starts Launcher.exe from a launcher subfolder beside this program and reports failures in a
 * native error message box. Main builds the path from the base directory and shows an error and
 * returns if the file is missing; otherwise it starts the file. Any exception thrown is also
 * passed to ShowError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace LauncherStub;

internal static class Program
{
    const uint MB_OK = 0x0;
    const uint MB_ICONERROR = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int MessageBoxW(IntPtr hWnd, string lpText, string lpCaption, uint uType);

    [STAThread]
    static void Main()
    {
        try
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string launcher = Path.Combine(dir, "launcher", "Launcher.exe");

            if (!File.Exists(launcher))
            {
                ShowError(
                    "Не найден лаунчер Лаконии.\n\n" +
                    "Ожидаемый путь:\n" + launcher + "\n\n" +
                    "Проверьте, что папка 'launcher' с файлом Launcher.exe " +
                    "находится рядом с этим файлом.",
                    "Лакония — Ошибка запуска");
                return;
            }

            // The working directory is set to the launcher's own folder, so the launcher does not
            // inherit this program's current directory.
            Process.Start(new ProcessStartInfo(launcher)
            {
                WorkingDirectory = Path.GetDirectoryName(launcher)!,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowError("Ошибка запуска лаунчера:\n\n" + ex.Message, "Лакония — Ошибка");
        }
    }

    static void ShowError(string text, string caption)
    {
        // MB_OK is zero, so the icon flag alone gives a single OK button.
        MessageBoxW(IntPtr.Zero, text, caption, MB_ICONERROR);
    }
}

/*
 * Starts the desktop program from the "app" folder beside this executable, passes on every
 * command-line argument and returns the child's exit code. A missing file, a failed start or any
 * exception shows a Windows error box and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MiveRia.Launcher;

internal static class Program
{
    private const uint MbIconError = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    [STAThread]
    public static int Main(string[] args)
    {
        // Resolves against the launcher's own folder rather than the working directory.
        var baseDir = AppContext.BaseDirectory;
        var appExe = Path.Combine(baseDir, "app", "MiveRia.Desktop.exe");

        if (!File.Exists(appExe))
        {
            MessageBoxW(
                nint.Zero,
                "Не найден файл app\\MiveRia.Desktop.exe рядом с программой.\n\n" + appExe,
                "MiveRia",
                MbIconError);
            return 1;
        }

        var psi = new ProcessStartInfo
        {
            FileName = appExe,
            UseShellExecute = false
        };

        // ArgumentList quotes each argument separately, so arguments with spaces arrive intact.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        try
        {
            using var process = Process.Start(psi);
            if (process is null)
            {
                MessageBoxW(nint.Zero, "Не удалось запустить приложение.", "MiveRia", MbIconError);
                return 1;
            }

            // Waits for the child to exit so its exit code can be returned as the launcher's own.
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            MessageBoxW(nint.Zero, ex.Message, "MiveRia", MbIconError);
            return 1;
        }
    }
}

/*
 * Restarts the Windows shell for the current session only. Restart kills every explorer process
 * whose session id matches this process's, waiting up to five seconds for each to exit. It then
 * polls IsRunning for up to three seconds in case the system brings the shell back by itself, and
 * only if none appears does it start explorer.exe from the Windows folder. The calling thread is
 * blocked throughout.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Restarts the user's shell so that Explorer settings take effect.</summary>
[SupportedOSPlatform("windows")]
public static class ExplorerRestarter
{
    public static void Restart()
    {
        using var current = Process.GetCurrentProcess();
        var session = current.SessionId;
        // Processes of other signed-in users share the same name, which is why only matching
        // session ids are killed.
        foreach (var explorer in Process.GetProcessesByName("explorer"))
        {
            using (explorer)
            {
                try
                {
                    if (explorer.SessionId == session)
                    {
                        explorer.Kill();
                        explorer.WaitForExit(5000);
                    }
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                    // Already gone.
                }
            }
        }

        // Winlogon restarts the shell by itself (AutoRestartShell); start it only when it does not.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            // Twelve polls of 250 ms allow at most 3 s before explorer is started by hand.
            Thread.Sleep(250);
            if (IsRunning(session))
            {
                return;
            }
        }

        // UseShellExecute starts it as a normal shell launch; the returned Process is only
        // disposed.
        using var shell = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = true
        });
    }

    private static bool IsRunning(int session)
    {
        var processes = Process.GetProcessesByName("explorer");
        // Any runs before the loop, so each Process is disposed only after its session has been
        // checked.
        var running = processes.Any(process => process.SessionId == session);
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return running;
    }
}

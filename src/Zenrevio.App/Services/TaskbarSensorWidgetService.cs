/*
 * Starts and stops a companion widget executable found in a Widget folder beside the app, passing
 * the host's process id on its command line. SetEnabled is the single entry point: each call first
 * deletes a per-user Run registry value, then either launches the widget unless the tracked
 * instance is still running, or stops every process carrying the widget's name. The widgetProcess
 * field holds the launched process and is cleared whenever processes are stopped, and Dispose goes
 * through SetEnabled(false). Access, IO and Win32 failures come back as false, not as exceptions.
 */
using System.Globalization;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace Zenrevio.App.Services;

public sealed class TaskbarSensorWidgetService : IDisposable
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "ZenrevioSensorWidget";
    private Process? widgetProcess;

    public bool IsInstalled => File.Exists(ExecutablePath);

    public string ExecutablePath => Path.Combine(AppContext.BaseDirectory, "Widget", "Zenrevio.SensorWidget.exe");

    public bool SetEnabled(bool enabled)
    {
        try
        {
            // The Run value is deleted on both paths, so enabling never leaves a logon autostart
            // entry behind.
            RemoveLegacyStartupEntry();
            if (enabled)
            {
                if (!IsInstalled)
                {
                    return false;
                }

                // A tracked instance that is still alive counts as success, so repeated enables
                // don't spawn a second widget.
                if (widgetProcess is { HasExited: false })
                {
                    return true;
                }

                // Stops untracked instances found by name before launching, so the new process is
                // the only widget running.
                StopWidgetProcesses();

                var startInfo = new ProcessStartInfo(ExecutablePath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add("--parent-pid");
                // Invariant culture keeps the id as plain digits whatever the locale, e.g. 4812
                // becomes "4812".
                startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                widgetProcess = Process.Start(startInfo);
                // Process.Start can return null, which is reported as failure.
                return widgetProcess is not null;
            }

            StopWidgetProcesses();
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or Win32Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        SetEnabled(false);
        widgetProcess?.Dispose();
        widgetProcess = null;
    }

    private static void RemoveLegacyStartupEntry()
    {
        try
        {
            // CreateSubKey opens the key or creates it, and throwOnMissingValue: false makes the
            // delete a no-op when the value is absent.
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)!;
            runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Ignore cleanup failures for the old startup entry.
        }
    }

    private void StopWidgetProcesses()
    {
        foreach (var process in Process.GetProcessesByName("Zenrevio.SensorWidget"))
        {
            using (process)
            {
                try
                {
                    process.CloseMainWindow();
                    // Each process gets 750 ms after the close request, then its whole tree is
                    // killed with up to another 750 ms wait, so one process can cost about 1.5 s.
                    if (!process.WaitForExit(750))
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(750);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    // The process may already be closed.
                }
            }
        }

        // GetProcessesByName returns its own Process objects, so the tracked handle is released
        // separately here.
        widgetProcess?.Dispose();
        widgetProcess = null;
    }
}

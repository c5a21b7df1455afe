/*
 * ScanAsync collects live values on the thread pool and hands them to Evaluate, a pure static
 * mapping that tests can call with any values. Evaluate always returns the same four checks in the
 * same order, each stamped with one shared time. A pending restart is detected from two registry
 * keys being present or from one Session Manager value.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Quick read-only checkup: system drive space, memory load, a pending restart and the Windows version.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSystemHealthService : ISystemHealthService
{
    /// <summary>
    /// Status strings shared by every check; the restart check never reaches Critical, and the
    /// version check never reaches Warning.
    /// </summary>
    public const string Healthy = "healthy";
    public const string Warning = "warning";
    public const string Critical = "critical";

    public Task<IReadOnlyList<HealthCheckResult>> ScanAsync(CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            // The drive that holds the system directory, taken from its root such as "C:\".
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            return Evaluate(
                drive.TotalSize,
                drive.AvailableFreeSpace,
                WindowsMemoryStatus.Read().LoadPercent,
                IsRestartPending(),
                Environment.OSVersion.Version,
                Environment.Is64BitOperatingSystem,
                DateTimeOffset.Now);
        }, cancellationToken);

    /// <summary>Maps the measured values to the check ids that Home and the Health page read; titles are localization keys.</summary>
    public static IReadOnlyList<HealthCheckResult> Evaluate(
        long driveTotalBytes,
        long driveFreeBytes,
        int memoryLoadPercent,
        bool restartPending,
        Version windowsVersion,
        bool is64BitOperatingSystem,
        DateTimeOffset checkedAt)
    {
        // A total of zero gives 0 percent, and so Critical, instead of a division by zero. For 500
        // GB total and 40 GB free the result is 8 percent, which is Warning: 15 or more is
        // Healthy, 5 up to 15 is Warning, and below 5 is Critical. Memory load under 85 is
        // Healthy, 85 to 94 is Warning, and 95 or more is Critical.
        var freePercent = driveTotalBytes > 0 ? 100d * driveFreeBytes / driveTotalBytes : 0;
        return
        [
            new("system-drive", "HealthCheckSystemDrive", freePercent >= 15 ? Healthy : freePercent >= 5 ? Warning : Critical, checkedAt),
            new("memory", "HealthCheckMemory", memoryLoadPercent < 85 ? Healthy : memoryLoadPercent < 95 ? Warning : Critical, checkedAt),
            new("pending-restart", "HealthCheckPendingRestart", restartPending ? Warning : Healthy, checkedAt),
            new("windows-version", "HealthCheckWindowsVersion",
                WindowsSupportPolicy.IsSupported(windowsVersion, is64BitOperatingSystem) ? Healthy : Critical, checkedAt)
        ];
    }

    private static bool IsRestartPending()
    {
        // Any one of the three signs is enough; keys that are missing open as null and count as no
        // sign.
        using var servicing = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        using var update = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        using var session = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
        // The rename value counts only when it is a multi-string with at least one element.
        return servicing is not null || update is not null ||
            session?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
    }
}

using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// The Repair page's operations: Windows pages and tools that it opens, user-level cleanups it runs itself,
/// and the allowlisted system commands of <see cref="MaintenanceCommandPolicy"/> and the restore point, which run
/// in an elevated <c>--maintenance</c> process unless this one is elevated.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMaintenanceService : IMaintenanceService
{
    public const string Flag = "--maintenance";
    private const int InvalidExitCode = 1;
    private const int RebootRequiredExitCode = 3010;
    private const int RestorePointRecentExitCode = 30;
    private const int RestorePointFailedExitCode = 31;

    private static readonly IReadOnlyDictionary<MaintenanceOperation, string> OpenTargets = new Dictionary<MaintenanceOperation, string>
    {
        [MaintenanceOperation.OpenWindowsUpdate] = "ms-settings:windowsupdate",
        [MaintenanceOperation.OpenTroubleshoot] = "ms-settings:troubleshoot",
        [MaintenanceOperation.OpenRecovery] = "ms-settings:recovery",
        [MaintenanceOperation.OpenStorageSense] = "ms-settings:storagepolicies",
        [MaintenanceOperation.OpenTemporaryFiles] = "ms-settings:storagecleanup",
        [MaintenanceOperation.OpenCleanupRecommendations] = "ms-settings:storagerecommendations",
        [MaintenanceOperation.OpenStoreUpdates] = "ms-windows-store://downloadsandupdates",
        [MaintenanceOperation.OpenSystemProtection] = "SystemPropertiesProtection.exe",
        [MaintenanceOperation.OpenDriveOptimization] = "dfrgui.exe",
        [MaintenanceOperation.MemoryDiagnostic] = "MdSched.exe",
        [MaintenanceOperation.StoreCacheReset] = "wsreset.exe"
    };

    private readonly IWindowsCommandRunner runner = new WindowsCommandRunner();

    public Task<IReadOnlyList<MaintenanceOperation>> GetOperationsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<MaintenanceOperation>>(Enum.GetValues<MaintenanceOperation>());
    }

    public async Task<MaintenanceResult> ExecuteAsync(
        MaintenanceOperation operation,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress.Report(new OperationProgress(0, OperationName(operation)));
        MaintenanceResult result;
        if (OpenTargets.TryGetValue(operation, out var target))
        {
            result = Open(operation, target);
        }
        else if (operation == MaintenanceOperation.IconCacheRebuild)
        {
            var refresh = await runner.RunCapturedAsync(
                Path.Combine(Environment.SystemDirectory, "ie4uinit.exe"), ["-show"], cancellationToken).ConfigureAwait(false);
            result = refresh.ExitCode == 0
                ? new MaintenanceResult(operation, true, "completed", 0, "ie4uinit")
                : MaintenanceResult.Failed(operation, refresh.ExitCode, "ie4uinit");
        }
        else if (operation == MaintenanceOperation.ExplorerHistoryClear)
        {
            ClearExplorerHistory();
            result = new MaintenanceResult(operation, true, "completed", null, "explorer-history");
        }
        else
        {
            result = await RunElevatedOperationAsync(operation, cancellationToken).ConfigureAwait(false);
        }

        progress.Report(new OperationProgress(100, result.StatusCode));
        return result;
    }

    /// <summary>Operations that need an administrator, which only the direct (non-Store) edition may run.</summary>
    public static bool IsFullVersionOnly(MaintenanceOperation operation)
        => operation == MaintenanceOperation.CreateRestorePoint
            || MaintenanceCommandPolicy.TryResolve(operation, @"C:\Windows", out _);

    public static bool IsAdministrator() => WindowsElevation.IsAdministrator();

    /// <summary>The elevated mode takes exactly its flag and the name of an operation that needs an administrator.</summary>
    public static bool IsPrivilegedInvocationAllowed(IReadOnlyList<string> args, bool isSupportedWindows, bool isAdministrator)
        => WindowsElevation.IsInvocationAllowed(args, Flag, isSupportedWindows, isAdministrator)
            && args.Count == 2
            && TryParseElevated(args[1], out _);

    /// <summary>Runs one elevated operation as administrator and returns the exit code of the elevated mode.</summary>
    public static async Task<int> ExecutePrivilegedAsync(string operationName, CancellationToken cancellationToken)
    {
        if (!TryParseElevated(operationName, out var operation))
        {
            return InvalidExitCode;
        }

        if (operation == MaintenanceOperation.CreateRestorePoint)
        {
            return await Task.Run(CreateRestorePoint, cancellationToken).ConfigureAwait(false);
        }

        var runner = new WindowsCommandRunner();
        var exitCode = await RunCommandAsync(runner, operation, cancellationToken).ConfigureAwait(false);
        if (operation == MaintenanceOperation.ComponentRepair && MaintenanceCommandPolicy.ShouldContinueWithSfc(exitCode))
        {
            exitCode = await RunCommandAsync(runner, MaintenanceOperation.SystemFileVerify, cancellationToken).ConfigureAwait(false);
        }

        return exitCode;
    }

    private async Task<MaintenanceResult> RunElevatedOperationAsync(MaintenanceOperation operation, CancellationToken cancellationToken)
    {
        var stage = StageName(operation);
        if (!DistributionPolicy.AllowsAdministratorActions)
        {
            return new MaintenanceResult(operation, false, "store-edition-restricted", null, stage);
        }

        int? exitCode;
        if (IsAdministrator())
        {
            exitCode = await ExecutePrivilegedAsync(operation.ToString(), cancellationToken).ConfigureAwait(false);
        }
        else if (Environment.ProcessPath is { Length: > 0 } executable)
        {
            try
            {
                exitCode = await runner.RunElevatedAsync(executable, [Flag, operation.ToString()], cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Win32Exception exception)
            {
                return MaintenanceResult.Failed(operation, exception.NativeErrorCode, stage);
            }
        }
        else
        {
            return new MaintenanceResult(operation, false, "failed", null, stage);
        }

        return exitCode switch
        {
            null => MaintenanceResult.Cancelled(operation),
            0 => new MaintenanceResult(operation, true, "completed", 0, stage,
                operation is MaintenanceOperation.NetworkResetWinsock or MaintenanceOperation.NetworkResetTcpIp),
            RebootRequiredExitCode => new MaintenanceResult(operation, true, "completed", RebootRequiredExitCode, stage, true),
            RestorePointRecentExitCode when operation == MaintenanceOperation.CreateRestorePoint
                => new MaintenanceResult(operation, false, "restore-point-recent", RestorePointRecentExitCode, stage),
            RestorePointFailedExitCode when operation == MaintenanceOperation.CreateRestorePoint
                => new MaintenanceResult(operation, false, "restore-point-failed", RestorePointFailedExitCode, stage),
            { } code => MaintenanceResult.Failed(operation, code, stage)
        };
    }

    private static async Task<int> RunCommandAsync(
        IWindowsCommandRunner runner,
        MaintenanceOperation operation,
        CancellationToken cancellationToken)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        MaintenanceCommandPolicy.TryResolve(operation, windows, out var command);
        var result = await runner.RunCapturedAsync(
            Path.Combine(windows, "System32", command.ExecutableName), command.Arguments, cancellationToken).ConfigureAwait(false);
        return result.ExitCode;
    }

    /// <summary>A restore point through System Restore's WMI class; Windows keeps at most one a day.</summary>
    private static int CreateRestorePoint()
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\default");
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT CreationTime FROM SystemRestore")))
            using (var points = searcher.Get())
            {
                foreach (ManagementBaseObject point in points)
                {
                    using (point)
                    {
                        if (point["CreationTime"] is string created
                            && DateTime.Now - ManagementDateTimeConverter.ToDateTime(created) < TimeSpan.FromHours(24))
                        {
                            return RestorePointRecentExitCode;
                        }
                    }
                }
            }

            using var restore = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
            // 12 = MODIFY_SETTINGS, 100 = BEGIN_SYSTEM_CHANGE.
            var returnValue = restore.InvokeMethod("CreateRestorePoint", ["Zenrevio", 12, 100]);
            return Convert.ToUInt32(returnValue) == 0 ? 0 : RestorePointFailedExitCode;
        }
        catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return RestorePointFailedExitCode;
        }
    }

    private static MaintenanceResult Open(MaintenanceOperation operation, string target)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return new MaintenanceResult(operation, true, "opened", null, "open");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return exception is Win32Exception { NativeErrorCode: 1223 }
                ? MaintenanceResult.Cancelled(operation)
                : new MaintenanceResult(operation, false, "open-failed", null, "open");
        }
    }

    /// <summary>What File Explorer's "Clear" button removes: recent items, jump lists and typed and run history.</summary>
    private static void ClearExplorerHistory()
    {
        const string explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer\";
        foreach (var key in new[] { "RecentDocs", "RunMRU", "TypedPaths", "WordWheelQuery" })
        {
            Registry.CurrentUser.DeleteSubKeyTree(explorer + key, throwOnMissingSubKey: false);
        }

        var recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        foreach (var folder in new[] { recent, Path.Combine(recent, "AutomaticDestinations"), Path.Combine(recent, "CustomDestinations") })
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(folder))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A jump list that Explorer holds open is skipped.
                }
            }
        }
    }

    private static bool TryParseElevated(string? name, out MaintenanceOperation operation)
    {
        operation = default;
        return name is not null
            && Enum.TryParse(name, ignoreCase: false, out operation)
            && string.Equals(operation.ToString(), name, StringComparison.Ordinal)
            && IsFullVersionOnly(operation);
    }

    private static string StageName(MaintenanceOperation operation)
        => MaintenanceCommandPolicy.TryResolve(operation, @"C:\Windows", out var command)
            ? Path.GetFileNameWithoutExtension(command.ExecutableName).ToLowerInvariant()
            : "restore-point";

    private static string OperationName(MaintenanceOperation operation) => "maintenance." + operation;
}

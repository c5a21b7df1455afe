/*
 * Backs up the installed drivers by running DISM elevated to export them into a folder, and
 * reinstalls them by running PnPUtil elevated on every .inf file under that folder and its
 * subfolders. Both operations go through the injected command runner. They share ToResult, which
 * turns the runner's exit code into a result code.
 */
using System.Runtime.Versioning;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Driver backup with DISM and restore with PnPUtil, both elevated.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPowerToolsService : IPowerToolsService
{
    /// <summary>
    /// ToResult treats this exit code as success, but it sets the restart flag of the result.
    /// </summary>
    private const int RestartRequired = 3010;
    private readonly IWindowsCommandRunner runner;

    public WindowsPowerToolsService()
        : this(new WindowsCommandRunner())
    {
    }

    internal WindowsPowerToolsService(IWindowsCommandRunner runner)
    {
        this.runner = runner;
    }

    public async Task<ServiceActionResult> BackupDriversAsync(string targetDirectory, CancellationToken cancellationToken)
    {
        // DISM writes into this folder, so it must exist first. CreateDirectory leaves an existing
        // folder as it is.
        Directory.CreateDirectory(targetDirectory);
        var exitCode = await runner.RunElevatedAsync(
            "dism.exe", ["/online", "/export-driver", "/destination:" + targetDirectory], cancellationToken).ConfigureAwait(false);
        return ToResult(exitCode, "drivers-backed-up", "driver-backup-failed");
    }

    public async Task<ServiceActionResult> RestoreDriversAsync(string sourceDirectory, CancellationToken cancellationToken)
    {
        // A missing backup folder is reported without launching PnPUtil.
        if (!Directory.Exists(sourceDirectory))
        {
            return new ServiceActionResult(false, "driver-backup-missing", false);
        }

        var exitCode = await runner.RunElevatedAsync(
            "pnputil.exe", ["/add-driver", Path.Combine(sourceDirectory, "*.inf"), "/subdirs", "/install"], cancellationToken).ConfigureAwait(false);
        return ToResult(exitCode, "drivers-restored", "driver-restore-failed");
    }

    /// <summary>
    /// Exit 0 and RestartRequired both count as success. Only the failure case adds the counts of
    /// zero done and one failed.
    /// </summary>
    private static ServiceActionResult ToResult(int? exitCode, string successCode, string failureCode) => exitCode switch
    {
        null => new ServiceActionResult(false, "cancelled", false),
        0 => new ServiceActionResult(true, successCode, false),
        RestartRequired => new ServiceActionResult(true, successCode, true),
        _ => new ServiceActionResult(false, failureCode, false, 0, 1)
    };
}

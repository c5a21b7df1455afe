/*
 * Offers a single repair id, whose only action is to open the System Information tool. An empty
 * list, or one containing any other id, is rejected before anything runs. Progress jumps straight
 * to 100 once the tool has been started, and nothing waits for it to close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Opens the Windows repair and information tools that Zenrevio offers.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSystemRepairService : ISystemRepairService
{
    private const string SystemInformation = "system-information";

    public Task<IReadOnlyList<string>> AnalyzeAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>([SystemInformation]);

    public Task<ServiceActionResult> RepairAsync(IReadOnlyList<string> repairIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        // Every id has to match, so one unknown id rejects the whole request.
        if (repairIds.Count == 0 || repairIds.Any(id => id != SystemInformation))
        {
            return Task.FromResult(new ServiceActionResult(false, "invalid-repair-id", false));
        }

        try
        {
            // Started through the shell from the system directory; disposing the Process object
            // does not close the tool.
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msinfo32.exe")) { UseShellExecute = true });
            progress.Report(new OperationProgress(100, SystemInformation));
            return Task.FromResult(new ServiceActionResult(true, "opened", false, 1));
        }
        catch (Win32Exception)
        {
            // A launch failure, such as a missing executable, counts as one failure.
            return Task.FromResult(new ServiceActionResult(false, "start-failed", false, 0, 1));
        }
    }
}

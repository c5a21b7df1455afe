using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Platform access boundary for memory operations.</summary>
public interface IMemoryReliefPlatform
{
    MemorySnapshot GetSnapshot();
    IReadOnlyList<MemoryProcessCandidate> GetProcessCandidates(long minimumWorkingSetBytes, CancellationToken cancellationToken);
    int GetForegroundProcessId();
    int GetCurrentSessionId();
    bool IsForegroundFullScreen();
    bool TryTrimWorkingSet(int processId);
}

/// <summary>
/// Conservative working-set trimming behind <see cref="IMemoryReliefPlatform"/>: only idle,
/// non-critical background processes of the user's own session are trimmed.
/// </summary>
public class MemoryReliefService(IMemoryReliefPlatform platform) : IMemoryReliefService
{
    public Task<MemorySnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
        => Task.Run(platform.GetSnapshot, cancellationToken);

    public Task<MemoryReliefResult> RelieveAsync(MemoryReliefOptions options, CancellationToken cancellationToken)
        => Task.Run(() => Relieve(options, cancellationToken), cancellationToken);

    public bool IsForegroundFullScreen() => platform.IsForegroundFullScreen();

    private MemoryReliefResult Relieve(MemoryReliefOptions options, CancellationToken cancellationToken)
    {
        // Captured before any trimming so the result can compare memory before and after the pass.
        var before = platform.GetSnapshot();
        var foreground = platform.GetForegroundProcessId();
        var session = platform.GetCurrentSessionId();
        int processed = 0, skipped = 0, failed = 0;
        // Largest working sets come first, so a cancelled pass has already handled the biggest
        // ones.
        foreach (var candidate in platform.GetProcessCandidates(options.MinimumWorkingSetBytes, cancellationToken)
                     .OrderByDescending(candidate => candidate.WorkingSetBytes))
        {
            // Checked per process, so cancellation stops the pass between trims.
            cancellationToken.ThrowIfCancellationRequested();
            // An unattended pass leaves windows the user may switch to untouched.
            if (candidate.IsCritical || candidate.ProcessId == foreground || candidate.SessionId != session ||
                candidate.WorkingSetBytes < options.MinimumWorkingSetBytes ||
                !(candidate.CpuUsagePercent <= options.MaximumCpuUsagePercent) ||
                (options.Automatic && candidate.HasVisibleWindow))
            {
                // The size minimum is checked here too, whatever the platform filtered; the CPU
                // test is negated so a value that fails to compare, such as NaN, is skipped.
                skipped++;
            }
            else if (platform.TryTrimWorkingSet(candidate.ProcessId))
            {
                processed++;
            }
            else
            {
                // A refused trim counts as failed and the pass goes on with the next process.
                failed++;
            }
        }

        return new MemoryReliefResult(before, platform.GetSnapshot(), processed, skipped, failed);
    }
}

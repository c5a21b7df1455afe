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

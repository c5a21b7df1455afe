using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.SystemServices;

public sealed class MemoryReliefServiceTests
{
    private const long Mb = 1024 * 1024;

    [Theory]
    [InlineData(false, new[] { 1, 7, 8 }, 6, 450)]
    [InlineData(true, new[] { 1, 8 }, 7, 300)]
    public async Task RelievesOnlyIdleBackgroundProcessesOfTheUserSession(bool automatic, int[] trimmed, int skipped, long reclaimedMb)
    {
        var platform = new FakePlatform(
        [
            Candidate(1, 900),
            Candidate(2, 900) with { IsCritical = true },
            Candidate(3, 900) with { ProcessId = 3 },
            Candidate(4, 900) with { SessionId = 0 },
            Candidate(5, 900) with { CpuUsagePercent = 40 },
            Candidate(6, 100),
            Candidate(7, 900) with { HasVisibleWindow = true },
            Candidate(8, 900),
            Candidate(9, 900) with { CpuUsagePercent = double.NaN }
        ]);

        var result = await new MemoryReliefService(platform).RelieveAsync(new MemoryReliefOptions(256 * Mb, 1.0, automatic), CancellationToken.None);

        Assert.Equal(trimmed, platform.Trimmed.Order());
        Assert.Equal(trimmed.Length - 1, result.ProcessedCount);
        Assert.Equal(1, result.FailedCount);
        Assert.Equal(skipped, result.SkippedCount);
        Assert.Equal(reclaimedMb * Mb, result.ReclaimedBytes);
    }

    private static MemoryProcessCandidate Candidate(int id, long megabytes)
        => new(id, "p" + id, megabytes * Mb, 0.2, false, false, 1);

    private sealed class FakePlatform(IReadOnlyList<MemoryProcessCandidate> candidates) : IMemoryReliefPlatform
    {
        private long available = 1000 * Mb;
        public List<int> Trimmed { get; } = [];
        public MemorySnapshot GetSnapshot() => new(8000 * Mb, available, 0, 0, 80, DateTimeOffset.UtcNow);
        public IReadOnlyList<MemoryProcessCandidate> GetProcessCandidates(long minimumWorkingSetBytes, CancellationToken cancellationToken) => candidates;
        public int GetForegroundProcessId() => 3;
        public int GetCurrentSessionId() => 1;
        public bool IsForegroundFullScreen() => false;

        public bool TryTrimWorkingSet(int processId)
        {
            Trimmed.Add(processId);
            available += 150 * Mb;
            // Process 8 exited between listing and trimming.
            return processId != 8;
        }
    }
}

/*
 * Supplies fakes for the game tests: fixed settings, a memory service whose usage and fullscreen
 * state tests can set, and a power service that tracks the active plan. It also supplies a fixed
 * game library and a monitor that replays given readings. Members the game code is not expected to
 * call throw NotSupportedException.
 */
using System.Runtime.CompilerServices;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Tests.Games;

/// <summary>
/// Every load returns the same instance; a save throws.
/// </summary>
internal sealed class FakeSettings(UserSettings settings) : ISettingsStore
{
    public Task<UserSettings> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

    public Task SaveAsync(UserSettings settings, CancellationToken cancellationToken) => throw new NotSupportedException();
}

internal sealed class FakeMemory : IMemoryReliefService
{
    public int UsedPercent { get; set; }
    public bool FullScreen { get; set; }
    public List<MemoryReliefOptions> Reliefs { get; } = [];

    /// <summary>
    /// The second value is 100 minus UsedPercent, so UsedPercent 70 gives 30.
    /// </summary>
    private MemorySnapshot Snapshot => new(100, 100 - UsedPercent, 0, 0, 0, DateTimeOffset.UnixEpoch);

    public Task<MemorySnapshot> GetSnapshotAsync(CancellationToken cancellationToken) => Task.FromResult(Snapshot);

    /// <summary>
    /// Records each relief request; the before and after snapshots are identical.
    /// </summary>
    public Task<MemoryReliefResult> RelieveAsync(MemoryReliefOptions options, CancellationToken cancellationToken)
    {
        Reliefs.Add(options);
        return Task.FromResult(new MemoryReliefResult(Snapshot, Snapshot, 0, 0, 0));
    }

    public bool IsForegroundFullScreen() => FullScreen;
}

/// <summary>
/// The first plan starts as active, so at least one plan must be passed.
/// </summary>
internal sealed class FakePower(params Guid[] plans) : IPowerManagementService
{
    public Guid Active { get; private set; } = plans[0];

    public Task<IReadOnlyList<PowerPlanInfo>> GetPlansAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<PowerPlanInfo>>([.. plans.Select(id => new PowerPlanInfo(id, "plan", id == Active))]);

    public Task<ServiceActionResult> SetActivePlanAsync(Guid planId, CancellationToken cancellationToken)
    {
        // Any plan id is accepted, even one that is not in the list.
        Active = planId;
        return Task.FromResult(new ServiceActionResult(true, "ok", false));
    }

    public Task<PowerFeatureState> GetHibernationStateAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<ServiceActionResult> SetHibernationAsync(bool enabled, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<PowerFeatureState> GetFastStartupStateAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<ServiceActionResult> SetFastStartupAsync(bool enabled, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<ServiceActionResult> EnsureUltimatePerformanceAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<string?> CreateBatteryReportAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<string?> CreateEnergyReportAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
}

internal sealed class FakeLibrary(params GameInfo[] games) : IGameLibraryService
{
    public Task<IReadOnlyList<GameInfo>> ScanAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<GameInfo>>(games);
}

/// <summary>
/// Replays the given readings in order and then ends the stream.
/// </summary>
internal sealed class FakeMonitor(params IReadOnlyDictionary<string, double>[] readings) : IHardwareMonitorService
{
    public async IAsyncEnumerable<IReadOnlyDictionary<string, double>> MonitorAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var reading in readings)
        {
            // Makes each reading arrive asynchronously instead of all at once.
            await Task.Yield();
            yield return reading;
        }
    }
}

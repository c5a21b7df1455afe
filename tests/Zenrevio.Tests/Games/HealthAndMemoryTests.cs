/*
 * Tests the health-history recorder and the memory-relief coordinator using fake monitors, fake
 * memory, fake settings and scripted clocks. The recorder gets its time from a delegate that
 * dequeues from a queue, so each clock call takes the next scripted instant. The tests then check
 * what the store holds. The coordinator tests cover the enabled flag, the 80 percent threshold,
 * the full-screen state and the cooldown between automatic reliefs.
 */
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;
using Zenrevio.Tests.Infrastructure;

namespace Zenrevio.Tests.Games;

public sealed class HealthAndMemoryTests
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Memory is always 50 and the drive is 70 unless withDisk is false; leaving out the drive key
    /// makes the reading incomplete.
    /// </summary>
    private static Dictionary<string, double> Reading(double cpu, bool withDisk = true)
    {
        var reading = new Dictionary<string, double> { ["cpu-used-percent"] = cpu, ["memory-used-percent"] = 50 };
        if (withDisk) reading["system-drive-used-percent"] = 70;
        return reading;
    }

    [Fact]
    public async Task RecorderAppendsAtMostOneCompleteSampleAMinute()
    {
        using var folder = new TempFolder();
        var store = new HealthHistoryStore(folder.Combine("health.jsonl"));
        // Each time pairs with the reading below it. T0 with cpu 10 is kept. 30 s is within the
        // minute, so it is dropped. 61 s lacks the drive value, so it is dropped. 62 s is complete
        // and more than a minute after T0, so it is kept. That gives the two expected samples.
        var times = new Queue<DateTimeOffset>([T0, T0.AddSeconds(30), T0.AddSeconds(61), T0.AddSeconds(62)]);
        var monitor = new FakeMonitor(Reading(10), Reading(20), Reading(30, withDisk: false), Reading(40));

        await new HealthHistoryRecorder(monitor, store, times.Dequeue).RecordAsync(default);

        Assert.Equal(
            [new HealthSample(T0, 10, 50, 70), new HealthSample(T0.AddSeconds(62), 40, 50, 70)],
            store.ReadSince(DateTimeOffset.MinValue));
    }

    [Fact]
    public async Task RecorderKeepsSamplingAfterAnAppendFails()
    {
        using var folder = new TempFolder();
        // A folder in the history file's place makes the first append fail; it is gone by the next sample.
        var blocker = Directory.CreateDirectory(folder.Combine("health.jsonl")).FullName;
        // The second clock call removes the blocking folder before returning 61 s, so only the
        // first append meets the obstacle.
        var times = new Queue<Func<DateTimeOffset>>([() => T0, () => { Directory.Delete(blocker); return T0.AddSeconds(61); }]);
        // The store points at the folder's own path, so writing the first sample fails.
        var store = new HealthHistoryStore(blocker);

        await new HealthHistoryRecorder(new FakeMonitor(Reading(10), Reading(20)), store, () => times.Dequeue()()).RecordAsync(default);

        Assert.Equal([new HealthSample(T0.AddSeconds(61), 20, 50, 70)], store.ReadSince(DateTimeOffset.MinValue));
    }

    [Theory]
    [InlineData(true, 80, false, true)]
    [InlineData(true, 79, false, false)]
    [InlineData(false, 95, false, false)]
    [InlineData(true, 95, true, false)]
    public async Task CoordinatorRelievesOnlyWhenEnabledAboveThresholdAndNotFullScreen(
        bool enabled, int usedPercent, bool fullScreen, bool relieved)
    {
        // An 80 percent reading at an 80 percent threshold relieves and 79 does not, so the
        // threshold is inclusive; the disabled and full-screen rows never relieve.
        var memory = new FakeMemory { UsedPercent = usedPercent, FullScreen = fullScreen };
        var settings = new FakeSettings(new UserSettings { MemoryAutoReliefEnabled = enabled, MemoryAutoReliefThresholdPercent = 80 });

        Assert.Equal(relieved, await new MemoryReliefCoordinator(memory, settings).CheckAsync(T0, default));
        // Only reliefs whose options are marked Automatic are counted.
        Assert.Equal(relieved ? 1 : 0, memory.Reliefs.Count(options => options.Automatic));
    }

    [Fact]
    public async Task CoordinatorWaitsForTheCooldownBetweenReliefs()
    {
        var memory = new FakeMemory { UsedPercent = 90 };
        var coordinator = new MemoryReliefCoordinator(memory, new FakeSettings(new UserSettings
        {
            MemoryAutoReliefEnabled = true,
            MemoryAutoReliefCooldownMinutes = 15,
        }));

        Assert.True(await coordinator.CheckAsync(T0, default));
        // At 14 minutes the 15-minute cooldown still blocks; at exactly 15 it has ended.
        Assert.False(await coordinator.CheckAsync(T0.AddMinutes(14), default));
        Assert.True(await coordinator.CheckAsync(T0.AddMinutes(15), default));
    }
}

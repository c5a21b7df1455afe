/*
 * Samples the hardware monitor's stream and appends at most one CPU, memory and system-drive
 * reading per minute to the health history store. The minute is counted from the last sample that
 * was written successfully. A reading that lacks any of the three metrics is skipped. Failures to
 * write drop one sample. An exception from the stream itself ends recording for good, because the
 * stream is not restarted.
 */
using System.Runtime.CompilerServices;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

[assembly: InternalsVisibleTo("Zenrevio.Tests")]

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Writes one CPU, memory and system-drive sample a minute to the health history.</summary>
public sealed class HealthHistoryRecorder
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private readonly IHardwareMonitorService monitor;
    private readonly HealthHistoryStore store;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// MinValue makes the first complete reading pass the interval check.
    /// </summary>
    private DateTimeOffset lastSample = DateTimeOffset.MinValue;

    public HealthHistoryRecorder(IHardwareMonitorService monitor, HealthHistoryStore store)
        : this(monitor, store, () => DateTimeOffset.UtcNow)
    {
    }

    internal HealthHistoryRecorder(IHardwareMonitorService monitor, HealthHistoryStore store, Func<DateTimeOffset> clock)
    {
        this.monitor = monitor;
        this.store = store;
        this.clock = clock;
    }

    public void Start() => _ = Task.Run(() => RecordAsync(CancellationToken.None));

    internal async Task RecordAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var metrics in monitor.MonitorAsync(cancellationToken).ConfigureAwait(false))
            {
                var now = clock();
                // Metrics arrive faster than once a minute. For example, with lastSample at
                // 12:00:00 a reading at 12:00:40 is skipped and one at 12:01:00 is written.
                if (now - lastSample < Interval
                    || !metrics.TryGetValue("cpu-used-percent", out var cpu)
                    || !metrics.TryGetValue("memory-used-percent", out var memory)
                    || !metrics.TryGetValue("system-drive-used-percent", out var disk))
                {
                    continue;
                }

                try
                {
                    store.Append(new HealthSample(now, cpu, memory, disk));
                    // Updated only after a successful append, so a failed write lets the very next
                    // reading try again instead of waiting a minute.
                    lastSample = now;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A briefly locked history file loses this sample only; the next one is tried again.
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // History is observability only; it never takes the program down.
        }
    }
}

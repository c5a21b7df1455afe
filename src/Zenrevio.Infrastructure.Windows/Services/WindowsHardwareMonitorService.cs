using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Live system metrics: CPU from GetSystemTimes, memory from GlobalMemoryStatusEx, the system drive,
/// network throughput of the active adapters and uptime. Every enumeration samples on its own,
/// so several pages can watch at once.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareMonitorService : IHardwareMonitorService
{
    public const string CpuUsedPercent = "cpu-used-percent";
    public const string MemoryUsedPercent = "memory-used-percent";
    public const string SystemDriveUsedPercent = "system-drive-used-percent";
    public const string NetworkReceiveBytesPerSecond = "network-receive-bytes-per-second";
    public const string NetworkSendBytesPerSecond = "network-send-bytes-per-second";
    public const string UptimeSeconds = "uptime-seconds";
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(RuntimeTelemetryOptions.DefaultMilliseconds);

    /// <summary>
    /// The first sample arrives one interval after enumeration starts, because CPU and network are
    /// deltas against the previous reading. Cancellation during the delay ends the enumeration with
    /// OperationCanceledException.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyDictionary<string, double>> MonitorAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var previous = ReadCounters();
        while (true)
        {
            await Task.Delay(Interval, cancellationToken).ConfigureAwait(false);
            var current = ReadCounters();
            yield return CreateMetrics(previous, current);
            previous = current;
        }
    }

    private static IReadOnlyDictionary<string, double> CreateMetrics(Counters previous, Counters current)
    {
        var metrics = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            [UptimeSeconds] = Environment.TickCount64 / 1000d
        };
        // Kernel time from GetSystemTimes includes idle time. With kernel 60, user 40 and idle 50,
        // usage is 50%.
        var total = (current.Kernel - previous.Kernel) + (current.User - previous.User);
        // With no elapsed ticks the CPU key is left out of this sample.
        if (total > 0)
        {
            metrics[CpuUsedPercent] = Math.Clamp(100d * (total - (current.Idle - previous.Idle)) / total, 0, 100);
        }

        var seconds = Stopwatch.GetElapsedTime(previous.Timestamp, current.Timestamp).TotalSeconds;
        if (seconds > 0)
        {
            // Byte counters drop when an adapter goes down or leaves the set, so negative deltas
            // read as zero.
            metrics[NetworkReceiveBytesPerSecond] = Math.Max(0, current.Received - previous.Received) / seconds;
            metrics[NetworkSendBytesPerSecond] = Math.Max(0, current.Sent - previous.Sent) / seconds;
        }

        try
        {
            var memory = WindowsMemoryStatus.Read();
            if (memory.TotalBytes > 0)
            {
                metrics[MemoryUsedPercent] = 100d * (memory.TotalBytes - memory.AvailableBytes) / memory.TotalBytes;
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The reading stays absent for this sample.
        }

        try
        {
            // The system drive root, such as "C:\", is taken from the system directory.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            if (drive.TotalSize > 0)
            {
                metrics[SystemDriveUsedPercent] = 100d * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The reading stays absent for this sample.
        }

        return metrics;
    }

    private static Counters ReadCounters()
    {
        GetSystemTimes(out var idle, out var kernel, out var user);
        long received = 0, sent = 0;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var statistics = adapter.GetIPStatistics();
                received += statistics.BytesReceived;
                sent += statistics.BytesSent;
            }
        }
        catch (NetworkInformationException)
        {
            // Throughput reads as zero until the adapters can be read again.
        }

        // The timestamp is taken after the adapters are read, so the read time falls within the
        // interval.
        return new Counters(idle, kernel, user, received, sent, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// The CPU times are in 100 ns units, and only their differences are used.
    /// </summary>
    private readonly record struct Counters(long Idle, long Kernel, long User, long Received, long Sent, long Timestamp);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
}

using System;
using System.Linq;

namespace Zenrevio.Domain.Models;

/// <summary>Immutable memory inventory captured without changing system state.</summary>
/// <param name="TotalBytes">Installed physical memory.</param>
/// <param name="AvailableBytes">Memory available to processes now.</param>
/// <param name="CachedBytes">Read-only cache memory, when Windows reports it.</param>
/// <param name="CompressedBytes">Compressed store memory, when Windows reports it.</param>
/// <param name="LoadPercent">Operating-system rough memory-load percentage.</param>
/// <param name="CapturedAt">Time the snapshot was collected.</param>
public sealed record MemorySnapshot(
    long TotalBytes,
    long AvailableBytes,
    long CachedBytes,
    long CompressedBytes,
    int LoadPercent,
    DateTimeOffset CapturedAt)
{
    /// <summary>Physical memory currently used by processes and system overhead.</summary>
    public long UsedBytes => Math.Max(0L, TotalBytes - AvailableBytes);
}

/// <summary>Conservative rules used by a memory cleanup pass.</summary>
/// <param name="MinimumWorkingSetBytes">Do not trim processes below this resident size.</param>
/// <param name="MaximumCpuUsagePercent">Do not trim busy processes when CPU reports above this percentage.</param>
/// <param name="Automatic">Whether the pass may run unattended.</param>
public sealed record MemoryReliefOptions(
    long MinimumWorkingSetBytes = 256L * 1024 * 1024,
    double MaximumCpuUsagePercent = 1.0,
    bool Automatic = false);

/// <summary>Outcome of one memory trimming pass.</summary>
public sealed record MemoryReliefResult(
    MemorySnapshot Before,
    MemorySnapshot After,
    int ProcessedCount,
    int SkippedCount,
    int FailedCount)
{
    /// <summary>Measured gain in available physical memory; never negative.</summary>
    public long ReclaimedBytes => Math.Max(0L, After.AvailableBytes - Before.AvailableBytes);
}

/// <summary>Ranked process considered for trimming.</summary>
public sealed record MemoryProcessCandidate(
    int ProcessId,
    string Name,
    long WorkingSetBytes,
    double CpuUsagePercent,
    bool HasVisibleWindow,
    bool IsCritical,
    int SessionId);

/// <summary>One diagnostic health check result.</summary>
public sealed record HealthCheckResult(string Id, string Title, string State, DateTimeOffset CheckedAt);

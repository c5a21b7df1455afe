/*
 * Immutable sensor reading whose availability and severity are recomputed from the current clock
 * and optional thresholds on every property access.
 */
namespace Zenrevio.Domain.Models;

public sealed record HardwareSensorReading(
    string Id,
    string HardwareName,
    string Name,
    HardwareSensorKind Kind,
    double? Value,
    string Unit,
    DateTimeOffset Timestamp,
    double? WarmThreshold = null,
    double? CriticalThreshold = null,
    string Source = "Windows")
{
    /// <summary>
    /// Compared with UtcNow on each read, so a reading turns stale 30 seconds after its Timestamp
    /// without being changed.
    /// </summary>
    public bool IsStale => DateTimeOffset.UtcNow - Timestamp > TimeSpan.FromSeconds(30);

    /// <summary>
    /// Null, NaN, infinite or stale values all count as unavailable.
    /// </summary>
    public bool IsAvailable => Value is { } value && double.IsFinite(value) && !IsStale;

    /// <summary>
    /// Critical is tested before Warm: with thresholds 80 and 95, a value of 97 gives Critical and
    /// 85 gives Warm.
    /// </summary>
    public SensorSeverity Severity
        => !IsAvailable
            ? SensorSeverity.Unavailable
            : CriticalThreshold is not null && Value >= CriticalThreshold
                ? SensorSeverity.Critical
                : WarmThreshold is not null && Value >= WarmThreshold
                    ? SensorSeverity.Warm
                    : SensorSeverity.Normal;

    /// <summary>
    /// Stamps the current UTC time and sets Source to "Windows".
    /// </summary>
    public static HardwareSensorReading Available(
        string id,
        string hardwareName,
        string name,
        HardwareSensorKind kind,
        double value,
        string unit,
        double? warmThreshold = null,
        double? criticalThreshold = null)
        => new(id, hardwareName, name, kind, value, unit, DateTimeOffset.UtcNow, warmThreshold, criticalThreshold, "Windows");
}

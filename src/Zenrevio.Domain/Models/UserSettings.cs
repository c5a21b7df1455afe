/*
 * Immutable per-user preferences record whose property initializers supply every default, so a
 * bare new() yields a complete configuration and changes are made by producing copies through the
 * init-only properties.
 */
namespace Zenrevio.Domain.Models;

public sealed record UserSettings
{
    public string Language { get; init; } = "en-US";
    public AppTheme Theme { get; init; } = AppTheme.Graphite;
    public string AccentColor { get; init; } = "#78A99A";
    public bool RunAtStartup { get; init; } = true;
    public bool RunAsAdministrator { get; init; }
    public bool RunInBackground { get; init; } = true;
    public bool CriticalNotifications { get; init; } = true;
    public bool AnonymousErrorReports { get; init; } = true;
    public bool UpdateNotifications { get; init; } = true;
    public bool ShowSponsoredContent { get; init; } = true;
    public string DefaultExportFolder { get; init; } = string.Empty;
    public bool ShowAdvancedFeatures { get; init; } = false;
    public bool FirstRunCompleted { get; init; }
    /// <summary>
    /// Array properties default to empty arrays rather than null.
    /// </summary>
    public string[] SelectedProfiles { get; init; } = [];
    public string[] SetupOptimizationIds { get; init; } = [];
    public string[] SetupApplicationIds { get; init; } = [];
    public string GamingPreset { get; init; } = UserExperiencePreset.BalancedId;
    public bool CloudProfileSyncEnabled { get; init; }
    public int CloudProfileRevision { get; init; }
    public bool TaskbarSensorEnabled { get; init; }
    /// <summary>
    /// Two sensor ids are preselected even though the taskbar sensor itself starts disabled.
    /// </summary>
    public string[] TaskbarSensorIds { get; init; } = ["cpu.load", "ram.load"];
    public bool TaskbarSensorCompactLabels { get; init; } = true;
    public bool TaskbarSensorHideInFullscreen { get; init; } = true;
    public int SensorRefreshIntervalMilliseconds { get; init; } = RuntimeTelemetryOptions.DefaultMilliseconds;
    public bool MemoryAutoReliefEnabled { get; init; }
    /// <summary>
    /// Auto relief starts disabled; once it is enabled, these defaults give an 85 percent threshold
    /// and a 15 minute cooldown.
    /// </summary>
    public int MemoryAutoReliefThresholdPercent { get; init; } = 85;
    public int MemoryAutoReliefCooldownMinutes { get; init; } = 15;
    public string[] CommandHistory { get; init; } = [];
    public AutoProfileRule[] AutoProfiles { get; init; } = [];

    /// <summary>
    /// One shared instance built by the parameterless constructor; a with expression copies it
    /// shallowly, so its arrays stay shared with the copy and mutating one in place changes both.
    /// </summary>
    public static UserSettings Default { get; } = new();
}

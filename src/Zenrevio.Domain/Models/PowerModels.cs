/*
 * Immutable records carry power-feature status, maintenance outcomes, installed Store package
 * details and boot timing data. StoreApplicationPackage.Create holds the file's only real logic:
 * it validates names, normalises optional text and works out whether a package may be uninstalled.
 */
namespace Zenrevio.Domain.Models;

public sealed record PowerFeatureState(
    bool IsSupported,
    bool IsEnabled,
    string StatusCode);

public sealed record MaintenanceResult(
    MaintenanceOperation Operation,
    bool Accepted,
    string StatusCode,
    int? ExitCode,
    string Stage,
    bool RequiresRestart = false)
{
    /// <summary>
    /// Both factories set Accepted to false and leave RequiresRestart at its false default; a
    /// cancelled result also has no exit code and an empty stage.
    /// </summary>
    public static MaintenanceResult Cancelled(MaintenanceOperation operation)
        => new(operation, false, "cancelled", null, string.Empty);

    public static MaintenanceResult Failed(
        MaintenanceOperation operation,
        int exitCode,
        string stage)
        => new(operation, false, "failed", exitCode, stage);
}

public sealed record StoreApplicationPackage(
    string FullName,
    string FamilyName,
    string DisplayName,
    string Publisher,
    string Version,
    long EstimatedSizeBytes,
    bool IsFramework,
    bool IsResource,
    bool IsNonRemovable,
    bool IsSystem,
    bool CanUninstall,
    string? IconPath = null)
{
    public static StoreApplicationPackage Create(
        string fullName,
        string familyName,
        string displayName,
        string publisher,
        string version,
        long estimatedSizeBytes,
        bool isFramework,
        bool isResource,
        bool isNonRemovable,
        bool isSystem,
        string? iconPath = null)
    {
        // A blank full or family name throws here, so the checks below can read familyName without
        // a null test.
        ArgumentException.ThrowIfNullOrWhiteSpace(fullName);
        ArgumentException.ThrowIfNullOrWhiteSpace(familyName);

        // Any one flag blocks uninstall, or a family name containing either marker in any case;
        // for example "Foo.windowsstore_x" gives CanUninstall false.
        var protectedPackage = isFramework
            || isResource
            || isNonRemovable
            || isSystem
            || familyName.Contains("WindowsStore", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("Zenrevio", StringComparison.OrdinalIgnoreCase);
        // A blank display name falls back to the family name, and a null publisher or version
        // becomes empty. A negative size such as -5 is stored as 0.
        return new StoreApplicationPackage(
            fullName,
            familyName,
            string.IsNullOrWhiteSpace(displayName) ? familyName : displayName.Trim(),
            publisher ?? string.Empty,
            version ?? string.Empty,
            Math.Max(0L, estimatedSizeBytes),
            isFramework,
            isResource,
            isNonRemovable,
            isSystem,
            !protectedPackage,
            iconPath);
    }
}

public sealed record BootSlowApp(string Name, double DelaySeconds);

public sealed record BootPerformance(
    DateTimeOffset? LastBootStart,
    TimeSpan? Duration,
    IReadOnlyList<BootSlowApp> SlowApps,
    bool NeedsAdministrator);

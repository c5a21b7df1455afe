/*
 * Picks the best catalog package for a device. It indexes the packages by id and normalizes the
 * device's hardware, compatible and system IDs. It keeps mappings whose package exists, whose ID
 * is in the matching set and whose package passes IsApplicable. The ranking puts exact matches
 * before compatible ones, then OEM before non-OEM packages, then the highest version, then the
 * latest release date. The first candidate becomes the match, or the result is null when none
 * remain.
 */
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

public static class DriverCatalogMatcher
{
    public static DriverCatalogMatch? Match(
        DriverCatalogDevice device,
        IEnumerable<DriverCatalogPackage> packages,
        IEnumerable<DriverCatalogMapping> mappings)
    {
        // ToDictionary throws if two packages share an id, ignoring case.
        Dictionary<string, DriverCatalogPackage> packageById = packages
            .ToDictionary(package => package.Id, StringComparer.OrdinalIgnoreCase);
        // The device ID is treated as one more exact hardware ID.
        HashSet<string> exactIds = device.HardwareIds
            .Append(device.DeviceId)
            .Select(NormalizeHardwareId)
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> compatibleIds = device.CompatibleIds
            .Select(NormalizeHardwareId)
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> systemIds = device.SystemIds
            .Select(NormalizeHardwareId)
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A compatible-ID mapping is tested only against the device's compatible IDs, and any
        // other mapping only against the exact set.
        var candidates = mappings
            .Select(mapping => new
            {
                Mapping = mapping,
                NormalizedId = NormalizeHardwareId(mapping.HardwareId),
                Package = packageById.GetValueOrDefault(mapping.PackageId)
            })
            .Where(candidate => candidate.Package is not null)
            .Where(candidate => candidate.Mapping.IsCompatibleId
                ? compatibleIds.Contains(candidate.NormalizedId)
                : exactIds.Contains(candidate.NormalizedId))
            .Where(candidate => IsApplicable(candidate.Package!, device, systemIds))
            .OrderBy(candidate => candidate.Mapping.IsCompatibleId)
            .ThenByDescending(candidate => candidate.Package!.IsOem)
            .ThenByDescending(candidate => ParseVersion(candidate.Package!.Version))
            .ThenByDescending(candidate => candidate.Package!.ReleaseDate);

        return candidates
            .Select(candidate => new DriverCatalogMatch(
                candidate.Package!,
                candidate.Mapping.IsCompatibleId
                    ? DriverCatalogMatchKind.CompatibleId
                    : DriverCatalogMatchKind.ExactHardwareId,
                candidate.Mapping.HardwareId))
            .FirstOrDefault();
    }

    public static string NormalizeHardwareId(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
    }

    private static bool IsApplicable(
        DriverCatalogPackage package,
        DriverCatalogDevice device,
        IReadOnlySet<string> systemIds)
    {
        // The build range is inclusive at both ends. A null MaxWindowsBuild means there is no
        // upper bound.
        if (package.State != DriverCatalogReleaseState.Active ||
            !package.Architecture.Equals(device.Architecture, StringComparison.OrdinalIgnoreCase) ||
            device.WindowsBuild < package.MinWindowsBuild ||
            package.MaxWindowsBuild is { } maximumBuild && device.WindowsBuild > maximumBuild)
        {
            return false;
        }

        // An OEM package applies only when one of its system IDs matches one of the device's
        // system IDs.
        if (package.IsOem &&
            !package.SystemIds.Select(NormalizeHardwareId).Any(systemIds.Contains))
        {
            return false;
        }

        return package.SourceKind == DriverCatalogSourceKind.Generic
            || string.IsNullOrWhiteSpace(device.CurrentVersion)
            || ParseVersion(package.Version) > ParseVersion(device.CurrentVersion);
    }

    private static Version ParseVersion(string value)
    {
        return Version.TryParse(value, out Version? version) ? version : new Version(0, 0, 0, 0);
    }
}

/*
 * Immutable record of a device's hardware and compatible IDs, current driver version (which may be
 * null), Windows build, architecture and system IDs.
 */
namespace Zenrevio.Domain.Models;

public sealed record DriverCatalogDevice(
    string DeviceId,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> CompatibleIds,
    string? CurrentVersion,
    int WindowsBuild,
    string Architecture,
    IReadOnlyList<string> SystemIds);

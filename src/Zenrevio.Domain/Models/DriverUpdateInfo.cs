/*
 * Immutable record for one driver update, with a single hardware ID string and an optional driver
 * class.
 */
namespace Zenrevio.Domain.Models;

public sealed record DriverUpdateInfo(
    string UpdateId,
    string Title,
    string HardwareId,
    string Version,
    bool RequiresLicense,
    string? DriverClass = null);

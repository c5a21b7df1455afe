/*
 * Immutable per-device driver record; every field after AvailableVersion is optional, defaulting
 * to null, or false for IsMissing.
 */
using System.Collections.Generic;

namespace Zenrevio.Domain.Models;

public sealed record DriverInfo(
    string DeviceId,
    string Name,
    string? CurrentVersion,
    string? AvailableVersion,
    string? Provider = null,
    bool IsMissing = false,
    int? ProblemCode = null,
    IReadOnlyList<string>? HardwareIds = null);

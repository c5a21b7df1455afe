/*
 * Snapshot of catalog state, version, entry count and optional creation and validation times.
 */
namespace Zenrevio.Domain.Models;

public sealed record DriverCatalogStatus(
    DriverCatalogState State,
    string? CatalogVersion,
    int EntryCount,
    DateTimeOffset? CreatedUtc,
    DateTimeOffset? LastValidatedUtc);

/*
 * Immutable driver package entry holding its version, release date, Windows build range (the
 * maximum build is optional), architecture, download URI, SHA-256 hash, size, expected signer,
 * source kind, release state, WHQL and OEM flags, and restart requirement.
 */
namespace Zenrevio.Domain.Models;

public sealed record DriverCatalogPackage(
    string Id,
    string Manufacturer,
    string DeviceClass,
    string Version,
    DateTimeOffset ReleaseDate,
    int MinWindowsBuild,
    int? MaxWindowsBuild,
    string Architecture,
    Uri OfficialUri,
    string Sha256,
    long SizeBytes,
    string ExpectedSigner,
    DriverCatalogSourceKind SourceKind,
    DriverCatalogReleaseState State,
    bool IsWhql,
    bool IsOem,
    IReadOnlyList<string> SystemIds,
    bool RequiresRestart);

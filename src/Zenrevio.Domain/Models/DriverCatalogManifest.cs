/*
 * Immutable record of a driver catalog's versions, creation time, entry count, size, SHA-256
 * hashes and optional signature.
 */
namespace Zenrevio.Domain.Models;

public sealed record DriverCatalogManifest(
    int SchemaVersion,
    string CatalogVersion,
    DateTimeOffset CreatedUtc,
    string? MinimumAppVersion,
    int EntryCount,
    long CompressedSize,
    string Sha256,
    string? UncompressedSha256,
    string? Signature);

/*
 * Pairs a catalog package with its match kind and the matched hardware ID.
 */
namespace Zenrevio.Domain.Models;

public sealed record DriverCatalogMatch(DriverCatalogPackage Package, DriverCatalogMatchKind MatchKind, string MatchedHardwareId);

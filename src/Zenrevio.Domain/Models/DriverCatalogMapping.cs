/*
 * Immutable link from one hardware ID to one package ID, flagging compatible-ID matches.
 */
namespace Zenrevio.Domain.Models;

public sealed record DriverCatalogMapping(string HardwareId, string PackageId, bool IsCompatibleId);

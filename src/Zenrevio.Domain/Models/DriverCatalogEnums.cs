/*
 * Enums for driver catalog state, release state, source kind and match kind, where several members
 * are aliases that share another member's value.
 */
namespace Zenrevio.Domain.Models;

public enum DriverCatalogState { Missing, Ready, Offline, Invalid, Corrupt = Invalid }
/// <summary>
/// Approved and Unknown equal Active, so they cannot be told apart once assigned.
/// </summary>
public enum DriverCatalogReleaseState { Active, Withdrawn, Blocked, Approved = Active, Unknown = Active }
public enum DriverCatalogSourceKind { DirectInfPackage, OfficialInstaller, OfficialSupportPage, MicrosoftUpdateCatalog, DirectPackage = DirectInfPackage, Generic = OfficialSupportPage, HardwareIdReference = MicrosoftUpdateCatalog }
public enum DriverCatalogMatchKind { ExactHardwareId, CompatibleId }

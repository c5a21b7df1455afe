namespace Zenrevio.Domain.Models;

public enum DriverCatalogState { Missing, Ready, Offline, Invalid }
public enum DriverCatalogReleaseState { Active, Withdrawn, Blocked }
public enum DriverCatalogSourceKind { DirectInfPackage, OfficialInstaller, OfficialSupportPage }
public enum DriverCatalogMatchKind { ExactHardwareId, CompatibleId }

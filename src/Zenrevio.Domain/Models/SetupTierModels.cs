/*
 * Enums for Windows service start modes and setup evidence tiers.
 */
namespace Zenrevio.Domain.Models;

public enum WindowsServiceStartMode
{
    Automatic,
    Manual,
    Disabled
}

public enum SetupEvidenceTier
{
    Documented,
    Measured,
    Experimental,
    Unknown
}

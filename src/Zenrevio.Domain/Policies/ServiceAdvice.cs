/*
 * Enum of advice on a service; each alias shares an earlier member's value.
 */
namespace Zenrevio.Domain.Policies;

public enum ServiceAdvice
{
    None,
    SafeToDisable,
    DisableIfUnused,
    Unknown = None,
    SafeToStop = SafeToDisable,
    MayStopIfUnused = DisableIfUnused
}

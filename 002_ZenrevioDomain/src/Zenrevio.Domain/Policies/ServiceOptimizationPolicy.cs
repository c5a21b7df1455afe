namespace Zenrevio.Domain.Policies;

public enum ServiceAdvice
{
    None,
    SafeToDisable,
    DisableIfUnused
}

namespace Zenrevio.Domain.Models;

/// <summary>Stable ids of the gaming presets that the setup wizard offers.</summary>
public static class UserExperiencePreset
{
    public const string BalancedId = "balanced";
}

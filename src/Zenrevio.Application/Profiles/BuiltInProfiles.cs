/*
 * Defines three fixed profiles (standard, gamer and developer), each built as a set of module
 * preferences with a risk level. All three set power.mode. Gamer asks for performance with high
 * risk, while the other two ask for balanced, so combining gamer with either one gives a conflict
 * when ProfileMergeService merges them.
 */
using Zenrevio.Domain.Models;

namespace Zenrevio.Application.Profiles;

public static class BuiltInProfiles
{
    public static IReadOnlyList<ProfileDefinition> All { get; } =
    [
        ProfileDefinition.Create("standard", "Standard", new[]
        {
            new ModulePreference("power.mode", "balanced", RiskLevel.Low),
            new ModulePreference("apps.browser", "edge", RiskLevel.Low)
        }),
        ProfileDefinition.Create("gamer", "Gamer", new[]
        {
            new ModulePreference("power.mode", "performance", RiskLevel.High),
            new ModulePreference("apps.launcher", "game", RiskLevel.Low)
        }),
        ProfileDefinition.Create("developer", "Developer", new[]
        {
            new ModulePreference("power.mode", "balanced", RiskLevel.Low),
            new ModulePreference("apps.tooling", "developer", RiskLevel.Low)
        })
    ];
}

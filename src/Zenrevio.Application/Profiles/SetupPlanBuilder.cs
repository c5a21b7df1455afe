/*
 * Checks a user's setup selection against catalogs of available optimizations and applications,
 * then builds a SetupPlan from it. It throws ArgumentException for an unsupported gaming preset, a
 * blank id, or an id missing from its catalog. All checks finish before any step is created. Each
 * catalog entry that was selected becomes one step: optimization steps take their risk and
 * rollback ability from the definition, while application steps are fixed at low risk with no
 * rollback. Within each kind, steps are added in case-insensitive id order.
 */
using Zenrevio.Domain.Models;

namespace Zenrevio.Application.Profiles;

public static class SetupPlanBuilder
{
    /// <summary>
    /// Presets are matched without regard to case, so "Balanced" is accepted.
    /// </summary>
    private static readonly HashSet<string> GamingPresets = new(["conservative", "balanced", "competitive"], StringComparer.OrdinalIgnoreCase);

    public static SetupPlan Build(
        SetupSelection selection,
        IReadOnlyList<OptimizationDefinition> availableOptimizations,
        IReadOnlyList<ApplicationPackage> availableApplications)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(availableOptimizations);
        ArgumentNullException.ThrowIfNull(availableApplications);
        
        if (!GamingPresets.Contains(selection.GamingPreset))
        {
            throw new ArgumentException("The gaming preset is not supported.", nameof(selection));
        }
        
        // Catalog lookups ignore case. Two catalog entries whose ids differ only in case make
        // ToDictionary throw.
        var optimizationCatalog = availableOptimizations.ToDictionary(static item => item.Id, StringComparer.OrdinalIgnoreCase);
        var applicationCatalog = availableApplications.ToDictionary(static item => item.Id, StringComparer.OrdinalIgnoreCase);
        var optimizationIds = Distinct(selection.OptimizationIds);
        var applicationIds = Distinct(selection.ApplicationIds);
        
        // One unknown id rejects the whole selection, so no partial plan is ever built.
        if (optimizationIds.Any(id => !optimizationCatalog.ContainsKey(id)) ||
            applicationIds.Any(id => !applicationCatalog.ContainsKey(id)))
        {
            throw new ArgumentException("The setup selection contains an unavailable item.", nameof(selection));
        }

        var steps = new List<SetupPlanStep>();
        
        foreach (var id in optimizationIds.Order(StringComparer.OrdinalIgnoreCase))
        {
            var definition = optimizationCatalog[id];
            // The step id and target use the catalog's spelling of the id, not the user's, so a
            // selected "FOO" with catalog id "Foo" gives step id "optimization.foo" and target
            // "Foo".
            steps.Add(SetupPlanStep.Create(
                $"optimization.{definition.Id.ToLowerInvariant()}",
                SetupStepKind.Optimization,
                definition.Id,
                definition.Name,
                definition.Risk,
                definition.Category.Equals("gaming", StringComparison.OrdinalIgnoreCase)
                    ? SetupEvidenceTier.Documented
                    : SetupEvidenceTier.Unknown,
                weight: 1,
                requiresElevation: false,
                requiresInteraction: false,
                requiresRestart: false,
                canRollback: definition.CanUndo));
        }
        
        foreach (var id in applicationIds.Order(StringComparer.OrdinalIgnoreCase))
        {
            var package = applicationCatalog[id];
            steps.Add(SetupPlanStep.Create(
                $"application.{package.Id.ToLowerInvariant()}",
                SetupStepKind.Application,
                package.Id,
                package.Name,
                RiskLevel.Low,
                SetupEvidenceTier.Documented,
                weight: 5,
                requiresElevation: false,
                requiresInteraction: false,
                requiresRestart: false,
                canRollback: false));
        }

        return SetupPlan.Create(1, steps);
    }

    /// <summary>
    /// Rejects null or blank entries, trims the rest, and drops entries that repeat without regard
    /// to case, keeping the first one seen: [" A", "a", "b"] gives ["A", "b"].
    /// </summary>
    private static string[] Distinct(IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        
        if (values.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("A setup selection contains an empty identifier.", nameof(values));
        }

        return values.Select(static value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

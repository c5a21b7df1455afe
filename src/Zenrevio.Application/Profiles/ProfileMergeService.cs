/*
 * Merges the preferences of several profiles by key. A key is resolved when all profiles that set
 * it agree on one distinct preference, and it becomes a conflict when they give more than one.
 * Keys are compared ordinally, so keys that differ in case are treated as separate keys.
 */
using System.Collections.Generic;
using System.Linq;
using Zenrevio.Domain.Models;

namespace Zenrevio.Application.Profiles;

public sealed class ProfileMergeService
{
    public ProfileMergeResult Merge(IEnumerable<ProfileDefinition> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        List<ModulePreference> resolved = new List<ModulePreference>();
        List<ProfileConflict> conflicts = new List<ProfileConflict>();
        IEnumerable<IGrouping<string, ModulePreference>> groups = profiles
            .SelectMany((ProfileDefinition profile) => profile.Preferences)
            .GroupBy((ModulePreference item) => item.Key, StringComparer.Ordinal);
        foreach (IGrouping<string, ModulePreference> grouping in groups)
        {
            // The distinct candidates decide the outcome. Merging standard with gamer gives two
            // candidates for power.mode (balanced and performance), so that key becomes a conflict
            // holding both, and nothing for it is resolved.
            ModulePreference[] candidates = grouping.Distinct().ToArray();
            if (candidates.Length == 1)
            {
                resolved.Add(candidates[0]);
            }
            else
            {
                conflicts.Add(new ProfileConflict(grouping.Key, candidates));
            }
        }
        return new ProfileMergeResult(resolved, conflicts);
    }
}

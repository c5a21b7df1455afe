/*
 * Turns choices made during onboarding into updated UserSettings and saves them through
 * ISettingsStore. Each method builds a modified copy of the current settings with a with
 * expression, saves that copy, and returns it, so the caller must use the returned value from then
 * on. Setup choices can be saved as a draft or as finished, and profile choices are saved with
 * first run marked complete.
 */
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Application.Profiles;

public sealed class OnboardingService
{
    private readonly ISettingsStore settingsStore;

    public OnboardingService(ISettingsStore settingsStore) => this.settingsStore = settingsStore;

    /// <summary>
    /// The draft always sets FirstRunCompleted to false, even if it was true before, and keeps the
    /// current cloud revision.
    /// </summary>
    public async Task<UserSettings> SaveDraftAsync(
        UserSettings current,
        SetupSelection selection,
        bool cloudSyncEnabled,
        CancellationToken cancellationToken)
    {
        var updated = CreateSetupSettings(current, selection, cloudSyncEnabled, false, current.CloudProfileRevision);
        await settingsStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// If cloudProfileRevision is left out it defaults to 0, so the saved revision is reset rather
    /// than carried over from current.
    /// </summary>
    public async Task<UserSettings> CompleteSetupAsync(
        UserSettings current,
        SetupSelection selection,
        bool cloudSyncEnabled,
        CancellationToken cancellationToken,
        int cloudProfileRevision = 0)
    {
        var updated = CreateSetupSettings(current, selection, cloudSyncEnabled, true, cloudProfileRevision);
        await settingsStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    private static UserSettings CreateSetupSettings(
        UserSettings current, SetupSelection selection, bool cloudSyncEnabled, bool firstRunCompleted, int cloudProfileRevision)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(selection);
        
        // Repeated ids are dropped without regard to case, and the first spelling is kept. A
        // negative revision is stored as 0, so -3 becomes 0.
        return current with
        {
            FirstRunCompleted = firstRunCompleted,
            SetupOptimizationIds = selection.OptimizationIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            SetupApplicationIds = selection.ApplicationIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            GamingPreset = selection.GamingPreset,
            CloudProfileSyncEnabled = cloudSyncEnabled,
            CloudProfileRevision = Math.Max(0, cloudProfileRevision)
        };
    }

    /// <summary>
    /// Saves only the profile choice. The setup fields stay as they are, and duplicate profile
    /// names are dropped case-sensitively.
    /// </summary>
    public async Task<UserSettings> CompleteAsync(
        UserSettings current,
        IEnumerable<string> selectedProfiles,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(selectedProfiles);

        var updated = current with
        {
            FirstRunCompleted = true,
            SelectedProfiles = selectedProfiles.Distinct(StringComparer.Ordinal).ToArray()
        };

        await settingsStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }
}

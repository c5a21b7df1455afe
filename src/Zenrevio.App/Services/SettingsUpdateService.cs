/*
 * Applies a caller-supplied transformation to the current settings, then validates, persists and
 * publishes the result as the new application state, one update at a time.
 */
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.App.Services;

public sealed class SettingsUpdateService
{
    private readonly ISettingsStore settingsStore;
    private readonly AppState state;
    /// <summary>
    /// The single-slot semaphore serializes updates, so each transformation sees the result of the
    /// previous one.
    /// </summary>
    private readonly SemaphoreSlim gate;

    public SettingsUpdateService(ISettingsStore settingsStore, AppState state)
    {
        this.settingsStore = settingsStore;
        this.state = state;
        gate = new SemaphoreSlim(1, 1);
    }

    public async Task<UserSettings> UpdateAsync(Func<UserSettings, UserSettings> update,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        await gate.WaitAsync(cancellationToken);
        try
        {
            var updated = update(state.Settings);
            // Invalid auto profile rules throw before anything is saved, leaving both the store
            // and the state unchanged.
            if (!AutoProfileRuleValidator.IsValid(updated.AutoProfiles))
            {
                throw new InvalidOperationException("The auto profile rules are not valid.");
            }

            // Saving happens before the in-memory update, so a failed save leaves the current
            // state untouched.
            await settingsStore.SaveAsync(updated, cancellationToken);
            state.Update(updated);
            return updated;
        }
        finally
        {
            gate.Release();
        }
    }
}

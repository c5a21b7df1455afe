using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// Relieves memory unattended when the user enabled it and used memory passes the threshold,
/// at most once per cooldown and never while a full-screen program is in front.
/// </summary>
public sealed class MemoryReliefCoordinator
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    private readonly IMemoryReliefService memory;
    private readonly ISettingsStore settings;
    /// <summary>
    /// Null until the first relief; now minus null is null and compares false, so the first check
    /// is never held by the cooldown.
    /// </summary>
    private DateTimeOffset? lastRelief;

    public MemoryReliefCoordinator(IMemoryReliefService memory, ISettingsStore settings)
    {
        this.memory = memory;
        this.settings = settings;
    }

    public void Start() => _ = Task.Run(async () =>
    {
        // The first tick comes one interval after start, so the first check runs after 30 seconds.
        using var timer = new PeriodicTimer(CheckInterval);
        while (await timer.WaitForNextTickAsync().ConfigureAwait(false))
        {
            try
            {
                await CheckAsync(DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The next check tries again.
            }
        }
    });

    /// <summary>Runs one check; true when memory was relieved.</summary>
    internal async Task<bool> CheckAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var current = await settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Settings are reloaded each check, so a changed toggle, cooldown or threshold applies on
        // the next tick.
        if (!current.MemoryAutoReliefEnabled
            || now - lastRelief < TimeSpan.FromMinutes(current.MemoryAutoReliefCooldownMinutes))
        {
            return false;
        }

        var snapshot = await memory.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // A zero total is rejected before dividing; 12 GiB used of 16 is 75%, and relief runs when
        // that reaches the threshold.
        if (snapshot.TotalBytes <= 0
            || 100.0 * snapshot.UsedBytes / snapshot.TotalBytes < current.MemoryAutoReliefThresholdPercent
            || memory.IsForegroundFullScreen())
        {
            return false;
        }

        await memory.RelieveAsync(new MemoryReliefOptions(Automatic: true), cancellationToken).ConfigureAwait(false);
        // Set only after relief returns without throwing, so a failed attempt starts no cooldown.
        lastRelief = now;
        return true;
    }
}

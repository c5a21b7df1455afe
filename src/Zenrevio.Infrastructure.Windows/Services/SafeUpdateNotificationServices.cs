// Stand-ins in the Safe* family: Zenrevio has no update server to ask and shows no system notifications of its own,
// so the update check knows of no newer version and a local notification is dropped.
using Zenrevio.Application.Contracts;

namespace Zenrevio.Infrastructure.Windows.Services;

public sealed class SafeUpdateCheckService : IUpdateCheckService
{
    /// <summary>
    /// A null version means no newer one is known, so this check never offers an update.
    /// </summary>
    public Task<string?> GetAvailableVersionAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);
}

public sealed class SafeLocalNotificationService : ILocalNotificationService
{
    /// <summary>
    /// Completes at once, so callers awaiting it are never held up.
    /// </summary>
    public Task ShowAsync(string title, string message, CancellationToken cancellationToken) => Task.CompletedTask;
}

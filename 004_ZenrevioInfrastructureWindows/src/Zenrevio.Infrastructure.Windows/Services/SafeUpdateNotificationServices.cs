using Zenrevio.Application.Contracts;

namespace Zenrevio.Infrastructure.Windows.Services;

public sealed class SafeUpdateCheckService : IUpdateCheckService
{
    public Task<string?> GetAvailableVersionAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);
}

public sealed class SafeLocalNotificationService : ILocalNotificationService
{
    public Task ShowAsync(string title, string message, CancellationToken cancellationToken) => Task.CompletedTask;
}

/*
 * Contract for the setup account's configuration and sign-in state, sign-in and sign-out, which
 * also supplies setup access tokens.
 */
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.App.Services;

public interface ISetupAccountService : ISetupAccessTokenProvider
{
    bool IsConfigured { get; }

    bool IsSignedIn { get; }

    string? DisplayName { get; }

    Task<SetupAccountResult> SignInAsync(CancellationToken cancellationToken);

    Task SignOutAsync(CancellationToken cancellationToken);
}

using Microsoft.Identity.Client;

namespace Zenrevio.App.Services;

/// <summary>The outcome of a sign-in; StatusCode is "signed-in", "sign-in-cancelled", "sign-in-failed" or "not-configured".</summary>
public sealed record SetupAccountResult(bool Succeeded, string StatusCode, string? DisplayName);

/// <summary>
/// Optional Microsoft account sign-in (MSAL, system browser) for the OneDrive copy of the setup profile.
/// It needs an app registration's client id, which does not ship: without one it is not configured.
/// </summary>
public sealed class MicrosoftSetupAccountService : ISetupAccountService
{
    // File beside the executable holding the client id of the app registration.
    private const string ClientIdFileName = "microsoft-client-id.txt";
    /// <summary>
    /// This Graph scope is limited to the app's own OneDrive folder.
    /// </summary>
    private static readonly string[] Scopes = ["Files.ReadWrite.AppFolder"];
    private readonly IPublicClientApplication? client;
    private readonly Func<IntPtr> ownerHandle;
    private IAccount? account;

    public MicrosoftSetupAccountService(string? clientId, Func<IntPtr> ownerHandle)
    {
        this.ownerHandle = ownerHandle;
        // A null, empty or whitespace id leaves the client null. IsConfigured is then false,
        // sign-in answers "not-configured" and no token is ever returned.
        if (!string.IsNullOrWhiteSpace(clientId))
        {
            // The loopback redirect lets MSAL receive the system browser's reply on the local
            // machine.
            client = PublicClientApplicationBuilder.Create(clientId)
                .WithRedirectUri("http://localhost")
                .Build();
        }
    }

    public bool IsConfigured => client is not null;
    public bool IsSignedIn => account is not null;
    public string? DisplayName => account?.Username;

    /// <summary>The client id written in microsoft-client-id.txt beside the executable, or null when there is none.</summary>
    public static string? ResolveConfiguredClientId(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, ClientIdFileName);
        if (!File.Exists(path)) return null;
        var text = File.ReadAllText(path).Trim();
        // Text that does not parse as a GUID counts as no client id, so a malformed file disables
        // sign-in instead of reaching the builder.
        return Guid.TryParse(text, out _) ? text : null;
    }

    public async Task<SetupAccountResult> SignInAsync(CancellationToken cancellationToken)
    {
        if (client is null) return new SetupAccountResult(false, "not-configured", null);
        try
        {
            AuthenticationResult result;
            try
            {
                // The first cached account is tried silently. With none cached, the null account
                // makes MSAL demand interaction, which falls through to the browser prompt.
                var known = (await client.GetAccountsAsync()).FirstOrDefault();
                result = await client.AcquireTokenSilent(Scopes, known).ExecuteAsync(cancellationToken);
            }
            catch (MsalUiRequiredException)
            {
                // The owner handle is read now, not at construction, so the window only has to
                // exist when sign-in starts.
                result = await client.AcquireTokenInteractive(Scopes)
                    .WithParentActivityOrWindow(ownerHandle())
                    .ExecuteAsync(cancellationToken);
            }

            account = result.Account;
            return new SetupAccountResult(true, "signed-in", result.Account.Username);
        }
        catch (Exception exception) when (exception is OperationCanceledException
            || exception is MsalClientException { ErrorCode: MsalError.AuthenticationCanceledError })
        {
            // Both a cancelled token and the user closing the browser count as cancelled.
            // Exceptions outside MSAL are not caught here.
            return new SetupAccountResult(false, "sign-in-cancelled", null);
        }
        catch (MsalException)
        {
            return new SetupAccountResult(false, "sign-in-failed", null);
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        if (client is not null && account is not null)
        {
            await client.RemoveAsync(account).ConfigureAwait(false);
        }

        // The account is cleared even when there is no client, so IsSignedIn is false afterwards.
        account = null;
    }

    /// <summary>A token for OneDrive without asking the user; null when not signed in.</summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        if (client is null || account is null) return null;
        try
        {
            var result = await client.AcquireTokenSilent(Scopes, account).ExecuteAsync(cancellationToken).ConfigureAwait(false);
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            // When consent or a prompt is needed, this returns null instead of showing UI, the
            // same as being signed out. Other MSAL errors propagate.
            return null;
        }
    }
}

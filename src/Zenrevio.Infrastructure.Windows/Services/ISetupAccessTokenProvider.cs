namespace Zenrevio.Infrastructure.Windows.Services;

public interface ISetupAccessTokenProvider
{
    /// <summary>
    /// Null or blank means no token; the profile service then sends no request.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken);
}

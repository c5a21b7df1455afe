/*
 * Decides when an automatic catalog refresh is due and builds the GET request for the catalog
 * manifest.
 */
namespace Zenrevio.Infrastructure.Windows.Services;

public static class DriverCatalogRefreshPolicy
{
    private static readonly TimeSpan AutomaticRefreshInterval = TimeSpan.FromDays(1);

    public static bool IsRefreshDue(DateTimeOffset? lastAttemptUtc, DateTimeOffset nowUtc, bool force)
    {
        // A refresh is due when forced, when no attempt has been recorded, or when a full day has
        // passed since the last attempt.
        return force || lastAttemptUtc is null || nowUtc - lastAttemptUtc.Value >= AutomaticRefreshInterval;
    }

    public static HttpRequestMessage CreateManifestRequest(Uri catalogBaseUri)
    {
        ArgumentNullException.ThrowIfNull(catalogBaseUri);
        Uri manifestUri = new(catalogBaseUri, "manifest.json");
        return new HttpRequestMessage(HttpMethod.Get, manifestUri);
    }
}

/*
 * Driver catalog contract: report its status, refresh it with a force flag, and map a DriverInfo
 * list to catalog matches keyed by string.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IDriverCatalogService
{
    Task<DriverCatalogStatus> GetStatusAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> RefreshAsync(bool force, CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<string, DriverCatalogMatch>> MatchAsync(IReadOnlyList<DriverInfo> drivers, CancellationToken cancellationToken);
}

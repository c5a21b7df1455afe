/*
 * Scans for available driver updates, returning a DriverUpdateInfo list.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IDriverUpdateDiscoveryService
{
    Task<IReadOnlyList<DriverUpdateInfo>> ScanAvailableAsync(CancellationToken cancellationToken);
}

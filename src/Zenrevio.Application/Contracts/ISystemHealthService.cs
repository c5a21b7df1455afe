/*
 * Runs a system health scan returning a list of HealthCheckResult.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts;
public interface ISystemHealthService
{
    Task<IReadOnlyList<HealthCheckResult>> ScanAsync(CancellationToken cancellationToken);
}

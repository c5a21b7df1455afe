/*
 * Driver contract: scan drivers into DriverInfo records, then install by device id with progress
 * reporting and cancellation.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IDriverService
{
    Task<IReadOnlyList<DriverInfo>> ScanAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> InstallAsync(IReadOnlyList<string> deviceIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken);
}

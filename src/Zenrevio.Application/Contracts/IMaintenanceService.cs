/*
 * Lists available maintenance operations, then executes a single chosen one with progress,
 * returning a MaintenanceResult.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IMaintenanceService
{
    Task<IReadOnlyList<MaintenanceOperation>> GetOperationsAsync(CancellationToken cancellationToken);
    Task<MaintenanceResult> ExecuteAsync(MaintenanceOperation operation,IProgress<OperationProgress> progress,CancellationToken cancellationToken);
}

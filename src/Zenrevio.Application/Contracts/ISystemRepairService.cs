/*
 * Analysis returns a list of strings; repair takes string repair ids with progress and
 * cancellation.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface ISystemRepairService
{
    Task<IReadOnlyList<string>> AnalyzeAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> RepairAsync(IReadOnlyList<string> repairIds,IProgress<OperationProgress> progress,CancellationToken cancellationToken);
}

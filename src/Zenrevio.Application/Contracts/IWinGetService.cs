/*
 * Searches packages by query text into ApplicationPackage results and installs a list of package
 * ids with progress reporting.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IWinGetService
{
    Task<IReadOnlyList<ApplicationPackage>> SearchAsync(string query,CancellationToken cancellationToken);
    Task<ServiceActionResult> InstallAsync(IReadOnlyList<string> packageIds,IProgress<OperationProgress> progress,CancellationToken cancellationToken);
}

/*
 * Installed-application contract: list packages, count available updates, and update or uninstall
 * packages by id with progress.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts;
public interface IInstalledApplicationService
{
    Task<IReadOnlyList<ApplicationPackage>> GetInstalledAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The count is nullable, so callers must treat null apart from a count of 0.
    /// </summary>
    Task<int?> GetAvailableUpdateCountAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> UpdateAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken);
    Task<ServiceActionResult> UninstallAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken);
}

/*
 * Cleanup contract: analyze overall or per category, then apply chosen categories by string id,
 * reporting progress and honoring cancellation.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts;
public interface ICleanupService
{
    Task<CleanupResult> AnalyzeAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<CleanupCategoryResult>> AnalyzeCategoriesAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> ApplyAsync(IReadOnlyList<string> categoryIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken);
}

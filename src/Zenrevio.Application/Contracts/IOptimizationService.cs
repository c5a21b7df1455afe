/*
 * Optimization contract: detect definitions, apply or undo them by string id, or undo every
 * backed-up change in one call.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IOptimizationService
{
    /// <summary>
    /// Progress reporters here are nullable, unlike ICleanupService or IDriverService, so callers
    /// may pass null.
    /// </summary>
    Task<ServiceActionResult> UndoAllBackedUpAsync(IProgress<OperationProgress>? progress, CancellationToken cancellationToken);
    Task<IReadOnlyList<OptimizationDefinition>> DetectAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> ApplyAsync(IReadOnlyList<string> optimizationIds, IProgress<OperationProgress>? progress, CancellationToken cancellationToken);
    Task<ServiceActionResult> UndoAsync(IReadOnlyList<string> optimizationIds, IProgress<OperationProgress>? progress, CancellationToken cancellationToken);
}

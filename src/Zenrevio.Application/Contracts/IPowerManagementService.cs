/*
 * Power contract: list plans and activate one by GUID, read and toggle hibernation and fast
 * startup, ensure an ultimate-performance plan, and create battery and energy reports.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IPowerManagementService
{
    Task<IReadOnlyList<PowerPlanInfo>> GetPlansAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> SetActivePlanAsync(Guid planId, CancellationToken cancellationToken);
    Task<PowerFeatureState> GetHibernationStateAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> SetHibernationAsync(bool enabled, CancellationToken cancellationToken);
    Task<PowerFeatureState> GetFastStartupStateAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> SetFastStartupAsync(bool enabled, CancellationToken cancellationToken);
    Task<ServiceActionResult> EnsureUltimatePerformanceAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns string?, so callers must handle null as well as a value; the energy report below has
    /// the same shape.
    /// </summary>
    Task<string?> CreateBatteryReportAsync(CancellationToken cancellationToken);
    Task<string?> CreateEnergyReportAsync(CancellationToken cancellationToken);
}

/*
 * Queries and toggles a startup-enabled flag, returning a ServiceActionResult when setting it.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface ITaskSchedulerService
{
    Task<bool> IsStartupEnabledAsync(CancellationToken cancellationToken);
    Task<ServiceActionResult> SetStartupEnabledAsync(bool enabled,CancellationToken cancellationToken);
}

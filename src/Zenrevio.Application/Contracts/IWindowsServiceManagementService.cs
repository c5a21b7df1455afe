/*
 * Windows service contract: list services, start or stop one by name, restart it, set its start
 * mode, or restore its start mode.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IWindowsServiceManagementService
{
    Task<IReadOnlyList<WindowsServiceInfo>> GetServicesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Passing true asks for a running service, false for a stopped one.
    /// </summary>
    Task<ServiceActionResult> SetRunningAsync(string serviceName,bool running,CancellationToken cancellationToken);
    Task<ServiceActionResult> RestartAsync(string serviceName,CancellationToken cancellationToken);
    Task<ServiceActionResult> SetStartModeAsync(string serviceName,WindowsServiceStartMode mode,CancellationToken cancellationToken);
    /// <summary>
    /// Takes only a name, so the start mode to return to must be known to the implementation.
    /// </summary>
    Task<ServiceActionResult> RestoreStartModeAsync(string serviceName,CancellationToken cancellationToken);
}

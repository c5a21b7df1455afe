using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IApplicationControlService { Task<ServiceActionResult> LaunchAsync(string executablePath, CancellationToken cancellationToken); Task<ServiceActionResult> OpenLocationAsync(string installLocation, string executablePath, CancellationToken cancellationToken); }

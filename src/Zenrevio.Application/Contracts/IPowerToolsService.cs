using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IPowerToolsService { Task<ServiceActionResult> BackupDriversAsync(string targetDirectory,CancellationToken cancellationToken); Task<ServiceActionResult> RestoreDriversAsync(string sourceDirectory,CancellationToken cancellationToken); }

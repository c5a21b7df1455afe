using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IAmdDriverUpdateService { Task<ServiceActionResult> OpenOfficialUpdaterAsync(string graphicsModel, CancellationToken cancellationToken); }

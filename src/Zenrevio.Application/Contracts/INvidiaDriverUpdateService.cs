using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface INvidiaDriverUpdateService { Task<ServiceActionResult> OpenOfficialUpdaterAsync(string graphicsModel, CancellationToken cancellationToken); }

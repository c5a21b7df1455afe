using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IStoreApplicationService { Task<IReadOnlyList<StoreApplicationPackage>> GetInstalledAsync(CancellationToken cancellationToken); Task<ServiceActionResult> UninstallAsync(string fullPackageName,CancellationToken cancellationToken); }

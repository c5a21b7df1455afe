using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IApplicationCatalogService { Task<IReadOnlyList<ApplicationPackage>> GetCatalogAsync(CancellationToken cancellationToken); }

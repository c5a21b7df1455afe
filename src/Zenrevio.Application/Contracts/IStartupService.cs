using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IStartupService { Task<IReadOnlyList<StartupEntry>> GetEntriesAsync(CancellationToken cancellationToken); Task<ServiceActionResult> SetEnabledAsync(string entryId,bool enabled,CancellationToken cancellationToken); }

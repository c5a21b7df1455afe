using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IBootPerformanceService { Task<BootPerformance> GetAsync(CancellationToken cancellationToken); }

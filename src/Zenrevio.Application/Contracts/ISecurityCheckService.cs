using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface ISecurityCheckService { Task<IReadOnlyList<SecurityCheck>> ScanAsync(CancellationToken cancellationToken); }

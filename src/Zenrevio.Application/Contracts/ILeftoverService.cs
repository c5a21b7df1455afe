using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface ILeftoverService { Task<IReadOnlyList<LeftoverCandidate>> FindAsync(string appName,string? installLocation,IReadOnlyList<string> otherInstallLocations,CancellationToken cancellationToken); Task<LeftoverRemovalResult> RemoveAsync(IReadOnlyList<string> paths,CancellationToken cancellationToken); }

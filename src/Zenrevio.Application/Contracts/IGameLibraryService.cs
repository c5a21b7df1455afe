using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IGameLibraryService { Task<IReadOnlyList<GameInfo>> ScanAsync(CancellationToken cancellationToken); }

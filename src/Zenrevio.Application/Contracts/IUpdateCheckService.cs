namespace Zenrevio.Application.Contracts; public interface IUpdateCheckService { Task<string?> GetAvailableVersionAsync(CancellationToken cancellationToken); }

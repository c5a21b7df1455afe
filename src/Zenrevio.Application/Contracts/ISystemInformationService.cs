namespace Zenrevio.Application.Contracts; public interface ISystemInformationService { Task<IReadOnlyDictionary<string,string>> GetAsync(CancellationToken cancellationToken); }

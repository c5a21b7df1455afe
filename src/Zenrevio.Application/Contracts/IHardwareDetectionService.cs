namespace Zenrevio.Application.Contracts; public interface IHardwareDetectionService { Task<IReadOnlyDictionary<string,string>> DetectAsync(CancellationToken cancellationToken); }

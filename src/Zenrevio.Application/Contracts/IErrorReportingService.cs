using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IErrorReportingService { Task RecordLocallyAsync(SafeError error, CancellationToken cancellationToken); }

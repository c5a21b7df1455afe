using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IDiskAnalyzerService { Task<DiskUsageResult> AnalyzeAsync(string path, CancellationToken cancellationToken); }

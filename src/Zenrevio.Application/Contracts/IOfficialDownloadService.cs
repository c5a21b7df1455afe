/*
 * Downloads from a given source URI to a destination path with progress, and separately verifies a
 * file's signature.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IOfficialDownloadService
{
    Task<DownloadResult> DownloadAsync(Uri officialSource,string destinationPath,IProgress<OperationProgress> progress,CancellationToken cancellationToken);
    Task<bool> VerifySignatureAsync(string filePath,CancellationToken cancellationToken);
}

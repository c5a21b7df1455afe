/*
 * Memory relief contract: take a memory snapshot, relieve memory under given options, and
 * synchronously check for a full-screen foreground window.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IMemoryReliefService
{
    Task<MemorySnapshot> GetSnapshotAsync(CancellationToken cancellationToken);
    Task<MemoryReliefResult> RelieveAsync(MemoryReliefOptions options,CancellationToken cancellationToken);
    bool IsForegroundFullScreen();
}

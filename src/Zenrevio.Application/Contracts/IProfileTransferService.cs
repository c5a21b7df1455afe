/*
 * Exports a ProfileDocument to a path and imports one back from a path.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts; public interface IProfileTransferService
{
    Task ExportAsync(ProfileDocument profile,string path,CancellationToken cancellationToken);
    Task<ProfileDocument> ImportAsync(string path,CancellationToken cancellationToken);
}

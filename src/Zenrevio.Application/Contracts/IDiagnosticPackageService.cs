/*
 * Previews which items a diagnostic package would include, and creates one in a given folder,
 * returning a string.
 */
namespace Zenrevio.Application.Contracts;
public interface IDiagnosticPackageService
{
    Task<DiagnosticPackageSummary> PreviewAsync(CancellationToken cancellationToken);
    Task<string> CreateAsync(string destinationFolder, CancellationToken cancellationToken);
}

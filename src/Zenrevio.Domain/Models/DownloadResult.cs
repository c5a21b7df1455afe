/*
 * Immutable record pairing a downloaded file's path with whether its signature verified.
 */
namespace Zenrevio.Domain.Models;

public sealed record DownloadResult(string FilePath, bool SignatureVerified);

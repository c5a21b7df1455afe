/*
 * Exports a profile with the settings store's write-to-temporary-then-move routine and imports it
 * with the same serializer options, so enum values round-trip as strings. A file whose JSON is the
 * literal null raises InvalidDataException, and malformed JSON surfaces as the serializer's
 * JsonException.
 */
using System.Text.Json;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Persistence;

/// <summary>Exports and imports a profile document as a JSON file.</summary>
public sealed class JsonProfileTransferService : IProfileTransferService
{
    public Task ExportAsync(ProfileDocument profile, string path, CancellationToken cancellationToken) =>
        JsonSettingsStore.WriteWholeAsync(path, profile, cancellationToken);

    public async Task<ProfileDocument> ImportAsync(string path, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers in but makes the open fail while a writer holds the
        // file.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        return await JsonSerializer.DeserializeAsync<ProfileDocument>(stream, JsonSettingsStore.Options, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("The file does not hold a profile.");
    }
}

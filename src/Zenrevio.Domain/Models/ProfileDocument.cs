/*
 * Immutable profile snapshot holding schema and application versions, creation time, selected
 * profiles and per-module string settings.
 */
namespace Zenrevio.Domain.Models;

public sealed record ProfileDocument(
    int SchemaVersion,
    string ApplicationVersion,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string> SelectedProfiles,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Modules);

/*
 * Holds selected optimization and application IDs plus an optional gaming preset, inside a profile
 * document that adds revision, theme and language.
 */
namespace Zenrevio.Domain.Models;

public sealed record SetupSelection(
    IReadOnlyList<string> OptimizationIds,
    IReadOnlyList<string> ApplicationIds,
    string? GamingPreset);

public sealed record SetupProfileDocument(
    int SchemaVersion,
    DateTimeOffset UpdatedUtc,
    int Revision,
    SetupSelection Selection,
    string Theme,
    string Language)
{
    public static SetupProfileDocument Create(SetupSelection selection, string theme, string language, int revision)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Revision 0 passes, but -1 throws, as does a theme of only spaces.
        if (revision < 0 || string.IsNullOrWhiteSpace(theme) || string.IsNullOrWhiteSpace(language))
        {
            throw new ArgumentException("A setup profile contains invalid metadata.");
        }

        // Schema version is fixed at 1 and the time is stamped now; " dark " is stored as "dark".
        return new SetupProfileDocument(
            1,
            DateTimeOffset.UtcNow,
            revision,
            selection,
            theme.Trim(),
            language.Trim());
    }
}

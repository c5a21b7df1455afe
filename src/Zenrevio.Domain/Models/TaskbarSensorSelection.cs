namespace Zenrevio.Domain.Models;

/// <summary>
/// Host-neutral rules for the small number of hardware sensors an Options window may show
/// in the taskbar at once. Platform views map these stable IDs to their own settings panels
/// and localized labels without making WPF/WinForms part of Domain.
/// </summary>
public static class TaskbarSensorSelection {
    /// <summary>Maximum number of compact taskbar modules without extra resize/clipping logic.</summary>
    public const int MaximumCount = 6;

    /// <summary>
    /// Null yields an empty array. Trimming precedes the case-insensitive dedupe, so " cpu" and
    /// "CPU" count once, keeping the first spelling; duplicates never use one of the six slots.
    /// </summary>
    public static string[] Normalize(IEnumerable<string> ids) =>
        (ids ?? Array.Empty<string>())
        .Where(static id => !string.IsNullOrWhiteSpace(id))
        .Select(static id => id.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(MaximumCount)
        .ToArray();
}

/*
 * Immutable pair of a display label and its value text.
 */
namespace Zenrevio.App.ViewModels;

public sealed record SensorSummaryLine(string Label, string Value);

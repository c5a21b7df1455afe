namespace Zenrevio.App.ViewModels;

/// <summary>Donanım başına okunabilir sensör özeti.</summary>
public sealed record SensorSummaryCard(string Title, IReadOnlyList<SensorSummaryLine> Lines);

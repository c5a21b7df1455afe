namespace Zenrevio.App.ViewModels;

/// <summary>A game of the last week on Home: its play time and its share of the longest one (0–100).</summary>
public sealed record WeeklyGameItem(string Name, string DurationText, double Percentage);

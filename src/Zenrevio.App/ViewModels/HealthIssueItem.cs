namespace Zenrevio.App.ViewModels;

/// <summary>A problem of the last checkup on Home, with the page that fixes it (null: none).</summary>
public sealed record HealthIssueItem(string Title, string Detail, string? ActionLabel, string? PageId);

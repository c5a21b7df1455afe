namespace Zenrevio.Domain.Models;

/// <summary>The result of one PC Health check.</summary>
public sealed record SecurityCheck(string Id, SecurityState State, int Weight, string? Detail = null);

namespace Zenrevio.Domain.Models;

/// <summary>One game-process lifetime, from start to end.</summary>
public sealed record GameSession(string ProcessName, DateTimeOffset Start, DateTimeOffset End);

namespace Zenrevio.Domain.Models;

/// <summary>A suspect data folder left behind by an uninstalled game.</summary>
public sealed record LeftoverCandidate(string Path, long Bytes, bool NeedsAdministrator);

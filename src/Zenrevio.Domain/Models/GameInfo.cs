namespace Zenrevio.Domain.Models;

/// <summary>One detected game with its metadata.</summary>
public sealed record GameInfo(string Id, string Name, string Launcher, string InstallPath, string ProcessName);

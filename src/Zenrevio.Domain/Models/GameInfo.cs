namespace Zenrevio.Domain.Models;

/// <summary>Satu entri game terdeteksi beserta metadatanya.</summary>
public sealed record GameInfo(string Id, string Name, string Launcher, string InstallPath, string ProcessName);

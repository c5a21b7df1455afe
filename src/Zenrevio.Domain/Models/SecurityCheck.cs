namespace Zenrevio.Domain.Models;

/// <summary>Hasil satu cek pada PC Health.</summary>
public sealed record SecurityCheck(string Id, SecurityState State, int Weight, string? Detail = null);

namespace Zenrevio.Domain.Models;

/// <summary>Preset bawaan memory relief <b>manual</b>.</summary>
public static class MemoryReliefPresets
{
    public static MemoryReliefOptions Manual { get; } = new(134_217_728, 1.0, false);
}

namespace Zenrevio.Domain.Models;

/// <summary>The built-in preset of <b>manual</b> memory relief.</summary>
public static class MemoryReliefPresets
{
    /// <summary>
    /// 134,217,728 bytes is 128 MiB (128 × 1024 × 1024).
    /// </summary>
    public static MemoryReliefOptions Manual { get; } = new(134_217_728, 1.0, false);
}

namespace Zenrevio.Domain.Models;

/// <summary>Refresh interval of live sensor readings; well under the 30 s after which a reading is stale.</summary>
public static class RuntimeTelemetryOptions
{
    /// <summary>
    /// At 2000 ms, fifteen refreshes fit inside the 30 s window before a reading turns stale.
    /// </summary>
    public const int DefaultMilliseconds = 2000;
}

/*
 * Enums grading security status and sensor readings; the aliased severity names share existing
 * values.
 */
namespace Zenrevio.Domain.Models;

public enum SecurityState
{
    Good,
    Warning,
    Risk,
    Unknown
}

public enum SensorSeverity
{
    Normal,
    Warm,
    Critical,
    Unavailable,
    Warning = Warm,
    Unknown = Unavailable
}

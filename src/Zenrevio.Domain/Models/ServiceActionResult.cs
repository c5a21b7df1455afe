/*
 * Immutable outcome of a service action, whose restart flag and counts default to false and zero.
 */
namespace Zenrevio.Domain.Models;

public sealed record ServiceActionResult(
    bool Accepted,
    string StatusCode,
    bool RequiresRestart = false,
    int SucceededCount = 0,
    int FailedCount = 0);

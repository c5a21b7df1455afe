/*
 * Immutable cleanup summary: total reclaimable bytes, item count, and a flag for whether it was
 * applied.
 */
namespace Zenrevio.Domain.Models;

public sealed record CleanupResult(long ReclaimableBytes, int ItemCount, bool WasApplied);

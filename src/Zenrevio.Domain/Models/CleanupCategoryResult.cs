/*
 * Immutable record giving one cleanup category's reclaimable byte total and item count.
 */
namespace Zenrevio.Domain.Models;

public sealed record CleanupCategoryResult(string Id, long ReclaimableBytes, int ItemCount);

/*
 * Immutable pair of counts for one leftover removal, holding items removed and items skipped.
 */
namespace Zenrevio.Domain.Models;

public sealed record LeftoverRemovalResult(int Removed, int Skipped);

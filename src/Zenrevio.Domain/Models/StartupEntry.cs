/*
 * Immutable description of one startup entry: its id, name, enabled state and impact text.
 */
namespace Zenrevio.Domain.Models;

public sealed record StartupEntry(
    string Id,
    string Name,
    bool IsEnabled,
    string Impact);
